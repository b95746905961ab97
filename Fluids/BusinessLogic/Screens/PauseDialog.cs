/*
 * Builds the overlay window shown over a GameScreen in one of four modes: paused, level completed,
 * level failed, or a tutorial shown before play. The constructor sizes the window to the screen
 * and slides it in from above. It picks header and title art for the mode, then adds only the
 * buttons, labels and target rows that mode uses. Every button press is forwarded to a method on
 * the owning GameScreen. The sound toggle stores its state in player data and starts a two-track
 * music loop through NextMusic. Removing the dialog slides it out and resumes the screen, and
 * Touch decides which modes report every touch as handled.
 */
using ElmeTro.UI;
using ElmeTro.UI.DummyObject;
using ElmeTro.Utility;
using System;

namespace Fluids.BusinessLogic.Screens
{
	/// <summary>
	/// The dialog keeps no state of its own beyond the fields below; all layout happens once, in
	/// the constructor.
	/// </summary>
	public class PauseDialog : BlackoutWindow
	{
		/// <summary>
		/// Pause and Tutorial both resume play from the close button and let touches fall through.
		/// Completed and Failed close to home and report every touch as handled.
		/// </summary>
		public enum PauseType
		{
			Pause,
			Completed,
			Failed,
			Tutorial
		}

		/// <summary>
		/// The owning screen receives every button action and the resume call from OnRemove.
		/// </summary>
		private readonly GameScreen m_gameScreen;

		/// <summary>
		/// This button and m_soundDisabledButton sit at the same position and are never visible
		/// together. They are only created in Pause mode and stay null otherwise.
		/// </summary>
		private ButtonObject m_soundEnabledButton;

		private ButtonObject m_soundDisabledButton;

		private readonly PlayerBase m_player;

		/// <summary>
		/// Read after construction by HandleBackPress and Touch to pick mode-specific behaviour.
		/// </summary>
		private readonly PauseDialog.PauseType m_type;

		/// <summary>
		/// The DummySprite sets the logical window size to 1627 by 1344, and every layout offset
		/// below is in that space. The last base argument is 1 for Tutorial and 150 for the other
		/// modes.
		/// </summary>
		public PauseDialog(GameController controller, PlayerBase player, PauseDialog.PauseType type, int prevScore, string tutorialId, GameScreen parent) : base(controller, new DummySprite(new Vector2(0f, 0f), new Vector2(1627f, 1344f)), WindowFlags.NoTouch, 0.75f, (type != PauseDialog.PauseType.Tutorial) ? 150 : 1)
		{
			this.m_gameScreen = parent;
			this.m_player = player;
			this.m_type = type;
			// The scale starts from the controller's button scale and is capped so that a
			// reference height of 800 units fits the screen. For example, ScreenHeight 720 with
			// ButtonScale 1 gives 0.95 × 800 = 760, which exceeds 720, so Scale becomes 720 / 800
			// = 0.9.
			base.Scale = controller.ButtonScale * 0.95f;
			if (800f * base.Scale > base.Controller.ScreenHeight)
			{
				base.Scale = base.Controller.ScreenHeight / 800f;
			}
			// The window is centred horizontally on the full width and vertically between the top
			// and bottom paddings. With ScreenWidth 1280 and Scale 0.5, the scaled width is 813.5
			// and X becomes (1280 − 813.5) / 2 = 233.25.
			Vector2 targetPosition = new Vector2((base.Controller.ScreenWidth - base.Sprite.Size.X * base.Scale) / 2f, base.Controller.TopPadding + (base.Controller.ScreenHeight - base.Controller.BottomPadding - base.Controller.TopPadding - base.Sprite.Size.Y * base.Scale) / 2f);
			// The window starts with its bottom edge at the top of the screen and is then animated
			// down to targetPosition over AppearDuration.
			base.Position = new Vector2(targetPosition.X, -base.Sprite.Size.Y * base.Scale);
			base.Move(targetPosition, base.AppearDuration, null);
			string headerSprite = null;
			string titleSprite = null;
			// This shared colour is applied to every label in the dialog.
			int textColor = 0x3C2417;
			// An unrecognised type only logs a message; both sprite names stay null, so the header
			// and title are skipped below.
			switch (type)
			{
			case PauseDialog.PauseType.Tutorial:
				headerSprite = "window_top_green";
				titleSprite = "title_ready";
				break;
			case PauseDialog.PauseType.Pause:
				headerSprite = "window_top_cyan";
				titleSprite = "title_pause";
				break;
			case PauseDialog.PauseType.Completed:
				headerSprite = "window_top_red";
				titleSprite = "title_victory";
				break;
			case PauseDialog.PauseType.Failed:
				headerSprite = "window_top_black";
				titleSprite = "title_failed";
				break;
			default:
				Console.WriteLine("Unknown pause dialog type: " + type);
				break;
			}
			WindowObject background = new WindowObject(this, controller.CreateSprite("window_back", new Vector2(0f, 0f)))
			{
				Scale = 1.5f
			};
			base.AddChild(background);
			WindowObject topSeparator = new WindowObject(this, controller.CreateSprite("window_top_separate", new Vector2(0f, 0f)));
			base.AddChild(topSeparator);
			// layoutScale is a layout multiplier fixed at 1. Every hard-coded offset is multiplied
			// by it, so changing it rescales the layout.
			float layoutScale = 1f;
			if (headerSprite != null)
			{
				// A pivot of (0.5, 0) centres the header horizontally and hangs it down from y =
				// 23.
				WindowObject header = new WindowObject(this, controller.CreateSprite(headerSprite, new Vector2(base.Sprite.Size.X / 2f, 23f * layoutScale)));
				header.Sprite.PivotShift = new Vector2(0.5f, 0.0f);
				base.AddChild(header);
			}
			if (titleSprite != null)
			{
				WindowObject title = new WindowObject(this, controller.CreateSprite(titleSprite, new Vector2(base.Sprite.Size.X / 2f, 90f * layoutScale)));
				title.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
				base.AddChild(title);
			}
			// The close button sits near the top-right corner. Its effect depends on the mode, as
			// decided in HandleBackPress.
			ButtonObject closeButton = new ButtonObject(this, controller.CreateSprite("window_close", base.AlignPosition(base.Sprite.Size.X - 75f * layoutScale, 115f * layoutScale)))
			{
				Sprite = 
				{
					PivotShift = new Vector2(0.5f, 0.5f)
				},
				Scale = layoutScale
			};
			closeButton.OnPress += new Action<ButtonObject>(this.HandleBackPress);
			base.AddChild(closeButton);
			Font font = base.Controller.GetFont("main_light");
			// Pause mode lays out a 2×2 grid with Home and Restart on top and Sound and Resume
			// below. The columns are at x = 560 and 1050 and the rows at y = 370 and 760. Each
			// label sits 120 units under its button, with borders at y = 600 and 990 between the
			// bands.
			if (type == PauseDialog.PauseType.Pause)
			{
				ButtonObject homeButton = new NativeButtonObject(this, base.Controller, base.AlignPosition(560f * layoutScale, 370f * layoutScale), new Vector2(220f, 220f), "home_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = layoutScale
				};
				homeButton.OnPress += new Action<ButtonObject>(this.HandleHomePress);
				homeButton.IsFocusable = true;
				base.AddChild(homeButton);
				LabelObject homeLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Home"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(560f * layoutScale, 490f * layoutScale),
					Color = textColor
				};
				base.AddChild(homeLabel);
				ButtonObject restartButton = new NativeButtonObject(this, base.Controller, base.AlignPosition(1050f * layoutScale, 370f * layoutScale), new Vector2(220f, 220f), "restart_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = layoutScale
				};
				restartButton.OnPress += new Action<ButtonObject>(this.HandleRestartPress);
				restartButton.IsFocusable = true;
				base.AddChild(restartButton);
				LabelObject restartLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Restart"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(1050f * layoutScale, 490f * layoutScale),
					Color = textColor
				};
				base.AddChild(restartLabel);
				WindowObject upperBorder = new WindowObject(this, controller.CreateSprite("border", base.AlignPosition(base.Sprite.Size.X / 2f, 600f * layoutScale)))
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					}
				};
				base.AddChild(upperBorder);
				this.m_soundEnabledButton = new ButtonObject(this, controller.CreateSprite("music_button", base.AlignPosition(560f * layoutScale, 760f * layoutScale)))
				{
					// A missing "volatile_sound" key counts as sound enabled; only a stored false
					// hides this button.
					Visible = (!this.m_player.Data.ContainsKey("volatile_sound") || (bool)this.m_player.Data["volatile_sound"]),
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = layoutScale
				};
				this.m_soundEnabledButton.OnPress += new Action<ButtonObject>(this.HandleSoundPress);
				this.m_soundEnabledButton.IsFocusable = true;
				base.AddChild(this.m_soundEnabledButton);
				this.m_soundDisabledButton = new ButtonObject(this, controller.CreateSprite("music_button_disabled", base.AlignPosition(560f * layoutScale, 760f * layoutScale)))
				{
					// The disabled variant takes the opposite visibility, so exactly one of the
					// pair shows.
					Visible = !this.m_soundEnabledButton.Visible,
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = layoutScale
				};
				this.m_soundDisabledButton.OnPress += new Action<ButtonObject>(this.HandleSoundPress);
				this.m_soundDisabledButton.IsFocusable = true;
				base.AddChild(this.m_soundDisabledButton);
				LabelObject soundLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Sound"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(560f * layoutScale, 880f * layoutScale),
					Color = textColor
				};
				base.AddChild(soundLabel);
				ButtonObject resumeButton = new NativeButtonObject(this, controller, base.AlignPosition(1050f * layoutScale, 760f * layoutScale), new Vector2(220f, 220f), "resume_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = layoutScale
				};
				resumeButton.OnPress += new Action<ButtonObject>(this.HandleResumePress);
				resumeButton.IsFocusable = true;
				base.AddChild(resumeButton);
				LabelObject resumeLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Resume"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(1050f * layoutScale, 880f * layoutScale),
					Color = textColor
				};
				base.AddChild(resumeLabel);
				WindowObject lowerBorder = new WindowObject(this, controller.CreateSprite("border", base.AlignPosition(base.Sprite.Size.X / 2f, 990f * layoutScale)))
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					}
				};
				base.AddChild(lowerBorder);
				// The Skip button appears in Pause mode only when the player has no history record
				// for the current stage and level.
				LevelHistory levelHistory = this.m_player.GetLevelHistory(this.m_gameScreen.Game.StageId, this.m_gameScreen.Game.LevelId);
				if (levelHistory == null)
				{
					ButtonObject skipButton = new NativeButtonObject(this, controller, base.AlignPosition(800f * layoutScale, 1140f * layoutScale), new Vector2(400f, 220f), "skip_level_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = layoutScale
					};
					skipButton.IsFocusable = true;
					skipButton.OnPress += new Action<ButtonObject>(this.HandleSkipPress);
					base.AddChild(skipButton);
					LabelObject skipLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Skip"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(800f * layoutScale, 1240f * layoutScale),
						Color = textColor
					};
					base.AddChild(skipLabel);
				}
			}
			// Completed, Failed and Tutorial all show the decorative drawing and one row per level
			// target. Only the buttons under the rows differ.
			if (type == PauseDialog.PauseType.Completed || type == PauseDialog.PauseType.Failed || type == PauseDialog.PauseType.Tutorial)
			{
				// The drawing sits at y = 350 in Tutorial and y = 250 otherwise, because Completed
				// places the gems sprite at 250 on top of it.
				WindowObject backDrawing = new WindowObject(this, controller.CreateSprite("back_drawing", base.AlignPosition(250f * layoutScale, ((type == PauseDialog.PauseType.Tutorial) ? 350 : 250) * layoutScale)))
				{
					Scale = layoutScale * 0.85f
				};
				base.AddChild(backDrawing);
				// rowY starts at 480 and advances by 115 only for targets with a non-empty id, so
				// skipped targets leave no gap. The label still numbers by list index. Targets
				// with ids "a", "" and "b" produce rows at 480 and 595, labelled "1." and "3.".
				int rowY = (int)(480f * layoutScale);
				for (int i = 0; i < parent.Targets.Count; i++)
				{
					if (!string.IsNullOrEmpty(parent.Targets[i].First))
					{
						WindowObject taskBorder = new WindowObject(this, controller.CreateSprite("border_task", base.AlignPosition(1050f * layoutScale, rowY)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = layoutScale * 0.85f
						};
						base.AddChild(taskBorder);
						// The indicator sprite name is built by prefixing "indicator_" to the
						// target id.
						WindowObject targetIndicator = new WindowObject(this, base.Controller.CreateSprite("indicator_" + parent.Targets[i].First, base.AlignPosition(1100f * layoutScale, rowY)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							}
						};
						base.AddChild(targetIndicator);
						// The label reads "<index>.  <Third> x", with the target's image shown
						// just to its right.
						LabelObject targetLabel = new LabelObject(this, base.Controller, font, (i + 1).ToString() + ".  " + parent.Targets[i].Third + " x", LabelAlign.Start, LabelAlign.Middle)
						{
							Scale = 1f,
							Position = base.AlignPosition(960f * layoutScale, rowY + 5f * layoutScale),
							Color = textColor
						};
						base.AddChild(targetLabel);
						// The tutorial lists targets before play, so only result modes show a pass
						// or fail mark from parent.IsSuccess.
						if (type != PauseDialog.PauseType.Tutorial)
						{
							bool success = parent.IsSuccess(parent.Targets[i].First);
							WindowObject successIndicator = new WindowObject(this, base.Controller.CreateSprite(success ? "indicator_yes" : "indicator_no", base.AlignPosition(930f * layoutScale, rowY + 5f * layoutScale)))
							{
								Scale = layoutScale * 0.85f,
								Sprite = 
								{
									PivotShift = new Vector2(0.5f, 0.5f)
								}
							};
							base.AddChild(successIndicator);
						}
						rowY += (int)(115f * layoutScale);
					}
				}
				if (type == PauseDialog.PauseType.Completed)
				{
					// A lower SessionScore counts as better here. The "Highscore" suffix is
					// appended only when it beats prevScore, for example 80 against a previous 95.
					string timeText = parent.AppController.ResourceLoader.GetString("Time") + MathHelper.FormatShortTime(player.SessionScore);
					if (player.SessionScore < prevScore)
					{
						timeText += parent.AppController.ResourceLoader.GetString("Highscore");
					}
					LabelObject timeLabel = new LabelObject(this, base.Controller, font, timeText, LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(base.Sprite.Size.X / 2f, 240f * layoutScale),
						Color = textColor
					};
					base.AddChild(timeLabel);
					ButtonObject nextButton = new NativeButtonObject(this, controller, base.AlignPosition(800f * layoutScale, 1120f * layoutScale), new Vector2(220f, 220f), "next_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = layoutScale
					};
					nextButton.OnPress += new Action<ButtonObject>(this.HandleNextPress);
					nextButton.IsFocusable = true;
					base.AddChild(nextButton);
					LabelObject nextLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Next"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(800f * layoutScale, 1240f * layoutScale),
						Color = textColor
					};
					base.AddChild(nextLabel);
					string gemsSprite;
					// SessionResult values 0, 1 and 2 map to gems_0 through gems_2. Any other
					// value, including 3, negatives or larger numbers, shows gems_3.
					switch (player.SessionResult)
					{
					case 0:
					case 1:
					case 2:
						gemsSprite = "gems_" + player.SessionResult;
						break;
					default:
						gemsSprite = "gems_3";
						break;
					}
					WindowObject gems = new WindowObject(this, base.Controller.CreateSprite(gemsSprite, base.AlignPosition(250f * layoutScale, 250f * layoutScale)))
					{
						Scale = layoutScale * 0.85f
					};
					base.AddChild(gems);
					// At most one reward is counted. It is granted when this run reaches
					// ThreeStarsScore (score ≤ threshold) and the previous best was either absent
					// (0) or above the threshold. With a threshold of 60 and a session score of
					// 58, a previous best of 75 earns 1, but a previous best of 55 earns 0.
					int rewardCount = 0;
					if (prevScore == 0 || prevScore > parent.Game.Level.ThreeStarsScore)
					{
						if (player.SessionScore <= parent.Game.Level.ThreeStarsScore)
						{
							rewardCount++;
						}
					}
					// The reward border, label and crystal are added only when a reward was
					// earned, so a repeat three-star run shows none.
					if (rewardCount > 0)
					{
						WindowObject awardBorder = new WindowObject(this, base.Controller.CreateSprite("border_award", base.AlignPosition(1050f * layoutScale, 905f * layoutScale)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = layoutScale * 0.85f
						};
						base.AddChild(awardBorder);
						LabelObject rewardLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Reward") + ": " + rewardCount + " x", LabelAlign.Middle, LabelAlign.Middle)
						{
							Scale = 1f,
							Position = base.AlignPosition(1020f * layoutScale, 910f * layoutScale),
							Color = textColor
						};
						base.AddChild(rewardLabel);
						WindowObject crystal = new WindowObject(this, base.Controller.CreateSprite("crystal", base.AlignPosition(1230f * layoutScale, 895f * layoutScale)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = layoutScale * 0.85f
						};
						base.AddChild(crystal);
					}
				}
				else if (type == PauseDialog.PauseType.Tutorial)
				{
					// An empty tutorialId, or an id the content manager does not resolve, falls
					// back to the "default" tutorial.
					Fluids.Content.TutorialTemplate tutorialTemplate = string.IsNullOrEmpty(tutorialId) ? null : parent.AppController.ContentManager.GetTutorial(tutorialId);
					if (tutorialTemplate == null)
					{
						tutorialTemplate = parent.AppController.ContentManager.GetTutorial("default");
					}
					// Literal backslash-n sequences in the stored text are turned into real
					// newlines before splitting. Each resulting line becomes its own label, 60
					// units apart starting at y = 240.
					string[] lines = tutorialTemplate.Text.Replace("\\n", "\n").Split(new char[]
					{
						'\n'
					});
					int lineY = (int)(240f * layoutScale);
					for (int j = 0; j < lines.Length; j++)
					{
						LabelObject lineLabel = new LabelObject(this, base.Controller, font, lines[j], LabelAlign.Middle, LabelAlign.Start)
						{
							Scale = 1f,
							Position = base.AlignPosition(base.Sprite.Size.X / 2f, lineY),
							Color = textColor
						};
						base.AddChild(lineLabel);
						lineY += (int)(60f * layoutScale);
					}
					// The Play button reuses the resume sprite and HandleResumePress, so starting
					// after the tutorial behaves like resuming from pause.
					ButtonObject playButton = new NativeButtonObject(this, base.Controller, base.AlignPosition(780f * layoutScale, 1120f * layoutScale), new Vector2(220f, 220f), "resume_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = layoutScale
					};
					playButton.OnPress += new Action<ButtonObject>(this.HandleResumePress);
					playButton.IsFocusable = true;
					base.AddChild(playButton);
					LabelObject playLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Play"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(780f * layoutScale, 1240f * layoutScale),
						Color = textColor
					};
					base.AddChild(playLabel);
				}
				// Both result modes put Home on the left at x = 430 and Restart on the right at x
				// = 1170. Only Failed adds Skip in the middle, near where Completed places Next.
				if (type == PauseDialog.PauseType.Completed || type == PauseDialog.PauseType.Failed)
				{
					ButtonObject restartButton = new NativeButtonObject(this, base.Controller, base.AlignPosition(1170f * layoutScale, 1080f * layoutScale), new Vector2(220f, 220f), "restart_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = layoutScale
					};
					restartButton.OnPress += new Action<ButtonObject>(this.HandleRestartPress);
					restartButton.IsFocusable = true;
					base.AddChild(restartButton);
					LabelObject restartLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Restart"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(1170f * layoutScale, 1200f * layoutScale),
						Color = textColor
					};
					base.AddChild(restartLabel);
					if (type == PauseDialog.PauseType.Failed)
					{
						ButtonObject skipButton = new NativeButtonObject(this, controller, base.AlignPosition(800f * layoutScale, 1140f * layoutScale), new Vector2(400f, 220f), "skip_level_button")
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = layoutScale
						};
						skipButton.OnPress += new Action<ButtonObject>(this.HandleSkipPress);
						skipButton.IsFocusable = true;
						base.AddChild(skipButton);
						LabelObject skipLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Skip"), LabelAlign.Middle, LabelAlign.Start)
						{
							Scale = 1f,
							Position = base.AlignPosition(800f * layoutScale, 1240f * layoutScale),
							Color = textColor
						};
						base.AddChild(skipLabel);
					}
					ButtonObject homeButton = new NativeButtonObject(this, base.Controller, base.AlignPosition(430f * layoutScale, 1080f * layoutScale), new Vector2(220f, 220f), "home_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = layoutScale
					};
					homeButton.OnPress += new Action<ButtonObject>(this.HandleHomePress);
					homeButton.IsFocusable = true;
					base.AddChild(homeButton);
					LabelObject homeLabel = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Home"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(430f * layoutScale, 1200f * layoutScale),
						Color = textColor
					};
					base.AddChild(homeLabel);
				}
			}
			// Focus is set up only after every child is added, so FocusNext works over the full
			// set of focusable buttons.
			base.IsFocusable = true;
			base.FocusNext(true);
		}

		/// <summary>
		/// In Pause and Tutorial the close button resumes the level. In Completed and Failed it
		/// acts like Home and calls OnBack.
		/// </summary>
		private void HandleBackPress(ButtonObject sender)
		{
			if (this.m_type == PauseDialog.PauseType.Pause || this.m_type == PauseDialog.PauseType.Tutorial)
			{
				this.m_gameScreen.OnResume();
			}
			else
			{
				this.m_gameScreen.OnBack();
			}
		}

		/// <summary>
		/// Music always follows the sound flag, so one button toggles both. The new flags go into
		/// player data under the same keys the constructor reads.
		/// </summary>
		private void HandleSoundPress(ButtonObject sender)
		{
			GameSound.SoundEnabled = !GameSound.SoundEnabled;
			GameSound.MusicEnabled = GameSound.SoundEnabled;
			this.m_soundEnabledButton.Visible = GameSound.SoundEnabled;
			this.m_soundDisabledButton.Visible = !GameSound.SoundEnabled;
			// Turning sound off passes null to PlayMusic. Turning it on starts the "music" track
			// with NextMusic as the callback that continues the loop.
			if (!GameSound.MusicEnabled)
			{
				GameSound.PlayMusic(null, null);
			}
			else
			{
				GameSound.PlayMusic("music", new Action<string>(this.NextMusic));
			}
			this.m_player.Data["volatile_sound"] = GameSound.SoundEnabled;
			this.m_player.Data["volatile_music"] = GameSound.MusicEnabled;
		}

		/// <summary>
		/// This continues the alternation: after a track named "music" it plays "music_1", and
		/// after any other name it plays "music". Each call re-registers itself, so the cycle runs
		/// until PlayMusic is given another callback.
		/// </summary>
		private void NextMusic(string music)
		{
			GameSound.PlayMusic((music == "music") ? "music_1" : "music", new Action<string>(this.NextMusic));
		}

		private void HandleRestartPress(ButtonObject sender)
		{
			this.m_gameScreen.OnRestart();
		}

		private void HandleSkipPress(ButtonObject sender)
		{
			this.m_gameScreen.OnSkip();
		}

		private void HandleNextPress(ButtonObject sender)
		{
			this.m_gameScreen.OnNext();
		}

		private void HandleResumePress(ButtonObject sender)
		{
			this.m_gameScreen.OnResume();
		}

		private void HandleHomePress(ButtonObject sender)
		{
			this.m_gameScreen.OnBack();
		}

		/// <summary>
		/// On removal the window slides right to the screen's width at its current height. OnResume
		/// is called in every mode, including Completed and Failed.
		/// </summary>
		protected override void OnRemove()
		{
			base.Move(new Vector2(base.Controller.ScreenWidth, base.Position.Y), base.AppearDuration, null);
			this.m_gameScreen.OnResume();
		}

		/// <summary>
		/// The base handler always runs so buttons get the touch. Completed and Failed then report
		/// every touch as handled, while Pause and Tutorial pass on the base result.
		/// </summary>
		public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
		{
			bool handled = base.Touch(x, y, press, unpress, pointer);
			return (this.m_type != PauseDialog.PauseType.Pause && this.m_type != PauseDialog.PauseType.Tutorial) || handled;
		}
	}
}
