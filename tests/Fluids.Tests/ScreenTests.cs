/*
 * Drives the game's screens as a player would, through the clicks, key presses, touches and frame
 * runs provided by GameTestBase. Each test starts from a game built by NewGame, sometimes with a
 * prepared PlayerBase, and checks the window on top of the stack. Stage and level locks follow the
 * stage strings in the player's Data. Saved progress is written by Program.Save and read back by
 * its private DoLoad, reached through reflection. The market tests answer purchases through the
 * OnPurchase event, and the stack test reads the game's private m_views.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ElmeTro.UI;
using ElmeTro.Utility;
using Fluids.BusinessLogic;
using Fluids.BusinessLogic.Screens;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// The stage map, the level select, the market and saved progress, driven as a player does.
    /// </summary>
    public class ScreenTests : GameTestBase
    {
        /// <summary>
        /// Hands the shared fixture to GameTestBase.
        /// </summary>
        public ScreenTests(GameFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// Waits until the top window has exactly this type and reports Controlling. A subclass of
        /// the type would not count.
        /// </summary>
        private static void WaitForScreen(OpenGLGame game, Type type)
        {
            RunUntil(game, () => Top(game).GetType() == type && ((Window)Top(game)).Controlling);
        }

        /// <summary>
        /// A fresh player has only blue open and green locked. In the second setup all three blue
        /// levels are finished, which opens green, and only one green level is finished, so red
        /// stays locked.
        /// </summary>
        [Fact]
        public void StartShowsTheStageMapWithStagesOpenedByProgress()
        {
            OpenGLGame game = NewGame();
            Assert.IsType<StageSelectScreen>(Top(game));
            Assert.Single(Find(Top(game), "stage_icon_blue"));
            Assert.Single(Find(Top(game), "stage_icon_green_lock"));

            // A stage opens when every level of the one before is finished.
            PlayerBase player = new PlayerBase();
            player.Data["stage_blue"] = "1:1:50000:0|2:1:50000:0|3:1:50000:0";
            player.Data["stage_green"] = "1:1:50000:0";
            game = NewGame(player: player);
            Assert.Single(Find(Top(game), "stage_icon_green"));
            Assert.Single(Find(Top(game), "stage_icon_red_lock"));

            // A map image wider than the screen is fitted to its width and centred.
            game.RegisterSpriteTemplate("stages_back", 2f, 0, 0, 0);
            game.RegisterFramedAnimation("stages_back", 0, "stages_ui", "stages_ui", 0, 0, 0, "stages_back");
            StageSelectScreen map = new StageSelectScreen(game, player);
            WindowObject back = Field<WindowObject>(map, "m_back");
            Assert.Equal(map.Sprite.Size.X, back.Sprite.Size.X * back.Scale, 2);
            Assert.Equal(0, back.Position.X, 2);
        }

        /// <summary>
        /// GameSound's flags are static and may have been changed by another test, so both are set
        /// first. One button turns off both sound and music and writes them to the volatile_* keys.
        /// The button is then found as "music_button_disabled", and clicking it turns sound back
        /// on.
        /// </summary>
        [Fact]
        public void StageMapButtonsToggleSoundAndAskToExit()
        {
            OpenGLGame game = NewGame();
            GameSound.SoundEnabled = true;
            GameSound.MusicEnabled = true;
            Click(game, Find(Top(game), "music_button")[0]);
            Assert.False(GameSound.SoundEnabled);
            Assert.False(GameSound.MusicEnabled);
            Assert.Equal(false, game.Player.Data["volatile_sound"]);
            Assert.Equal(false, game.Player.Data["volatile_music"]);
            Click(game, Find(Top(game), "music_button_disabled")[0]);
            Assert.True(GameSound.SoundEnabled);
            Assert.Equal(true, game.Player.Data["volatile_sound"]);

            // On the stage map, restart_button sets the player's "exit" flag.
            Click(game, Find(Top(game), "restart_button")[0]);
            Assert.Equal(true, game.Player.Data["exit"]);
        }

        /// <summary>
        /// Level 1 is finished with result 2, so levels 1 and 2 are open and level 3 is locked.
        /// Only the finished level gets a stars element, and its frame is 1 for this result. Number
        /// labels appear for the open levels only.
        /// </summary>
        [Fact]
        public void LevelSelectShowsNumbersStarsAndLocksAndGoesBack()
        {
            PlayerBase player = new PlayerBase();
            player.Data["stage_blue"] = "1:2:20000:0";
            OpenGLGame game = NewGame(player: player);
            Click(game, Find(Top(game), "stage_icon_blue")[0]);
            WaitForScreen(game, typeof(LevelSelectScreen));

            // Leaving the level select is tried both ways: the map button, then Escape after
            // reopening it.
            LevelSelectScreen levels = (LevelSelectScreen)Top(game);
            Assert.Equal(2, Find(levels, "level_icon_blue").Count);
            Assert.Single(Find(levels, "level_icon_blue_lock"));
            List<WindowObject> stars = Find(levels, "stars");
            Assert.Single(stars);
            Assert.Equal(1, stars[0].Sprite.Frame);
            List<string> numbers = new List<string>();
            foreach (WindowObject element in Field<List<WindowObject>>(levels, "m_elements"))
            {
                if (element is LabelObject)
                    numbers.Add(((LabelObject)element).Text);
            }
            Assert.Equal(new[] { "1", "2" }, numbers);

            // A background wider than the screen is fitted to its width.
            game.RegisterSpriteTemplate("level_select_1", 2f, 0, 0, 0);
            game.RegisterFramedAnimation("level_select_1", 0, "stage_1_back", "stage_1_back", 0, 0, 0, "level_select_1");
            WindowObject back = Field<WindowObject>(new LevelSelectScreen(game, player), "m_back");
            Assert.Equal(levels.Sprite.Size.X, back.Sprite.Size.X * back.Scale, 2);

            Click(game, Find(levels, "map_button")[0]);
            WaitForScreen(game, typeof(StageSelectScreen));
            Click(game, Find(Top(game), "stage_icon_blue")[0]);
            WaitForScreen(game, typeof(LevelSelectScreen));
            Key(game, SpecialKey.Escape);
            WaitForScreen(game, typeof(StageSelectScreen));
        }

        /// <summary>
        /// Results, crystals, energy time and sound are written by Program's Save and read back by
        /// its load on the next start.
        /// </summary>
        [Fact]
        public void SavedProgressSurvivesARestart()
        {
            // Reflection puts this game into Program's m_game so that Save writes it, then clears
            // the field. DoLoad then fills a fresh PlayerBase that the restarted game uses.
            OpenGLGame game = NewGame(purchases: true);
            game.Player.AddLevelHistory("blue", "1", 12000, 3, 1);
            game.Player.Amulets = 7;
            game.Player.Energy = 4;
            // The last refill was one minute ago. The check on ReplenishTimeLeft allows several
            // seconds either way for the time spent saving and loading.
            game.Player.LastReplenish = CustomDateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - 60000;
            game.Player.Data["volatile_sound"] = false;
            game.SavePreferences(true);
            FieldInfo current = typeof(Fluids.Code.Program).GetField("m_game", BindingFlags.Instance | BindingFlags.NonPublic);
            current.SetValue(m_fixture.Program, game);
            m_fixture.Program.Save();
            current.SetValue(m_fixture.Program, null);

            PlayerBase player = new PlayerBase();
            typeof(Fluids.Code.Program).GetMethod("DoLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_fixture.Program, new object[] { player });
            OpenGLGame restarted = NewGame(purchases: true, player: player);
            LevelHistory history = restarted.Player.GetLevelHistory("blue", "1");
            Assert.Equal(3, history.CompletedResult);
            Assert.Equal(12000, history.Score);
            Assert.Equal(7, restarted.Player.Amulets);
            Assert.Equal(4, restarted.Player.Energy);
            Assert.InRange(restarted.Player.ReplenishTimeLeft, PlayerBase.EnergyReplenishInterval - 70000, PlayerBase.EnergyReplenishInterval - 55000);
            Assert.False(GameSound.SoundEnabled);
            Assert.Single(Find(Top(restarted), "music_button_disabled"));
        }

        /// <summary>
        /// Each language must load its own content. The Locale must start with the code, and the
        /// first purchase name and the default tutorial text must differ from English.
        /// </summary>
        [Fact]
        public void EachLanguageReadsItsOwnData()
        {
            OpenGLGame english = NewGame();
            foreach (string lang in new[] { "ru", "pt", "uk" })
            {
                OpenGLGame game = NewGame(lang: lang);
                Assert.StartsWith(lang, game.ResourceLoader.GetString("Locale"));
                Assert.NotEqual(english.ContentManager.Purchases[0].Name, game.ContentManager.Purchases[0].Name);
                Assert.NotEqual(english.ContentManager.GetTutorial("default").Text, game.ContentManager.GetTutorial("default").Text);
            }
        }

        /// <summary>
        /// The handler records each id it is asked for and always answers unpaid, so the amulet
        /// count must stay 0.
        /// </summary>
        [Fact]
        public void MarketOffersAskAndAreNotPaidForAndTheMarketLeaves()
        {
            OpenGLGame game = NewGame(purchases: true);
            List<string> asked = new List<string>();
            game.OnPurchase += (id, callback) => { asked.Add(id); callback(false); };

            Click(game, Find(Top(game), "counter_crystal")[0]);
            WaitForScreen(game, typeof(MarketScreen));
            MarketScreen market = (MarketScreen)Top(game);

            // An offer asks to confirm; confirming asks the shop, which answers unpaid.
            Click(game, Find(market, "purchase_5amulets")[0]);
            Click(game, Find(Top(game), "resume_button")[0]);
            // Restore asks and does the same.
            RunUntil(game, () => Top(game) == market);
            Click(game, Find(market, "settings_button")[0]);
            Click(game, Find(Top(game), "resume_button")[0]);
            Assert.Equal(new[] { "5amulets", "restore" }, asked);
            Assert.Equal(0, game.Player.Amulets);

            // A one-time purchase already held shows the error dialog, with no button to buy.
            RunUntil(game, () => Top(game) == market);
            // With the noads purchase marked as held, the offer opens a GameDialog with no resume
            // button, and restart_button closes it.
            game.Player.Data["volatile_purchase_noads"] = true;
            Click(game, Find(market, "purchase_noads")[0]);
            Assert.Equal("GameDialog", Top(game).GetType().Name);
            Assert.Empty(Find(Top(game), "resume_button"));
            Click(game, Find(Top(game), "restart_button")[0]);

            // A tap outside the market leaves it and shows the stage map beneath again.
            RunUntil(game, () => Top(game) == market);
            // A press and release at (2, 2) lies outside the market. It closes the market and
            // leaves only the stage map window.
            game.OnTouch(2, 2, true, false, 0);
            game.OnTouch(2, 2, false, true, 0);
            RunUntil(game, () => Top(game) is StageSelectScreen);
            Assert.Equal(1, game.Windows.Count);
        }

        /// <summary>
        /// With purchases enabled, Escape closes the market. Without them, clicking the crystal
        /// counter opens nothing, and after 400 frames one window remains.
        /// </summary>
        [Fact]
        public void EscapeLeavesTheMarketWithoutPurchasesNothingOpensIt()
        {
            OpenGLGame game = NewGame(purchases: true);
            Click(game, Find(Top(game), "counter_crystal")[0]);
            WaitForScreen(game, typeof(MarketScreen));
            Key(game, SpecialKey.Escape);
            RunUntil(game, () => Top(game) is StageSelectScreen);

            game = NewGame();
            Click(game, Find(Top(game), "counter_crystal")[0]);
            Run(game, 400);
            Assert.Equal(1, game.Windows.Count);
        }

        /// <summary>
        /// The screen stack: forward pushes, back pops to the target, and the market slides over
        /// the screen beneath, which it reveals again without a new Appear.
        /// </summary>
        [Fact]
        public void SwitchScreenKeepsTheStack()
        {
            // m_views is the game's private screen stack. It is read directly so its depth can be
            // checked against the visible Windows.
            OpenGLGame game = NewGame(purchases: true);
            Stack<IAppScreen> views = Field<Stack<IAppScreen>>(game, "m_views");
            Click(game, Find(Top(game), "stage_icon_blue")[0]);
            WaitForScreen(game, typeof(LevelSelectScreen));
            LevelSelectScreen levels = (LevelSelectScreen)Top(game);
            Assert.Equal(2, views.Count);

            Click(game, Find(levels, "counter_crystal")[0]);
            WaitForScreen(game, typeof(MarketScreen));
            Assert.Equal(3, views.Count);
            // The market adds a third stack entry but only a second window. Escape pops it and
            // returns the same LevelSelectScreen instance, not a new one.
            Assert.Equal(2, game.Windows.Count);
            Key(game, SpecialKey.Escape);
            RunUntil(game, () => Top(game) == levels);
            Assert.Equal(2, views.Count);
            Assert.Same(levels, views.Peek());

            // Opening a level pushes a GameScreen. After 400 frames OnBack is called on it
            // directly, which pops back to the level select. Escape then leaves one screen and one
            // window.
            Click(game, Find(levels, "level_icon_blue")[0]);
            RunUntil(game, () => views.Count == 3 && views.Peek() is GameScreen);
            Run(game, 400);
            ((GameScreen)views.Peek()).OnBack();
            WaitForScreen(game, typeof(LevelSelectScreen));
            Assert.Equal(2, views.Count);
            Key(game, SpecialKey.Escape);
            WaitForScreen(game, typeof(StageSelectScreen));
            Assert.Single(views);
            Assert.Equal(1, game.Windows.Count);
        }
    }
}
