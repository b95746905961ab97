/*
 * Tests player, settings and content rules by calling PlayerBase, ResourceLoader,
 * ISharedPreferences and ContentManager directly and checking the values they return or store.
 * RulesTests builds bare PlayerBase and ResourceLoader objects and needs no running game.
 * GameRulesTests gets games from GameTestBase, which is given the shared GameFixture. Its settings
 * tests write to and read from the fixture's SettingsFile, so each one first writes the file it
 * then reads. The content tests wrap an XML fragment in a root element and parse it, then check
 * which entries survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using ElmeTro.Utility;
using Fluids.BusinessLogic;
using Fluids.Code;
using Fluids.Content;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// The rules that need no game: the player's level history, values and energy, and the
    /// string table.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Records two results each for blue levels 1 and 2. The assertions fix how repeats merge:
        /// level 1 reads back as score 120, completed result 3 and 1 amulet, and level 2 as 300, 1
        /// and 2.
        /// </summary>
        [Fact]
        public void HistoryKeepsTheBestOfEachLevelAndCountsProgress()
        {
            // Blue level 3 is added with a completed result of 0 and does not count as finished.
            // That gives blue 2 finished levels, green 1, and 3 over all stages. A stage with no
            // history, red here, has progress 0.
            PlayerBase player = new PlayerBase();
            player.AddLevelHistory("blue", "1", 120, 2, 1);
            player.AddLevelHistory("blue", "1", 150, 5, 0);
            player.AddLevelHistory("blue", "2", 0, 1, 0);
            player.AddLevelHistory("blue", "2", 300, 0, 2);
            player.AddLevelHistory("blue", "3", 90, 0, 0);
            player.AddLevelHistory("green", "1", 50, 4, 0);

            LevelHistory first = player.GetLevelHistory("blue", "1");
            LevelHistory second = player.GetLevelHistory("blue", "2");
            Assert.Equal(new[] { 120, 3, 1 }, new[] { first.Score, first.CompletedResult, first.Amulets });
            Assert.Equal(new[] { 300, 1, 2 }, new[] { second.Score, second.CompletedResult, second.Amulets });
            Assert.Equal(new[] { 4, 3, 0 }, new[] { player.GetStageProgress("blue"), player.GetStageProgress("green"), player.GetStageProgress("red") });
            Assert.Equal(new[] { 2, 1, 3 }, new[] { player.GetFinishedLevels("blue"), player.GetFinishedLevels("green"), player.GetFinishedLevels() });
        }

        /// <summary>
        /// GetValue returns the stored value only when it has the type of the default. Otherwise it
        /// returns the default and also writes it into Data. "text" holds the string "7", so asking
        /// with an int default of 5 replaces it with 5 rather than converting it.
        /// </summary>
        [Fact]
        public void GetValueWritesTheDefaultWhenTheKeyIsMissingOrOfAnotherType()
        {
            PlayerBase player = new PlayerBase();
            player.Data["kept"] = 9;
            player.Data["text"] = "7";

            Assert.Equal(9, player.GetValue("kept", 1));
            Assert.Equal(5, player.GetValue("text", 5));
            Assert.True(player.GetValue("missing", true));
            Assert.Equal(new object[] { 9, 5, true }, new[] { player.Data["kept"], player.Data["text"], player.Data["missing"] });
        }

        /// <summary>
        /// Times are milliseconds taken from CustomDateTime. The checks imply a 15-minute interval:
        /// 14 minutes gives no point, and 40 minutes gives two points with 10 minutes left over.
        /// </summary>
        [Fact]
        public void EnergyRefillsByWholeIntervalsUpToTheMaximum()
        {
            PlayerBase player = new PlayerBase();
            // The checks below allow 1000 ms of slack, because UpdateTimer reads the clock again
            // after this value is taken.
            long now = CustomDateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            const int minute = 60000;

            player.Energy = 4;
            player.LastReplenish = now - 14 * minute;
            // False means no point was added, and the energy is left unchanged.
            Assert.False(player.UpdateTimer());
            Assert.Equal(4, player.Energy);

            // 40 minutes: two points, and the 10 minutes over are carried.
            player.LastReplenish = now - 40 * minute;
            Assert.True(player.UpdateTimer());
            Assert.Equal(6, player.Energy);
            Assert.InRange(player.LastReplenish, now - 10 * minute, now - 10 * minute + 1000);

            // From 9 points, 50 minutes would add three. The refill stops at MaxEnergy, and the
            // clock is reset to now, so the leftover time is not carried over.
            player.Energy = 9;
            player.LastReplenish = now - 50 * minute;
            Assert.True(player.UpdateTimer());
            Assert.Equal(PlayerBase.MaxEnergy, player.Energy);
            Assert.InRange(player.LastReplenish, now, now + 1000);
        }

        /// <summary>
        /// Each loader's language picks its block: "ru" is Russian, and "pt-pt" is Portuguese with
        /// a Locale of "pt-br". "fr" has no block of its own, and "RU" in upper case falls back to
        /// English as well. A key found nowhere is returned as it is.
        /// </summary>
        [Fact]
        public void StringsComeFromTheLanguageBlockOrEnglish()
        {
            Assert.Equal("Домой", new ResourceLoader("ru").GetString("Home"));
            Assert.Equal("Jogar", new ResourceLoader("pt-pt").GetString("Play"));
            Assert.Equal("pt-br", new ResourceLoader("pt-pt").GetString("Locale"));
            Assert.Equal("Play", new ResourceLoader("fr").GetString("Play"));
            Assert.Equal("Play", new ResourceLoader("RU").GetString("Play"));
            Assert.Equal("NoSuchKey", new ResourceLoader("uk-ua").GetString("NoSuchKey"));
        }
    }

    /// <summary>
    /// The rules that need the game or its settings file: stage results kept in the player's
    /// data, the settings file and the content files.
    /// </summary>
    public class GameRulesTests : GameTestBase
    {
        /// <summary>
        /// Hands the shared fixture to GameTestBase, which NewGame and the settings path rely on.
        /// </summary>
        public GameRulesTests(GameFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// Flattens a history into score, completed result and amulets for one array comparison. It
        /// gives null for a missing level, so Assert.Null can be used.
        /// </summary>
        private static int[] Numbers(LevelHistory history)
        {
            return history == null ? null : new[] { history.Score, history.CompletedResult, history.Amulets };
        }

        /// <summary>
        /// Each stage string holds "|"-separated entries of the form level:completed:score:amulets.
        /// So "1:3:120:2" reads back as score 120, completed result 3 and 2 amulets. Creating the
        /// game loads these strings and marks the blue stage open.
        /// </summary>
        [Fact]
        public void StageResultsRoundTripThroughThePlayersData()
        {
            PlayerBase player = new PlayerBase();
            // Green level 2 has the score "x", which is not a number. Level 1 before it still
            // loads, but levels 2 and 3 are dropped.
            player.Data["stage_blue"] = "1:3:120:2|2:1:300:0";
            player.Data["stage_green"] = "1:2:50:1|2:3:x:0|3:3:10:0";
            OpenGLGame game = NewGame(player: player);

            Assert.Equal(true, player.Data["openstage_blue"]);
            Assert.Equal(new[] { 120, 3, 2 }, Numbers(player.GetLevelHistory("blue", "1")));
            Assert.Equal(new[] { 300, 1, 0 }, Numbers(player.GetLevelHistory("blue", "2")));
            // The bad entry abandons the rest of its stage only.
            Assert.Equal(new[] { 50, 2, 1 }, Numbers(player.GetLevelHistory("green", "1")));
            Assert.Null(player.GetLevelHistory("green", "3"));

            player.AddLevelHistory("red", "1", 70, 2, 1);
            // SavePreferences(false) does not write stage strings, so the newly added red result
            // is not yet in Data.
            game.SavePreferences(false);
            Assert.False(player.Data.ContainsKey("stage_red"));
            // SavePreferences(true) writes every stage back in the same format. Green now holds
            // only the level that loaded.
            game.SavePreferences(true);
            Assert.Equal("1:3:120:2|2:1:300:0", player.Data["stage_blue"]);
            Assert.Equal("1:2:50:1", player.Data["stage_green"]);
            Assert.Equal("1:2:70:1", player.Data["stage_red"]);
        }

        /// <summary>
        /// Commit writes the settings file, and a fresh ISharedPreferences reads it back. The key
        /// check is sorted, so it does not depend on the dictionary's order.
        /// </summary>
        [Fact]
        public void SettingsFileRoundTripsItsValues()
        {
            ISharedPreferencesEditor editor = new ISharedPreferences().Edit();
            editor.PutString("name", "Ann");
            editor.PutInt("level", 7);
            editor.PutLong("replenish", 1234567890123L);
            editor.PutBoolean("sound", false);
            editor.Commit();
            Assert.True(File.Exists(GameFixture.SettingsFile));

            ISharedPreferences read = new ISharedPreferences();
            Assert.Equal("Ann", read.GetString("name", null));
            Assert.Equal(7, read.GetInt("level", 0));
            Assert.Equal(1234567890123L, read.GetLong("replenish", 0));
            Assert.False(read.GetBoolean("sound", true));
            Assert.Equal(new[] { "level", "name", "replenish", "sound" }, read.GetAll().Keys.OrderBy(k => k));
        }

        /// <summary>
        /// A serializable type of the tests' own, used to put an unexpected value type into the
        /// settings file.
        /// </summary>
        [Serializable]
        public class Payload
        {
            public string Command = "run";
        }

        /// <summary>
        /// Writes a two-entry dictionary straight to the settings file with BinaryFormatter. It
        /// then returns what a new ISharedPreferences loads from that file.
        /// </summary>
        private static IDictionary<string, object> LoadWritten(object value)
        {
            Dictionary<string, object> data = new Dictionary<string, object> { { "name", "Ann" }, { "other", value } };
            using (FileStream file = File.Create(GameFixture.SettingsFile))
            {
                new BinaryFormatter().Serialize(file, data);
            }
            return new ISharedPreferences().GetAll();
        }

        /// <summary>
        /// A long value loads both entries. A Payload value causes the whole file to be rejected,
        /// and the valid "name" entry is lost with it.
        /// </summary>
        [Fact]
        public void SettingsFileWithAnotherTypeIsNotLoaded()
        {
            Assert.Equal(2, LoadWritten(5L).Count);
            Assert.Empty(LoadWritten(new Payload()));
        }

        /// <summary>
        /// Wraps the fragment in a root element. It asserts that ParseXml reports the expected
        /// success, then returns the parsed content for lookups.
        /// </summary>
        private static ContentManager Parse(OpenGLGame game, string xml, bool loaded = true)
        {
            ContentManager content = new ContentManager(game);
            Assert.Equal(loaded, content.ParseXml("<root>" + xml + "</root>"));
            return content;
        }

        /// <summary>
        /// A level is kept only when it has both sceneId and definition, so levels 1 and 3 are
        /// dropped. Kept levels stay in document order, not id order. The target splits on ";", and
        /// sceneId becomes BackgroundId.
        /// </summary>
        [Fact]
        public void ContentStageKeepsItsCompleteLevelsInOrder()
        {
            ContentManager content = Parse(NewGame(),
                "<stage id='s'>" +
                "<level id='2' sceneId='a' definition='d2' target='red:3;blue:2'/>" +
                "<level id='1' definition='d1'/>" +
                "<level id='3' sceneId='b'/>" +
                "<level id='4' sceneId='c' definition='d4'/>" +
                "</stage>");

            StageTemplate stage = content.GetStage("s");
            Assert.Equal(new[] { "2", "4" }, stage.Levels.Select(l => l.ID));
            Assert.Equal(new[] { "red:3", "blue:2" }, stage.Levels[0].Target);
            Assert.Equal(new[] { "c", "d4" }, new[] { stage.Levels[1].BackgroundId, stage.Levels[1].Definition });

            // An unclosed stage element makes ParseXml return false.
            Assert.False(content.ParseXml("<root><stage id='t'></root>"));
        }

        /// <summary>
        /// The loose points form one shape and the shape element starts another. The loose point
        /// after the shape element joins that second shape, giving sizes 2 and 4. Child x and y
        /// elements override the attributes, giving (7, 8). "1,5" is read as 1.5. Objects with type
        /// 0 or with no shape are not stored, and this input makes ParseXml report false.
        /// </summary>
        [Fact]
        public void ContentObjectGroupsItsPointsIntoShapes()
        {
            ContentManager content = Parse(NewGame(),
                "<object id='o' type='1' shape='3'>" +
                "<point x='1' y='2'/><point x='3' y='4'/>" +
                "<shape><point x='5' y='6'/><point x='0' y='0'><x>7</x><y>8</y></point><point x='9' y='0'/></shape>" +
                "<point x='1,5' y='2'/>" +
                "</object>" +
                "<object id='no_type' type='0' shape='1'/><object id='no_shape' type='1'/>", false);

            Vector2[][] shapes = content.GetObject("o").Shapes;
            Assert.Equal(new[] { 2, 4 }, shapes.Select(s => s.Length));
            Assert.Equal(new[] { 3f, 4f, 7f, 8f, 1.5f, 2f }, new[] { shapes[0][1].X, shapes[0][1].Y, shapes[1][1].X, shapes[1][1].Y, shapes[1][3].X, shapes[1][3].Y });
            Assert.Null(content.GetObject("no_type"));
            Assert.Null(content.GetObject("no_shape"));
        }

        /// <summary>
        /// The verbatim "\n" in text becomes a real newline. ids split on "|". A purchase without
        /// ids gets a single empty id, not an empty array. This input also makes ParseXml report
        /// false.
        /// </summary>
        [Fact]
        public void ContentPurchasesAndTutorials()
        {
            ContentManager content = Parse(NewGame(),
                @"<purchase id='p' image='i' name='n' text='a\nb' ids='x|y' money='1.99' amulets='5'/>" +
                "<purchase id='q' image='i' name='n' text='t'/>" +
                @"<tutorial id='t' image='img' text='one\ntwo'/>", false);

            Assert.Equal(new[] { "x", "y" }, content.Purchases[0].Ids);
            Assert.Equal("a\nb", content.Purchases[0].Description);
            Assert.Equal(new[] { "" }, content.Purchases[1].Ids);
            Assert.Equal("one\ntwo", content.GetTutorial("t").Text);
        }
    }
}
