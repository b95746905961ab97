/*
 * Plays levels end to end through the game's own screens. StartLevel clicks a stage icon and a
 * level icon found by sprite id and waits for GameScreen to take control; each test then forces
 * the outcome by tilting through OnSensor, writing drop counts into screen.Game.Result, or moving
 * the screen's clock back by reflection. Outcomes are read from the PauseDialog that comes up and
 * its private m_type, the player's level history, Amulets and the ids raised through
 * OnAchievement. Progress is preset through PlayerBase.Data entries such as stage_blue before
 * NewGame builds the game.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ElmeTro.UI;
using ElmeTro.Utility;
using Fluids.BusinessLogic;
using Fluids.BusinessLogic.MiniGames;
using Fluids.BusinessLogic.Screens;
using Fluids.Code;
using Fluids.Content;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// Levels played from the level select through GameScreen, as a player would.
    /// </summary>
    public class PlayTests : GameTestBase
    {
        public PlayTests(GameFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// Opens a stage's level select, picks a level and waits until the screen has appeared.
        /// </summary>
        private static GameScreen StartLevel(OpenGLGame game, string stage, int level)
        {
            // Level icons come in drawing order, so level n is index n - 1; the level click waits
            // until the select screen is on top and controlling.
            Click(game, Find(Top(game), "stage_icon_" + stage)[0]);
            RunUntil(game, () => Top(game) is LevelSelectScreen && ((Window)Top(game)).Controlling);
            Click(game, Find(Top(game), "level_icon_" + stage)[level - 1]);
            // Field walks base types to read the game's private m_gameScreen, the screen the level
            // opens in.
            GameScreen screen = Field<GameScreen>(game, "m_gameScreen");
            RunUntil(game, () => screen.Controlling);
            return screen;
        }

        /// <summary>
        /// Waits for the tutorial and closes it with its play button.
        /// </summary>
        private static void CloseTutorial(OpenGLGame game)
        {
            // Waiting until the tutorial has left game.Windows, not just until it was clicked,
            // keeps later Top calls from returning it.
            RunUntil(game, () => Top(game) is PauseDialog);
            WindowObject tutorial = Top(game);
            Click(game, Find(tutorial, "resume_button")[0]);
            RunUntil(game, () => !Shown(game, tutorial));
        }

        private static PauseDialog WaitForDialog(OpenGLGame game, int ms = 5000)
        {
            // A dialog still Removing is skipped, so one fading out after a click is not returned
            // in place of the next.
            RunUntil(game, () => Top(game) is PauseDialog && !((PauseDialog)Top(game)).Removing, ms);
            return (PauseDialog)Top(game);
        }

        /// <summary>
        /// A player whose blue stage is finished, so the green one is open.
        /// </summary>
        private static PlayerBase BlueFinished()
        {
            PlayerBase player = new PlayerBase();
            // Entries are separated by '|' and each starts with its level id; the second field is
            // the completed result, as the "1:3:" check after a three-star win shows.
            player.Data["stage_blue"] = "1:1:50000:0|2:1:50000:0|3:1:50000:0";
            return player;
        }

        [Fact]
        public void LevelIsWonByTiltingTheDropsIntoTheExit()
        {
            OpenGLGame game = NewGame();
            List<string> achievements = new List<string>();
            game.OnAchievement += (id, level) => achievements.Add(id + ":" + level);
            // As Program hands them on: the Steam layer maps and keeps them.
            game.OnAchievement += new AchievementManager(true).RecordAchievement;
            GameScreen screen = StartLevel(game, "blue", 1);

            // The first level has a tutorial: play starts when it is closed.
            RunUntil(game, () => Top(game) is PauseDialog);
            // The level is loaded but held while the tutorial shows.
            Assert.False(screen.Game.IsRunning);
            CloseTutorial(game);
            Assert.True(screen.Game.IsRunning);

            // One steady reading left in place; the 20 s wait gives the drops time to flow into
            // the exit.
            game.OnSensor(0, -4, 0);
            WaitForDialog(game, 20000);
            Assert.False(screen.Game.IsRunning);
            Assert.True(screen.IsSuccess("neutral"));
            LevelHistory history = game.Player.GetLevelHistory("blue", "1");
            Assert.Equal(3, history.CompletedResult);
            Assert.Equal(1, game.Player.Amulets);
            // The stored stage string must now start with level 1 at 3 stars.
            Assert.StartsWith("1:3:", (string)game.Player.Data["stage_blue"]);
            Assert.Contains("elixir_neutral:1", achievements);
            Assert.Contains("win_3_star:1", achievements);
            bool achieved;
            // GetAchievement always returns true, and achieved is true only for a name passed to
            // SetAchievement, so this shows the AchievementManager handler stored ach_neutral.
            Assert.True(Steamworks.SteamUserStats.GetAchievement("ach_neutral", out achieved) && achieved);
        }

        [Fact]
        public void LevelFailsWhenTooManyDropsFallIntoAHole()
        {
            PlayerBase player = BlueFinished();
            // Blue and green finished and red level 1 done, so red level 2 is open.
            player.Data["stage_green"] = "1:1:50000:0|2:1:50000:0|3:1:50000:0";
            player.Data["stage_red"] = "1:1:50000:0";
            OpenGLGame game = NewGame(player: player);
            List<string> achievements = new List<string>();
            game.OnAchievement += (id, level) => achievements.Add(id);
            GameScreen screen = StartLevel(game, "red", 2);

            // Up and right leads into the hole in the top right corner: more drops are lost there
            // than the targets can spare.
            game.OnSensor(-4, 4, 0);
            PauseDialog dialog = WaitForDialog(game, 20000);
            Assert.Equal(PauseDialog.PauseType.Failed, Field<PauseDialog.PauseType>(dialog, "m_type"));
            Assert.False(screen.Game.IsRunning);
            // A failed level records no history.
            Assert.Null(game.Player.GetLevelHistory("red", "2"));
            Assert.Contains("hole", achievements);
        }

        /// <summary>
        /// A wall under a rotate and a move marker both turns and moves.
        /// </summary>
        [Fact]
        public void TwoMarkersOverOneWallBothApply()
        {
            OpenGLGame game = NewGame();
            // Red level 3 supplies background, time, star scores and target, so only the layout
            // comes from the file written below.
            LevelTemplate red = game.ContentManager.GetStage("red").GetLevel("3");
            string file = Path.Combine(Path.GetDirectoryName(typeof(ElmeTro.OpenGL.TextureManager).Assembly.Location), "assets/levels/two_markers.xml");
            string items = "";
            foreach (string name in new[] { "wall_h_short", "rotate_cw", "move" })
                items += "<Item><asset_name>objects\\" + name + "</asset_name><Position><X>1024</X><Y>1000</Y></Position><Rotation>0</Rotation></Item>";
            // A minimal layout: a short horizontal wall and both markers at the same point (1024,
            // 1000) with rotation 0, written under assets/levels and named to LevelTemplate by the
            // relative path levels/two_markers.xml.
            File.WriteAllText(file, "<Level><Layers><Layer Name=\"Objects\"><Items>" + items + "</Items></Layer></Layers></Level>");
            try
            {
                LevelTemplate level = new LevelTemplate("red", "3", red.BackgroundId, red.Time, red.TwoStarsScore, red.ThreeStarsScore, "levels/two_markers.xml", red.Target, null);
                // Built straight on the top window without a GameScreen and stepped by hand below.
                Metaballs field = new Metaballs(Top(game), game, game.Player, Vector2.Zero, game.ContentManager, level);
                WindowObject wall = Find(field, "wall_h_short")[0];
                Vector2 start = wall.Position;
                field.Start();
                // Thirty 20 ms steps, about 600 ms; GameTime.UpdateNow before each Update lets
                // every step see the time that passed.
                for (int i = 0; i < 30; i++)
                {
                    Thread.Sleep(20);
                    GameTime.UpdateNow();
                    field.Update();
                }
                Assert.NotEqual(0, wall.Rotation);
                Assert.NotEqual(start.Y, wall.Position.Y);
            }
            finally
            {
                // Removed even when an assertion fails, so no extra level file stays among the
                // assets.
                File.Delete(file);
            }
        }

        [Fact]
        public void EscapePausesAndResumeGoesOn()
        {
            OpenGLGame game = NewGame();
            GameScreen screen = StartLevel(game, "blue", 1);
            CloseTutorial(game);

            // For Escape, Key sends only the release.
            Key(game, SpecialKey.Escape);
            PauseDialog dialog = WaitForDialog(game);
            Assert.False(screen.Game.IsRunning);
            int time = screen.TimeValue;
            // Frames go on being drawn for 1100 ms while paused, and the level's time must not
            // change.
            Run(game, 1100);
            Assert.Equal(time, screen.TimeValue);

            Click(game, Find(dialog, "resume_button")[0]);
            // Play resumes on the click itself, before the dialog has finished leaving.
            Assert.True(screen.Game.IsRunning);
            RunUntil(game, () => !Shown(game, dialog));
            Assert.Same(screen, Top(game));
        }

        [Fact]
        public void RestartPlaysTheSameLevelAgainWithoutTheTutorial()
        {
            OpenGLGame game = NewGame();
            GameScreen screen = StartLevel(game, "blue", 1);
            CloseTutorial(game);
            Metaballs first = screen.Game;
            // A nonzero count on the first game lets the checks below show that the restarted game
            // starts with an empty Result.
            first.Result[MetaballColor.Black] = 3;

            Key(game, SpecialKey.Escape);
            Click(game, Find(WaitForDialog(game), "restart_button")[0]);
            Assert.NotSame(first, screen.Game);
            Assert.Equal("1", screen.Game.LevelId);
            Assert.Empty(screen.Game.Result);
            Assert.True(screen.Game.IsRunning);
            // Half a second later the screen is still on top, so no tutorial came back.
            Run(game, 500);
            Assert.Same(screen, Top(game));
        }

        [Fact]
        public void NextStartsTheStagesNextLevelWithItsTutorial()
        {
            OpenGLGame game = NewGame();
            GameScreen screen = StartLevel(game, "blue", 1);
            CloseTutorial(game);
            // Twelve default drops complete the level, as in the timing test below.
            screen.Game.Result[MetaballColor.Default] = 12;

            Click(game, Find(WaitForDialog(game), "next_button")[0]);
            Assert.Equal("2", screen.Game.LevelId);
            // Level 2 loads held, waiting for its own tutorial.
            Assert.False(screen.Game.IsRunning);
            PauseDialog tutorial = WaitForDialog(game);
            Assert.Equal(PauseDialog.PauseType.Tutorial, Field<PauseDialog.PauseType>(tutorial, "m_type"));
        }

        [Fact]
        public void NextAfterTheLastLevelGoesBackToTheLevelSelect()
        {
            PlayerBase player = new PlayerBase();
            // Two finished levels open level 3, which shows no tutorial here.
            player.Data["stage_blue"] = "1:1:50000:0|2:1:50000:0";
            OpenGLGame game = NewGame(player: player);
            GameScreen screen = StartLevel(game, "blue", 3);
            // Six default and six green drops are what completes level 3 in this test.
            screen.Game.Result[MetaballColor.Default] = 6;
            screen.Game.Result[MetaballColor.Green] = 6;

            Click(game, Find(WaitForDialog(game), "next_button")[0]);
            RunUntil(game, () => Top(game) is LevelSelectScreen && ((Window)Top(game)).Controlling);
            // The level select shows the new result.
            Assert.Equal(3, Find(Top(game), "level_icon_blue").Count);
            // Three stars objects are expected once all three levels are finished.
            Assert.Equal(3, Find(Top(game), "stars").Count);
        }

        [Fact]
        public void SkipSpendsFiveCrystalsOrSaysThereAreTooFew()
        {
            OpenGLGame game = NewGame();
            // Four crystals, one fewer than a skip costs.
            game.Player.Amulets = 4;
            GameScreen screen = StartLevel(game, "blue", 1);
            CloseTutorial(game);

            // Too few crystals: nothing is spent and a dialog says so.
            Key(game, SpecialKey.Escape);
            PauseDialog pause = WaitForDialog(game);
            // skip_level_button opens a confirmation whose resume_button confirms; the GameDialog
            // that follows without a resume_button is the one saying there are too few.
            Click(game, Find(pause, "skip_level_button")[0]);
            Click(game, Find(Top(game), "resume_button")[0]);
            RunUntil(game, () => Top(game).GetType().Name == "GameDialog" && Find(Top(game), "resume_button").Count == 0);
            Assert.Equal(4, game.Player.Amulets);
            Assert.Equal("1", screen.Game.LevelId);
            WindowObject notEnough = Top(game);
            // Its restart_button closes it; the pause dialog stays shown, so its skip button is
            // used again below.
            Click(game, Find(notEnough, "restart_button")[0]);
            RunUntil(game, () => !Shown(game, notEnough));

            // Five crystals: spent, the level is passed without stars and the next one starts.
            game.Player.Amulets = 5;
            List<string> achievements = new List<string>();
            game.OnAchievement += (id, level) => achievements.Add(id);
            Click(game, Find(pause, "skip_level_button")[0]);
            Click(game, Find(Top(game), "resume_button")[0]);
            // Exactly five spent, 5 down to 0; the level counts as passed with 0 stars and level 2
            // starts.
            Assert.Equal(0, game.Player.Amulets);
            Assert.Equal(0, game.Player.GetLevelHistory("blue", "1").CompletedResult);
            Assert.Equal("2", screen.Game.LevelId);
            Assert.Contains("skip", achievements);
        }

        [Fact]
        public void WithoutEnergyRestartGoesBackToTheLevelSelectsDialog()
        {
            PlayerBase player = new PlayerBase();
            player.Data["energy"] = 1;
            // replenish holds the current time in milliseconds, written as a string.
            player.Data["replenish"] = (CustomDateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond).ToString();
            OpenGLGame game = NewGame(purchases: true, player: player);
            GameScreen screen = StartLevel(game, "blue", 1);
            // Starting the level used the only energy point.
            Assert.Equal(0, game.Player.Energy);
            CloseTutorial(game);

            Key(game, SpecialKey.Escape);
            Click(game, Find(WaitForDialog(game), "restart_button")[0]);
            RunUntil(game, () => Top(game).GetType().Name == "GameDialog");
            // The no-energy dialog sits directly over the level select, not over the game screen.
            Assert.Same(Field<LevelSelectScreen>(game, "m_levelSelectScreen"), game.Windows[game.Windows.Count - 2]);
            Assert.False(screen.Game.IsRunning);

            // The dialog's heart image fits before its text lines, which start right of it.
            WindowObject heart = Find(Top(game), "purchase_heart")[0];
            // The heart's right edge: its X plus its width times its scale.
            float right = heart.Position.X + heart.Sprite.Size.X * heart.Scale;
            Assert.True(right > heart.Position.X);
            int lines = 0;
            foreach (WindowObject child in Top(game).Children)
            {
                // Labels below the heart's Y and above y 590 are the text lines checked; each must
                // start at or right of that edge.
                if (child is LabelObject && child.Position.Y > heart.Position.Y && child.Position.Y < 590)
                {
                    Assert.True(child.Position.X >= right, child.Position.X + " < " + right);
                    lines++;
                }
            }
            Assert.True(lines > 0);
        }

        /// <summary>
        /// Stars and the crystal follow the time taken; the crystal only the first time the three-star
        /// time is reached; a level whose time runs out fails.
        /// </summary>
        [Fact]
        public void StarsCrystalAndTimeLimitFollowTheTimeTaken()
        {
            OpenGLGame game = NewGame();
            GameScreen screen = StartLevel(game, "blue", 1);
            CloseTutorial(game);
            // Runs in order on one level: 40 s gives 1 star, 20 s 2, 5 s 3 and the first crystal,
            // 5 s again 3 stars but no second crystal, and at 61 s no result is set, so time runs
            // out and the level fails with the crystal count still 1.
            int[] taken = { 40000, 20000, 5000, 5000, 61000 };
            int[] stars = { 1, 2, 3, 3, 0 };
            int[] amulets = { 0, 0, 1, 1, 1 };
            for (int i = 0; i < taken.Length; i++)
            {
                if (i > 0)
                {
                    // Each later run restarts from the previous run's dialog.
                    Click(game, Find(WaitForDialog(game), "restart_button")[0]);
                }
                // The clock is moved back before the result is set, so the finish is timed at that
                // many milliseconds.
                BaseScreenClock(screen, taken[i]);
                if (stars[i] > 0)
                {
                    screen.Game.Result[MetaballColor.Default] = 12;
                }
                PauseDialog dialog = WaitForDialog(game);
                Assert.Equal(stars[i] > 0 ? PauseDialog.PauseType.Completed : PauseDialog.PauseType.Failed, Field<PauseDialog.PauseType>(dialog, "m_type"));
                if (stars[i] > 0)
                {
                    Assert.Equal(stars[i], game.Player.SessionResult);
                }
                Assert.Equal(amulets[i], game.Player.Amulets);
            }
            // The best result, 3, is kept after the last, failed run.
            Assert.Equal(3, game.Player.GetLevelHistory("blue", "1").CompletedResult);
        }

        /// <summary>
        /// Moves the level's clock back, as though ms had passed since it started.
        /// </summary>
        private static void BaseScreenClock(GameScreen screen, int ms)
        {
            // m_timeStart becomes GameTime.Now - ms, so the elapsed time reads as ms; m_lastTime
            // is reset to 0.
            typeof(BaseScreen).GetField("m_timeStart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(screen, GameTime.Now - ms);
            typeof(BaseScreen).GetField("m_lastTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(screen, 0L);
        }
    }
}
