/*
 * Shows one stage's levels as a staggered grid of up to twelve buttons over the stage background,
 * with an amulet counter and a back button to stage selection. Init must be called with the stage
 * id before the screen is used; each call rebuilds every level element. Levels through one past
 * the furthest completed one can be pressed, and pressing one records its id and switches to the
 * game screen, unless purchases are enabled and energy has run out, in which case a dialog can
 * send the player to the market.
 */
using System.Collections.Generic;
using System.IO;
using Fluids.Content;
using ElmeTro.UI;
using ElmeTro.Utility;

namespace Fluids.BusinessLogic.Screens
{
	public class LevelSelectScreen : BaseScreen
	{
		private string m_selectedLevel;
		private string m_selectedStage;
		private string m_backSpriteImage;
		private List<WindowObject> m_elements;
		private WindowObject m_back;
		private ButtonObject m_backButton;

		public LevelSelectScreen(GameController controller, PlayerBase player)
			: base(controller, player)
		{
			m_backSpriteImage = "level_select_1";
			// The background is anchored at its bottom centre to the canvas bottom centre and
			// scaled to the canvas width.
			m_back = new WindowObject(this, controller.CreateSprite(m_backSpriteImage, new Vector2(Sprite.Size.X / 2, Sprite.Size.Y)));
			m_back.Sprite.PivotShift = new Vector2(0.5f, 1f);
			m_back.Scale = Sprite.Size.X / m_back.Sprite.Size.X;
			AddChild(m_back);

			// Only the amulet counter is shown on this screen.
			InitUI(UIElements.Amulets);

			m_elements = new List<WindowObject>();

			IsFocusable = true;
		}

		#region Interface
		public string SelectedLevel
		{
			get { return m_selectedLevel; }
			set { m_selectedLevel = value; }
		}

		private void HandleBackPress(ButtonObject button)
		{
			m_parent.SwitchScreen(this, ApplicationScreen.StageSelect, true);
		}

		private void HandleUpgradesPress(ButtonObject button)
		{
			m_parent.SwitchScreen(this, ApplicationScreen.Upgrades, false);
		}

		public void Init(string stageId, bool noEnergy)
		{
			m_selectedStage = stageId;

			InitLevels();

			if (noEnergy)
			{
				// The dialog waits one appear duration so it opens after the screen's entry
				// animation.
				Controller.AddAction(new SimpleAction(ShowNoEnergyDialog, AppearDuration));
			}
		}
		#endregion Interface

		#region Implementation
		private void InitLevels()
		{
			// Earlier elements and the back button are removed first, so repeated Init calls do
			// not stack objects.
			foreach (var element in m_elements)
			{
				element.Remove();
			}
			m_elements.Clear();

			if (m_backButton != null)
			{
				m_backButton.Remove();
			}

			float buttonOffset = (base.Controller.IsSmallScreen ? 120 : 150) * UIScale;
			// The back button sits the same offset in from the left and bottom edges.
			m_backButton = new NativeButtonObject(this, Controller, AlignPosition(ScreenStart + buttonOffset, ScreenBottom - buttonOffset), new Vector2(220, 220), "map_button");
			m_backButton.Scale = UIScale;
			m_backButton.OnPress += HandleBackPress;
			m_backButton.IsFocusable = true;
			AddChild(m_backButton);

			ButtonObject selection = null;

			var thisStage = m_parent.ContentManager.GetStage(m_selectedStage);
			// The background sprite is replaced only when the stage uses a different image.
			if (thisStage.Background != m_backSpriteImage)
			{
				m_backSpriteImage = thisStage.Background;
				m_back.ReplaceSprite(Controller.CreateSprite(m_backSpriteImage, new Vector2(Sprite.Size.X / 2, Sprite.Size.Y)));
				m_back.Sprite.PivotShift = new Vector2(0.5f, 1f);
			}

			var levels = thisStage.Levels;
			var lockedSprite = Path.GetFileNameWithoutExtension(thisStage.LevelIconLock);
			var openSprite = Path.GetFileNameWithoutExtension(thisStage.LevelIcon);
			// Three levels per row and twelve at most, matching the four rows in s_levelPositions.
			int rowLength = 3;
			int maxLevels = 12;
			float distance = 250 * UIScale;
			float columnGap = 5 * UIScale;
			float originX = 1050;
			float scale = UIScale;

			var correction = new Vector2(-5, -25) * UIScale;
			// Index of the furthest level with any history; -1 when none, which leaves only the
			// first level open.
			int lastCompleted = -1;
			for (int t = 0; t < levels.Count && t < maxLevels; t++)
			{
				if (m_parent.Player.GetLevelHistory(thisStage.ID, levels[t].ID) != null)
					lastCompleted = t;
			}
			for (int t = 0; t < levels.Count && t < maxLevels; t++)
			{
				int completedResult = 0;
				var history = m_parent.Player.GetLevelHistory(thisStage.ID, levels[t].ID);
				if (history != null)
				{
					completedResult = history.CompletedResult;
					if (t > lastCompleted)
					{
						lastCompleted = t;
					}
				}

				// Row offsets come from s_levelPositions and columns step right from originX: with
				// UIScale 1, t = 4 is row 1, column 1, at (1050 + 255 - 125, Size.Y / 2 - 250).
				Vector2 pos = s_levelPositions[t / rowLength] * distance + new Vector2(originX + (distance + columnGap) * (t % rowLength), Sprite.Size.Y / 2f);

				// Levels more than one past the furthest completed are locked: with levels 0 and 1
				// done, 0 to 2 are open and 3 onward show the lock sprite.
				if (t > lastCompleted + 1)
				{
					var lockedLevel = new WindowObject(this, Controller.CreateSprite(lockedSprite, pos));
					lockedLevel.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
					lockedLevel.Scale = scale;
					AddChild(lockedLevel);
					m_elements.Add(lockedLevel);
				}
				else
				{
					var levelButton = new NativeButtonObject(this, Controller, pos, new Vector2(233, 269), openSprite);
					levelButton.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
					levelButton.Scale = scale;
					levelButton.IsFocusable = true;

					string levelId = levels[t].ID;
					levelButton.OnPress += (ButtonObject e) => StartLevel(levelId);
					AddChild(levelButton);
					m_elements.Add(levelButton);

					// Focus goes to the first open level not yet completed.
					if (selection == null && completedResult == 0)
					{
						selection = levelButton;
					}

					var number = new LabelObject(this, Controller, Controller.GetFont("numbers"), levels[t].ID, LabelAlign.Center, LabelAlign.Center);
					number.Position = pos + correction;
					number.Scale = UIScale * 1.25f;
					// Completed levels get one number color and open ones another.
					number.Color = completedResult != 0 ? 0x61FFFF : 0xE5C04E;
					AddChild(number);
					m_elements.Add(number);
				}

				// Completed levels also show a star sprite, its frame being the result minus one.
				if (t <= lastCompleted + 1 && completedResult != 0)
				{
					WindowObject stars = new WindowObject(this, Controller.CreateSprite("stars", pos));
					stars.Scale = UIScale;
					stars.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
					stars.Sprite.Frame = completedResult - 1;
					AddChild(stars);
					m_elements.Add(stars);
				}
			}

			// If every open level is completed, focus moves to the next focusable element.
			if (selection != null)
			{
				selection.SetFocus(true);
			}
			else
			{
				base.FocusNext();
			}

			AddChild(m_backButton);
		}

		public override bool Update()
		{
			UpdateUI();
			return base.Update();
		}

		public override bool Key(SpecialKey key, bool up, char character)
		{
			// The device back key acts like pressing the back button.
			if (key == SpecialKey.BackButton)
			{
				m_backButton.Press();
				return true;
			}
			return base.Key(key, up, character);
		}

		private void StartLevel(string levelId)
		{
			// The energy check applies only when purchases are enabled.
			if (m_player.Data.ContainsKey("system_purchases") && (bool)m_player.Data["system_purchases"] && m_player.Energy <= 0)
			{
				ShowNoEnergyDialog();
				return;
			}

			// The chosen id is stored in SelectedLevel before the switch to the game screen.
			m_selectedLevel = levelId;
			m_parent.SwitchScreen(this, ApplicationScreen.Game, false);
		}

		private void ShowNoEnergyDialog()
		{
			var dlg = new GameDialog(Controller, AppController.ResourceLoader.GetString("NoEnergy"), AppController.ResourceLoader.GetString("NoEnergyText"), "purchase_heart",  AppController.ResourceLoader.GetString("NoEnergyQuestion"), "resume_button");
			dlg.OnResult += (int button) =>
			{
				// Only the first dialog button leads to the market; any other result closes with
				// no further action.
				if (button == (int)GameDialog.ResultButton.Button1)
				{
					m_parent.SwitchScreen(this, ApplicationScreen.Market, false);
				}
			};
		}

		/// <summary>
		/// Per-row offsets in multiples of the level spacing, which shift each row sideways and
		/// vertically to stagger the grid.
		/// </summary>
		private static readonly Vector2[] s_levelPositions =
		{
			new Vector2(0.0f, -2.0f),
			new Vector2(-0.5f, -1.0f),
			new Vector2(0f, 0f),
			new Vector2(0.5f, 1.0f),
		};
		#endregion Implementation
	}
}
