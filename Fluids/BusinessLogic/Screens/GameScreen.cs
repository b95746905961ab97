using System;
using System.Collections.Generic;
using Fluids.BusinessLogic.MiniGames;
using Fluids.Content;
using ElmeTro.UI;
using ElmeTro.Utility;

namespace Fluids.BusinessLogic.Screens
{
	/// <summary>
	/// The play screen: the field of the level being played, its timer and counters, and the
	/// tutorial, pause and result dialogs over it.
	/// </summary>
	public class GameScreen : BaseScreen
	{
		/// <summary>
		/// Target colour names, indexed by MetaballColor.
		/// </summary>
		private static readonly string[] s_colorNames = { "neutral", "green", "red", "yellow", "blue", "violet", "black" };

		private readonly GameController m_controller;
		private readonly List<Triple<string, MetaballColor, int>> m_targets = new List<Triple<string, MetaballColor, int>>();

		private Metaballs m_game;
		private StageTemplate m_stage;
		private LevelTemplate m_level;
		private PauseDialog m_dialog;
		private bool m_showTutorial;
		/// <summary>
		/// Set once the level is completed, failed or being left: it is not resumed any more.
		/// </summary>
		private bool m_over;

		public GameScreen(GameController controller, PlayerBase player)
			: base(controller, player)
		{
			m_controller = controller;
		}

		public Metaballs Game
		{
			get { return m_game; }
		}

		public IList<Triple<string, MetaballColor, int>> Targets
		{
			get { return m_targets; }
		}

		public bool Init(string stageId, string levelId, bool showTutorial)
		{
			StageTemplate stage = AppController.ContentManager.GetStage(stageId);
			LevelTemplate level = stage == null ? null : stage.GetLevel(levelId);
			if (level == null)
			{
				return false;
			}

			m_stage = stage;
			m_level = level;
			m_showTutorial = showTutorial;
			m_over = false;

			// The field and the counters are built anew for every level.
			Children.Clear();
			m_game = new Metaballs(this, m_controller, m_player, Vector2.Zero, AppController.ContentManager, level);
			AddChild(m_game);

			// Each target is "colour:count"; an unknown colour name or a malformed pair is skipped.
			m_targets.Clear();
			foreach (string target in level.Target)
			{
				string[] pair = target.Split(':');
				int color = Array.IndexOf(s_colorNames, pair[0]);
				int count;
				if (pair.Length == 2 && color >= 0 && int.TryParse(pair[1], out count))
				{
					m_targets.Add(new Triple<string, MetaballColor, int>(pair[0], (MetaballColor)color, count));
				}
			}

			m_player.StartSession();
			InitUI(UIElements.Timer | UIElements.Amulets | UIElements.Energy);
			LevelHistory history = m_player.GetLevelHistory(stageId, levelId);
			InitTime(history != null ? history.Score : 0, history != null ? history.CompletedResult : 0);
			StopTimer();

			if (PurchasesEnabled)
			{
				m_player.Energy -= 1;
			}
			return true;
		}

		/// <summary>
		/// Shows the level's tutorial first, once the screen has appeared; play starts when it is
		/// closed.
		/// </summary>
		public void Start()
		{
			if (m_showTutorial && m_level.Tutorial != null)
			{
				Controller.AddAction(new SimpleAction(() => ShowDialog(PauseDialog.PauseType.Tutorial, 0, m_level.Tutorial), AppearDuration));
			}
			else
			{
				m_game.Start();
				ResumeTimer();
			}
		}

		/// <summary>
		/// True when the field has collected at least the target's count of that colour.
		/// </summary>
		public bool IsSuccess(string color)
		{
			foreach (var target in m_targets)
			{
				if (target.First == color)
				{
					int value;
					m_game.Result.TryGetValue(target.Second, out value);
					return value >= target.Third;
				}
			}
			return false;
		}

		public override bool Update()
		{
			UpdateUI();
			bool result = base.Update();

			if (m_game != null && m_game.IsRunning && !m_over)
			{
				bool completed = true;
				bool failed = m_level.Time != 0 && TimeValue >= m_level.Time;
				foreach (var target in m_targets)
				{
					int value;
					m_game.Result.TryGetValue(target.Second, out value);
					completed &= value >= target.Third;
					failed |= target.Third - value > m_game.ActiveFluids;
				}

				if (completed)
				{
					Complete();
				}
				else if (failed)
				{
					Stop();
					ShowDialog(PauseDialog.PauseType.Failed, 0, null);
				}
			}
			return result;
		}

		/// <summary>
		/// The back key pauses the level while it is played.
		/// </summary>
		public override bool Key(SpecialKey key, bool up, char character)
		{
			if (key == SpecialKey.Escape && up && m_game != null && m_game.IsRunning && !m_over)
			{
				m_game.Stop();
				StopTimer();
				ShowDialog(PauseDialog.PauseType.Pause, 0, null);
				return true;
			}
			return base.Key(key, up, character);
		}

		public void OnResume()
		{
			CloseDialog();
			if (!m_over)
			{
				m_game.Start();
				ResumeTimer();
			}
		}

		public void OnBack()
		{
			Leave();
			m_parent.SwitchScreen(this, ApplicationScreen.LevelSelect, true);
		}

		public void OnRestart()
		{
			if (!LeaveWithoutEnergy())
			{
				Init(m_stage.ID, m_level.ID, false);
				Start();
			}
		}

		public void OnNext()
		{
			string next = m_stage.GetNextLevelId(m_level.ID);
			if (next == null)
			{
				OnBack();
			}
			else if (!LeaveWithoutEnergy())
			{
				Init(m_stage.ID, next, true);
				Start();
			}
		}

		/// <summary>
		/// Skipping costs 5 crystals: the level counts as finished without stars and the next one
		/// starts.
		/// </summary>
		public void OnSkip()
		{
			ResourceLoader strings = AppController.ResourceLoader;
			var dialog = new GameDialog(Controller, strings.GetString("SkipLevel"), strings.GetString("SkipLevelText"), string.Empty, strings.GetString("SkipLevelQuestion"));
			dialog.OnResult += (int button) =>
			{
				if (button != (int)GameDialog.ResultButton.Button1)
				{
					return;
				}
				if (m_player.Amulets < 5)
				{
					new GameDialog(Controller, strings.GetString("SkipLevel"), string.Format(strings.GetString("NotEnough"), strings.GetString("SkipLevel")), string.Empty, string.Empty, string.Empty);
					return;
				}
				m_player.Amulets -= 5;
				m_player.AddLevelHistory(m_stage.ID, m_level.ID, 0, 0, 0);
				m_controller.RecordAchievement("skip", 1);
				AppController.SavePreferences(true);
				OnNext();
			};
		}

		private bool PurchasesEnabled
		{
			get { return m_player.Data.ContainsKey("system_purchases") && (bool)m_player.Data["system_purchases"]; }
		}

		/// <summary>
		/// With purchases on and no energy left, goes back to the level select and its no-energy
		/// dialog. Otherwise closes the dialog without resuming the level it leaves.
		/// </summary>
		private bool LeaveWithoutEnergy()
		{
			Leave();
			if (PurchasesEnabled && m_player.Energy <= 0)
			{
				m_parent.SwitchScreen(this, ApplicationScreen.LevelSelect, true, true);
				return true;
			}
			return false;
		}

		private void Leave()
		{
			Stop();
			CloseDialog();
		}

		private void Stop()
		{
			m_over = true;
			m_game.Stop();
			StopTimer();
		}

		/// <summary>
		/// Scores the level: time taken, stars by the level's times, a crystal for the first
		/// three-star time; saves it and records the achievements.
		/// </summary>
		private void Complete()
		{
			Stop();
			int score = TimeValue;
			LevelHistory history = m_player.GetLevelHistory(m_stage.ID, m_level.ID);
			int prevScore = history != null ? history.Score : 0;

			m_player.SessionScore = score;
			m_player.SessionResult = score <= m_level.ThreeStarsScore ? 3 : score <= m_level.TwoStarsScore ? 2 : 1;
			if ((prevScore == 0 || prevScore > m_level.ThreeStarsScore) && score <= m_level.ThreeStarsScore)
			{
				m_player.SessionAmulets = 1;
			}
			m_player.AddLevelHistory(m_stage.ID, m_level.ID, score, m_player.SessionResult, m_player.SessionAmulets);
			m_player.SubmitSession();
			AppController.SavePreferences(true);

			foreach (var target in m_targets)
			{
				m_controller.RecordAchievement("elixir_" + target.First, 1);
			}
			for (int stars = 1; stars <= 3; stars++)
			{
				int levels = 0;
				foreach (IDictionary<string, LevelHistory> stage in m_player.HistoryRecord.Values)
				{
					foreach (LevelHistory level in stage.Values)
					{
						if (level.CompletedResult >= stars)
						{
							levels++;
						}
					}
				}
				m_controller.RecordAchievement("win_" + stars + "_star", levels);
			}
			if (m_player.GetFinishedLevels(m_stage.ID) >= m_stage.Levels.Count)
			{
				m_controller.RecordAchievement("stage_" + m_stage.ID, 1);
			}

			ShowDialog(PauseDialog.PauseType.Completed, prevScore, null);
		}

		private void ShowDialog(PauseDialog.PauseType type, int prevScore, string tutorial)
		{
			m_dialog = new PauseDialog(m_controller, m_player, type, prevScore, tutorial, this);
			Controller.Windows.Add(m_dialog);
		}

		/// <summary>
		/// The dialog calls OnResume again as it closes, so it is forgotten first.
		/// </summary>
		private void CloseDialog()
		{
			PauseDialog dialog = m_dialog;
			m_dialog = null;
			if (dialog != null && !dialog.Removing)
			{
				dialog.Remove();
			}
		}
	}
}
