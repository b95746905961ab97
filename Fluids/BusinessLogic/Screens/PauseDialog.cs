using ElmeTro.UI;
using ElmeTro.UI.DummyObject;
using ElmeTro.Utility;
using System;

namespace Fluids.BusinessLogic.Screens
{
	public class PauseDialog : BlackoutWindow
	{
		public enum PauseType
		{
			Pause,
			Completed,
			Failed,
			Tutorial
		}

		private readonly GameScreen m_gameScreen;

		private ButtonObject m_soundEnabledButton;

		private ButtonObject m_soundDisabledButton;

		private readonly PlayerBase m_player;

		private readonly PauseDialog.PauseType m_type;

		/// <summary>
		/// Tutorial dialogs pass 1 instead of 150 to the base window, while every other type passes
		/// 150.
		/// </summary>
		public PauseDialog(GameController controller, PlayerBase player, PauseDialog.PauseType type, int prevScore, string turorialId, GameScreen parent) : base(controller, new DummySprite(new Vector2(0f, 0f), new Vector2(1627f, 1344f)), WindowFlags.NoTouch, 0.75f, (type != PauseDialog.PauseType.Tutorial) ? 150 : 1)
		{
			this.m_gameScreen = parent;
			this.m_player = player;
			this.m_type = type;
			base.Scale = controller.ButtonScale * 0.95f;
			// The scale is capped so an 800-unit-tall layout still fits the screen height.
			// Example: a screen height of 600 gives a scale of at most 0.75.
			if (800f * base.Scale > base.Controller.ScreenHeight)
			{
				base.Scale = base.Controller.ScreenHeight / 800f;
			}
			// The target position centres the window horizontally. Vertically it centres within
			// the screen height minus the top and bottom padding.
			Vector2 a = new Vector2((base.Controller.ScreenWidth - base.Sprite.Size.X * base.Scale) / 2f, base.Controller.TopPadding + (base.Controller.ScreenHeight - base.Controller.BottomPadding - base.Controller.TopPadding - base.Sprite.Size.Y * base.Scale) / 2f);
			// The window starts above the top edge and slides down to the target position.
			base.Position = new Vector2(a.X, -base.Sprite.Size.Y * base.Scale);
			base.Move(a, base.AppearDuration, null);
			string text = null;
			string text2 = null;
			int color = 3941399;
			switch (type)
			{
			case PauseDialog.PauseType.Tutorial:
				text = "window_top_green";
				text2 = "title_ready";
				break;
			case PauseDialog.PauseType.Pause:
				text = "window_top_cyan";
				text2 = "title_pause";
				break;
			case PauseDialog.PauseType.Completed:
				text = "window_top_red";
				text2 = "title_victory";
				break;
			case PauseDialog.PauseType.Failed:
				text = "window_top_black";
				text2 = "title_failed";
				break;
			// An unknown type only logs a message. No header or title sprite is added, because
			// both stay null and the checks below skip them.
			default:
				Console.WriteLine("Unknown pause dialog type: " + type);
				break;
			}
			WindowObject child = new WindowObject(this, controller.CreateSprite("window_back", new Vector2(0f, 0f)))
			{
				Scale = 1.5f
			};
			base.AddChild(child);
			WindowObject child2 = new WindowObject(this, controller.CreateSprite("window_top_separate", new Vector2(0f, 0f)));
			base.AddChild(child2);
			// num is a layout multiplier fixed at 1. Every hard-coded offset is multiplied by it,
			// so changing it rescales the layout.
			float num = 1f;
			if (text != null)
			{
				WindowObject windowObject = new WindowObject(this, controller.CreateSprite(text, new Vector2(base.Sprite.Size.X / 2f, 23f * num)));
				windowObject.Sprite.PivotShift = new Vector2(0.5f, 0.0f);
				base.AddChild(windowObject);
			}
			if (text2 != null)
			{
				WindowObject windowObject2 = new WindowObject(this, controller.CreateSprite(text2, new Vector2(base.Sprite.Size.X / 2f, 90f * num)));
				windowObject2.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
				base.AddChild(windowObject2);
			}
			ButtonObject buttonObject = new ButtonObject(this, controller.CreateSprite("window_close", base.AlignPosition(base.Sprite.Size.X - 75f * num, 115f * num)))
			{
				Sprite = 
				{
					PivotShift = new Vector2(0.5f, 0.5f)
				},
				Scale = num
			};
			buttonObject.OnPress += new Action<ButtonObject>(this.HandleBackPress);
			base.AddChild(buttonObject);
			Font font = ((IGameUI)base.Controller).GetFont("main_light");
			if (type == PauseDialog.PauseType.Pause)
			{
				ButtonObject buttonObject2 = new NativeButtonObject(this, base.Controller, base.AlignPosition(560f * num, 370f * num), new Vector2(220f, 220f), "home_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = num
				};
				buttonObject2.OnPress += new Action<ButtonObject>(this.HandleHomePress);
				buttonObject2.IsFocusable = true;
				base.AddChild(buttonObject2);
				LabelObject label = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Home"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(560f * num, 490f * num),
					Color = color
				};
				base.AddChild(label);
				ButtonObject buttonObject3 = new NativeButtonObject(this, base.Controller, base.AlignPosition(1050f * num, 370f * num), new Vector2(220f, 220f), "restart_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = num
				};
				buttonObject3.OnPress += new Action<ButtonObject>(this.HandleRestartPress);
				buttonObject3.IsFocusable = true;
				base.AddChild(buttonObject3);
				LabelObject label2 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Restart"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(1050f * num, 490f * num),
					Color = color
				};
				base.AddChild(label2);
				WindowObject child3 = new WindowObject(this, controller.CreateSprite("border", base.AlignPosition(base.Sprite.Size.X / 2f, 600f * num)))
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					}
				};
				base.AddChild(child3);
				this.m_soundEnabledButton = new ButtonObject(this, controller.CreateSprite("music_button", base.AlignPosition(560f * num, 760f * num)))
				{
					// The sound button state comes from the player's "volatile_sound" entry and
					// defaults to on when the key is absent. The stored value must be a bool, or
					// the cast throws.
					Visible = (!this.m_player.Data.ContainsKey("volatile_sound") || (bool)this.m_player.Data["volatile_sound"]),
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = num
				};
				this.m_soundEnabledButton.OnPress += new Action<ButtonObject>(this.HandleSoundPress);
				this.m_soundEnabledButton.IsFocusable = true;
				base.AddChild(this.m_soundEnabledButton);
				this.m_soundDisabledButton = new ButtonObject(this, controller.CreateSprite("music_button_disabled", base.AlignPosition(560f * num, 760f * num)))
				{
					// Only one of the two sound buttons is visible at a time. HandleSoundPress
					// keeps that pairing.
					Visible = !this.m_soundEnabledButton.Visible,
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = num
				};
				this.m_soundDisabledButton.OnPress += new Action<ButtonObject>(this.HandleSoundPress);
				this.m_soundDisabledButton.IsFocusable = true;
				base.AddChild(this.m_soundDisabledButton);
				LabelObject label3 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Sound"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(560f * num, 880f * num),
					Color = color
				};
				base.AddChild(label3);
				ButtonObject buttonObject4 = new NativeButtonObject(this, controller, base.AlignPosition(1050f * num, 760f * num), new Vector2(220f, 220f), "resume_button")
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					},
					Scale = num
				};
				buttonObject4.OnPress += new Action<ButtonObject>(this.HandleResumePress);
				buttonObject4.IsFocusable = true;
				base.AddChild(buttonObject4);
				LabelObject label4 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Resume"), LabelAlign.Middle, LabelAlign.Start)
				{
					Scale = 1f,
					Position = base.AlignPosition(1050f * num, 880f * num),
					Color = color
				};
				base.AddChild(label4);
				WindowObject child4 = new WindowObject(this, controller.CreateSprite("border", base.AlignPosition(base.Sprite.Size.X / 2f, 990f * num)))
				{
					Sprite = 
					{
						PivotShift = new Vector2(0.5f, 0.5f)
					}
				};
				base.AddChild(child4);
				// Skip is offered while paused only when the player has no history for this level.
				LevelHistory levelHistory = this.m_player.GetLevelHistory(this.m_gameScreen.Game.StageId, this.m_gameScreen.Game.LevelId);
				if (levelHistory == null)
				{
					ButtonObject buttonObject5 = new NativeButtonObject(this, controller, base.AlignPosition(800f * num, 1140f * num), new Vector2(400f, 220f), "skip_level_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = num
					};
					buttonObject5.IsFocusable = true;
					buttonObject5.OnPress += new Action<ButtonObject>(this.HandleSkipPress);
					base.AddChild(buttonObject5);
					LabelObject label5 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Skip"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(800f * num, 1240f * num),
						Color = color
					};
					base.AddChild(label5);
				}
			}
			if (type == PauseDialog.PauseType.Completed || type == PauseDialog.PauseType.Failed || type == PauseDialog.PauseType.Tutorial)
			{
				// The tutorial places its picture 100 units lower than the result screens, which
				// leaves room for the hint lines starting at 240.
				WindowObject windowObject3 = new WindowObject(this, controller.CreateSprite("back_drawing", base.AlignPosition(250f * num, (float)((type == PauseDialog.PauseType.Tutorial) ? 350 : 250) * num)))
				{
					Scale = num * 0.85f
				};
				base.AddChild(windowObject3);
				int num2 = (int)(480f * num);
				for (int i = 0; i < parent.Targets.Count; i++)
				{
					// Targets with an empty key are skipped and take up no row. The shown number
					// still comes from the list index, so numbering can have gaps.
					if (!string.IsNullOrEmpty(parent.Targets[i].First))
					{
						WindowObject windowObject4 = new WindowObject(this, controller.CreateSprite("border_task", base.AlignPosition(1050f * num, (float)num2)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = num * 0.85f
						};
						base.AddChild(windowObject4);
						WindowObject windowObject5 = new WindowObject(this, ((IGameUI)base.Controller).CreateSprite("indicator_" + parent.Targets[i].First, base.AlignPosition(1100f * num, (float)num2)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							}
						};
						base.AddChild(windowObject5);
						LabelObject label6 = new LabelObject(this, base.Controller, font, (i + 1).ToString() + ".  " + parent.Targets[i].Third + " x", LabelAlign.Start, LabelAlign.Middle)
						{
							Scale = 1f,
							Position = base.AlignPosition(960f * num, (float)num2 + 5f * num),
							Color = color
						};
						base.AddChild(label6);
						// Tutorial dialogs appear before play, so no met or missed marks are
						// shown.
						if (type != PauseDialog.PauseType.Tutorial)
						{
							bool flag = parent.IsSuccess(parent.Targets[i].First);
							WindowObject windowObject6 = new WindowObject(this, ((IGameUI)base.Controller).CreateSprite(flag ? "indicator_yes" : "indicator_no", base.AlignPosition(930f * num, (float)num2 + 5f * num)))
							{
								Scale = num * 0.85f,
								Sprite = 
								{
									PivotShift = new Vector2(0.5f, 0.5f)
								}
							};
							base.AddChild(windowObject6);
						}
						// The row step is truncated to int, so with a scale of 1 the rows sit at
						// 480, 595, 710 and so on.
						num2 += (int)(115f * num);
					}
				}
				if (type == PauseDialog.PauseType.Completed)
				{
					string text4 = parent.AppController.ResourceLoader.GetString("Time") + MathHelper.FormatShortTime(player.SessionScore);
					// A lower score counts as better because the score is a finishing time. A
					// prevScore of 0 never passes this test, so a first completion is not marked
					// as a best time.
					if (player.SessionScore < prevScore)
					{
						text4 += parent.AppController.ResourceLoader.GetString("Highscore");
					}
					LabelObject label7 = new LabelObject(this, base.Controller, font, text4, LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(base.Sprite.Size.X / 2f, 240f * num),
						Color = color
					};
					base.AddChild(label7);
					ButtonObject buttonObject6 = new NativeButtonObject(this, controller, base.AlignPosition(800f * num, 1120f * num), new Vector2(220f, 220f), "next_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = num
					};
					buttonObject6.OnPress += new Action<ButtonObject>(this.HandleNextPress);
					buttonObject6.IsFocusable = true;
					base.AddChild(buttonObject6);
					LabelObject label8 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Next"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(800f * num, 1240f * num),
						Color = color
					};
					base.AddChild(label8);
					string text5;
					// Results 0 to 2 map to their own sprite. Any other value, including a
					// negative one, falls back to "gems_3".
					switch (player.SessionResult)
					{
					case 0:
					case 1:
					case 2:
						text5 = "gems_" + player.SessionResult;
						break;
					default:
						text5 = "gems_3";
						break;
					}
					WindowObject child5 = new WindowObject(this, ((IGameUI)base.Controller).CreateSprite(text5, base.AlignPosition(250f * num, 250f * num)))
					{
						Scale = num * 0.85f
					};
					base.AddChild(child5);
					int num3 = 0;
					// One gem is granted only when the three-star time is reached for the first
					// time. Either there was no earlier score, with 0 read as "no previous time",
					// or the earlier best was slower than the threshold. Example: with a threshold
					// of 30, a prevScore of 35 and a session score of 28, one gem is shown; a
					// prevScore of 25 shows none.
					if (prevScore == 0 || prevScore > parent.Game.Level.ThreeStarsScore)
					{
						if (player.SessionScore <= parent.Game.Level.ThreeStarsScore)
						{
							num3++;
						}
					}
					if (num3 > 0)
					{
						WindowObject windowObject7 = new WindowObject(this, ((IGameUI)base.Controller).CreateSprite("border_award", base.AlignPosition(1050f * num, 905f * num)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = num * 0.85f
						};
						base.AddChild(windowObject7);
						LabelObject label9 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Reward") + ": " + num3 + " x", LabelAlign.Middle, LabelAlign.Middle)
						{
							Scale = 1f,
							Position = base.AlignPosition(1020f * num, 910f * num),
							Color = color
						};
						base.AddChild(label9);
						WindowObject child6 = new WindowObject(this, ((IGameUI)base.Controller).CreateSprite("crystal", base.AlignPosition(1230f * num, 895f * num)))
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = num * 0.85f
						};
						base.AddChild(child6);
					}
				}
				else if (type == PauseDialog.PauseType.Tutorial)
				{
					// An empty or unknown tutorial id falls back to the "default" tutorial. That
					// template must exist, or Text is read from null.
					Fluids.Content.TutorialTemplate tutorialTemplate = string.IsNullOrEmpty(turorialId) ? null : parent.AppController.ContentManager.GetTutorial(turorialId);
					if (tutorialTemplate == null)
					{
						tutorialTemplate = parent.AppController.ContentManager.GetTutorial("default");
					}
					// Tutorial text may hold the two-character sequence backslash-n instead of a
					// real line break. Both forms are turned into separate labels, each placed 60
					// units lower than the one before.
					string[] array = tutorialTemplate.Text.Replace("\\n", "\n").Split(new char[]
					{
						'\n'
					});
					int num4 = (int)(240f * num);
					for (int j = 0; j < array.Length; j++)
					{
						LabelObject label10 = new LabelObject(this, base.Controller, font, array[j], LabelAlign.Middle, LabelAlign.Start)
						{
							Scale = 1f,
							Position = base.AlignPosition(base.Sprite.Size.X / 2f, (float)num4),
							Color = color
						};
						base.AddChild(label10);
						num4 += (int)(60f * num);
					}
					ButtonObject buttonObject7 = new NativeButtonObject(this, base.Controller, base.AlignPosition(780f * num, 1120f * num), new Vector2(220f, 220f), "resume_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = num
					};
					buttonObject7.OnPress += new Action<ButtonObject>(this.HandleResumePress);
					buttonObject7.IsFocusable = true;
					base.AddChild(buttonObject7);
					LabelObject label11 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Play"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(780f * num, 1240f * num),
						Color = color
					};
					base.AddChild(label11);
				}
				if (type == PauseDialog.PauseType.Completed || type == PauseDialog.PauseType.Failed)
				{
					ButtonObject buttonObject8 = new NativeButtonObject(this, base.Controller, base.AlignPosition(1170f * num, 1080f * num), new Vector2(220f, 220f), "restart_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = num
					};
					buttonObject8.OnPress += new Action<ButtonObject>(this.HandleRestartPress);
					buttonObject8.IsFocusable = true;
					base.AddChild(buttonObject8);
					LabelObject label12 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Restart"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(1170f * num, 1200f * num),
						Color = color
					};
					base.AddChild(label12);
					if (type == PauseDialog.PauseType.Failed)
					{
						ButtonObject buttonObject9 = new NativeButtonObject(this, controller, base.AlignPosition(800f * num, 1140f * num), new Vector2(400f, 220f), "skip_level_button")
						{
							Sprite = 
							{
								PivotShift = new Vector2(0.5f, 0.5f)
							},
							Scale = num
						};
						buttonObject9.OnPress += new Action<ButtonObject>(this.HandleSkipPress);
						buttonObject9.IsFocusable = true;
						base.AddChild(buttonObject9);
						LabelObject label13 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Skip"), LabelAlign.Middle, LabelAlign.Start)
						{
							Scale = 1f,
							Position = base.AlignPosition(800f * num, 1240f * num),
							Color = color
						};
						base.AddChild(label13);
					}
					ButtonObject buttonObject10 = new NativeButtonObject(this, base.Controller, base.AlignPosition(430f * num, 1080f * num), new Vector2(220f, 220f), "home_button")
					{
						Sprite = 
						{
							PivotShift = new Vector2(0.5f, 0.5f)
						},
						Scale = num
					};
					buttonObject10.OnPress += new Action<ButtonObject>(this.HandleHomePress);
					buttonObject10.IsFocusable = true;
					base.AddChild(buttonObject10);
					LabelObject label14 = new LabelObject(this, base.Controller, font, parent.AppController.ResourceLoader.GetString("Home"), LabelAlign.Middle, LabelAlign.Start)
					{
						Scale = 1f,
						Position = base.AlignPosition(430f * num, 1200f * num),
						Color = color
					};
					base.AddChild(label14);
				}
			}
			// Focus moves to the first focusable child, so keyboard or gamepad input starts on a
			// button.
			base.IsFocusable = true;
			base.FocusNext(true);
		}

		private void HandleBackPress(ButtonObject t)
		{
			// Closing a Pause or Tutorial dialog returns to play. Closing a Completed or Failed
			// dialog leaves the level, because there is no play left to resume.
			if (this.m_type == PauseDialog.PauseType.Pause || this.m_type == PauseDialog.PauseType.Tutorial)
			{
				this.m_gameScreen.OnResume();
			}
			else
			{
				this.m_gameScreen.OnBack();
			}
		}

		private void HandleSoundPress(ButtonObject t)
		{
			GameSound.SoundEnabled = !GameSound.SoundEnabled;
			GameSound.MusicEnabled = GameSound.SoundEnabled;
			this.m_soundEnabledButton.Visible = GameSound.SoundEnabled;
			this.m_soundDisabledButton.Visible = !GameSound.SoundEnabled;
			// Turning sound off stops music by passing null. Turning it on restarts the "music"
			// track, with NextMusic chained to alternate tracks.
			if (!GameSound.MusicEnabled)
			{
				GameSound.PlayMusic(null, null);
			}
			else
			{
				GameSound.PlayMusic("music", new Action<string>(this.NextMusic));
			}
			// Both entries are written back so the next dialog can restore the toggle. Music
			// always follows the sound setting.
			this.m_player.Data["volatile_sound"] = GameSound.SoundEnabled;
			this.m_player.Data["volatile_music"] = GameSound.MusicEnabled;
		}

		private void NextMusic(string music)
		{
			// Each finished track queues the other, so "music" and "music_1" alternate for as long
			// as music plays.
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

		protected override void OnRemove()
		{
			base.Move(new Vector2((float)base.Controller.ScreenWidth, base.Position.Y), base.AppearDuration, null);
			this.m_gameScreen.OnResume();
		}

		public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
		{
			bool result = base.Touch(x, y, press, unpress, pointer);
			// Completed and Failed dialogs always report the touch as handled, so taps never reach
			// the level underneath even when they miss every button. Pause and Tutorial report
			// only what the base window handled.
			return (this.m_type != PauseDialog.PauseType.Pause && this.m_type != PauseDialog.PauseType.Tutorial) || result;
		}
	}
}
