using System.Collections.Generic;
using System.Linq;
using ElmeTro.UI;
using Fluids.BusinessLogic;
using Fluids.BusinessLogic.MiniGames;
using Fluids.BusinessLogic.Screens;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// A level played from the level select through GameScreen, as a player would.
    /// </summary>
    public class PlayTests : GameTestBase
    {
        public PlayTests(GameFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// Opens a stage's level select and picks a level, then waits until the screen has appeared.
        /// </summary>
        private static GameScreen StartLevel(OpenGLGame game, string stage, int level)
        {
            StageSelectScreen map = (StageSelectScreen)Top(game);
            Click(game, Find(map, "stage_icon_" + stage)[0]);
            RunUntil(game, () => Top(game) is LevelSelectScreen && ((Window)Top(game)).Controlling);
            Click(game, Find(Top(game), "level_icon_" + stage)[level - 1]);
            GameScreen screen = Field<GameScreen>(game, "m_gameScreen");
            RunUntil(game, () => screen.Controlling);
            return screen;
        }

        [Fact]
        public void LevelIsWonByTiltingTheDropsIntoTheExit()
        {
            OpenGLGame game = NewGame();
            List<string> achievements = new List<string>();
            game.OnAchievement += (id, level) => achievements.Add(id + ":" + level);
            GameScreen screen = StartLevel(game, "blue", 1);

            // The first level has a tutorial: play starts when it is closed.
            RunUntil(game, () => Top(game) is PauseDialog);
            WindowObject tutorial = Top(game);
            Assert.False(screen.Game.IsRunning);
            Click(game, Find(tutorial, "resume_button")[0]);
            Assert.True(screen.Game.IsRunning);

            game.OnSensor(0, -4, 0);
            RunUntil(game, () => Top(game) is PauseDialog && Top(game) != tutorial, 20000);
            Assert.False(screen.Game.IsRunning);
            Assert.True(screen.IsSuccess("neutral"));
            LevelHistory history = game.Player.GetLevelHistory("blue", "1");
            Assert.Equal(3, history.CompletedResult);
            Assert.Equal(1, game.Player.Amulets);
            Assert.StartsWith("1:3:", (string)game.Player.Data["stage_blue"]);
            Assert.Contains("elixir_neutral:1", achievements);
            Assert.Contains("win_3_star:1", achievements);
        }
    }
}
