/*
 * Builds a screen as a window over a virtual canvas scaled to the display, with optional counters
 * for energy, amulets and a level timer. Appear adds the window to the controller and brings it in
 * by slide or fade, and Remove takes it out the same ways. Input stays off until each animation
 * ends. Subclasses call InitUI once to build the counters, then call UpdateUI from their update
 * loop so labels change only when their values do. InitTime, StopTimer and ResumeTimer drive the
 * timer through a shared start time and elapsed value.
 */
using Fluids.Content;
using ElmeTro.UI;
using ElmeTro.UI.DummyObject;
using ElmeTro.Utility;
using System;

namespace Fluids.BusinessLogic.Screens
{
	public abstract class BaseScreen : Window, IAppScreen
	{
		/// <summary>
		/// Shared length of every slide, fade and delayed action here, in the same units that Move,
		/// FadeIn and SimpleAction take.
		/// </summary>
		public const int AppearDuration = 300;

		protected readonly IAppController m_parent;
		protected readonly PlayerBase m_player;

		private ButtonObject m_amuletIcon;
		private LabelObject m_amuletLabel;
		/// <summary>
		/// Values last written to the labels, so UpdateUI only rewrites text when something
		/// changes.
		/// </summary>
		private int m_lastAmulets;
		private LabelObject m_heartLabel;
		private LabelObject m_heartTimeLabel;
		private ButtonObject m_heartIcon;
		private int m_lastEnergyLeft;
		private int m_lastEnergy;

		private LabelObject m_timeLabel;
		private LabelObject m_bestTimeLabel;
		private WindowObject m_timeIcon;
		private WindowObject m_bestTimeIcon;

		/// <summary>
		/// Last value of GameTime.Now / 1000, so the timer label is refreshed once per step of that
		/// value.
		/// </summary>
		private long m_lastTime;
		private long m_timeStart;
		private bool m_timerActive;
		private int m_timeValue;

		/// <summary>
		/// Visible span and bottom edge in canvas units, set by InitUI and used to place elements
		/// against the screen edges.
		/// </summary>
		private float m_screenStart;
		private float m_screenEnd;
		private float m_screenBottom;

		private float m_uiScale;

		#region Interface
		[Flags]
		protected enum UIElements
		{
			None = 0,
			Energy = 1,
			Amulets = 2,
			Timer = 4
		}

		/// <summary>
		/// Unless noscale is set, the canvas is 2048 units wide and as tall as the screen's aspect
		/// gives, and Scale fits its height to the screen: on 1920x1080 the canvas is 2048x1152 and
		/// Scale is 1080/1152 = 0.9375.
		/// </summary>
		public BaseScreen(GameController controller, PlayerBase player, bool noscale = false)
			: base(controller, new DummySprite(new Vector2(0, 0), noscale ? new Vector2(controller.ScreenWidth, controller.ScreenHeight) : new Vector2(2048, 2048 * controller.ScreenHeight / controller.ScreenWidth)), WindowFlags.NotClickable)
		{
			Scale = base.Controller.ScreenHeight / base.Sprite.Size.Y;
			m_player = player;
			m_parent = controller;
		}

		protected float ScreenStart
		{
			get { return m_screenStart; }
		}

		protected float ScreenEnd
		{
			get { return m_screenEnd; }
		}

		protected float ScreenBottom
		{
			get { return m_screenBottom; }
		}

		public float UIScale
		{
			get { return m_uiScale; }
		}

		public IAppController AppController
		{
			get { return m_parent; }
		}

		public int TimeValue
		{
			get { return m_timeValue; }
		}

		/// <summary>
		/// operations to perform when the window is about to appear
		/// </summary>
		public virtual void Appear(ScreenAnimation animation)
		{
			// disable controls
			Controlling = false;

			// add to the root
			Controller.Windows.Add(this);
			// Reset runs after the window is re-added, so a removal still pending from an earlier
			// fade-out is cancelled; FadeIn(1) then restores full visibility at once before any
			// animation starts.
			Reset();

			Sprite.FadeIn(1);
			foreach (var child in Children)
			{
				child.Sprite.FadeIn(1);
			}

			// Each slide starts one full screen off in its direction and moves to the origin, and
			// controls return in the move's completion callback.
			switch (animation)
			{
				case ScreenAnimation.Left:
					// move window to show
					Position = new Vector2(-Controller.ScreenWidth, 0);
					Move(Vector2.Zero, AppearDuration, () => { Controlling = true; });
					break;
				case ScreenAnimation.Right:
					// move window to show
					Position = new Vector2(Controller.ScreenWidth, 0);
					Move(Vector2.Zero, AppearDuration, () => { Controlling = true; });
					break;
				case ScreenAnimation.Top:
					// move window to show
					Position = new Vector2(0, -Controller.ScreenHeight);
					Move(Vector2.Zero, AppearDuration, () => { Controlling = true; });
					break;
				case ScreenAnimation.Bottom:
					// move window to show
					Position = new Vector2(0, Controller.ScreenHeight);
					Move(Vector2.Zero, AppearDuration, () => { Controlling = true; });
					break;
				case ScreenAnimation.Fade:
					// move window to show
					Position = new Vector2(0, 0);
					Sprite.FadeIn(AppearDuration);

					foreach (var child in Children)
					{
						child.Sprite.FadeIn(AppearDuration);
					}

					// A fade has no move to finish, so a timed action re-enables controls once the
					// fade has run.
					Controller.AddAction(new SimpleAction(() => { Controlling = true; }, AppearDuration));
					break;
				default:
					Controlling = true;
					break;
			}
		}

		/// <summary>
		/// The mirror of Appear: slides out the way given, or fades, and then leaves the windows.
		/// None leaves at once.
		/// </summary>
		public virtual void Remove(ScreenAnimation animation)
		{
			// Input is off for the whole exit so a leaving screen takes no presses.
			Controlling = false;
			switch (animation)
			{
				case ScreenAnimation.Left:
					Move(new Vector2(-Controller.ScreenWidth, 0), AppearDuration, base.Remove);
					break;
				case ScreenAnimation.Right:
					Move(new Vector2(Controller.ScreenWidth, 0), AppearDuration, base.Remove);
					break;
				case ScreenAnimation.Top:
					Move(new Vector2(0, -Controller.ScreenHeight), AppearDuration, base.Remove);
					break;
				case ScreenAnimation.Bottom:
					Move(new Vector2(0, Controller.ScreenHeight), AppearDuration, base.Remove);
					break;
				case ScreenAnimation.Fade:
					Sprite.Fade(AppearDuration);
					foreach (var child in Children)
					{
						child.Sprite.Fade(AppearDuration);
					}
					// Standing still for the fade's duration, so that a new Appear (its Reset) cancels
					// the removal.
					Move(Position, AppearDuration, base.Remove);
					break;
				default:
					base.Remove();
					break;
			}
		}

		/// <summary>
		/// The label check stands for its whole group, because InitUI creates each group's icon and
		/// labels together or not at all.
		/// </summary>
		private void ShowUI(int time)
		{
			if (m_amuletLabel != null)
			{
				m_amuletIcon.Sprite.FadeIn(time);
				m_amuletLabel.Sprite.FadeIn(time);
			}

			if (m_heartLabel != null)
			{
				m_heartIcon.Sprite.FadeIn(time);
				m_heartLabel.Sprite.FadeIn(time);
				m_heartTimeLabel.Sprite.FadeIn(time);
			}

			if (m_timeLabel != null)
			{
				m_timeIcon.Sprite.FadeIn(time);
				m_bestTimeIcon.Sprite.FadeIn(time);
				m_timeLabel.Sprite.FadeIn(time);
				m_bestTimeLabel.Sprite.FadeIn(time);
			}
		}

		private void HideUI(int time)
		{
			if (m_amuletLabel != null)
			{
				m_amuletIcon.Sprite.Fade(time);
				m_amuletLabel.Sprite.Fade(time);
			}

			if (m_heartLabel != null)
			{
				m_heartIcon.Sprite.Fade(time);
				m_heartLabel.Sprite.Fade(time);
				m_heartTimeLabel.Sprite.Fade(time);
			}

			if (m_timeLabel != null)
			{
				m_timeIcon.Sprite.Fade(time);
				m_bestTimeIcon.Sprite.Fade(time);
				m_timeLabel.Sprite.Fade(time);
				m_bestTimeLabel.Sprite.Fade(time);
			}
		}

		/// <summary>
		/// Adds the HUD objects built by InitUI back as children, skipping groups that were never
		/// created.
		/// </summary>
		protected void RestoreUI()
		{
			if (m_amuletLabel != null)
			{
				AddChild(m_amuletIcon);
				AddChild(m_amuletLabel);
			}

			if (m_heartLabel != null)
			{
				AddChild(m_heartIcon);
				AddChild(m_heartTimeLabel);
				AddChild(m_heartLabel);
			}

			if (m_timeLabel != null)
			{
				AddChild(m_timeIcon);
				AddChild(m_timeLabel);
				AddChild(m_bestTimeIcon);
				AddChild(m_bestTimeLabel);
			}
		}
		#endregion Interface

		#region Implementation
		public override bool Draw(object canvas)
		{
			// The clip rectangle is the window's on-screen area with Y measured from the bottom,
			// hence screen height minus top minus height.
			Controller.SetClipRect((int)ActualPosition.X, Controller.ScreenHeight - (int)ActualPosition.Y - (int)Sprite.ActualSize.Y, (int)Sprite.ActualSize.X, (int)Sprite.ActualSize.Y);
			bool result = base.Draw(canvas);
			// Clipping goes back to the full screen so later drawing is not cut to this window.
			Controller.SetClipRect(0, 0, Controller.ScreenWidth, Controller.ScreenHeight);

			return result;
		}

		protected void InitUI(UIElements elements)
		{
			// Screen width in canvas units; the visible span is centred on the canvas middle, e.g.
			// 1920 / 0.9375 = 2048 gives ScreenStart 0 and ScreenEnd 2048.
			float screenWidth = base.Controller.ScreenWidth / Scale;
			m_screenStart = base.Sprite.Size.X / 2 - screenWidth / 2;
			m_screenEnd = base.Sprite.Size.X / 2 + screenWidth / 2;
			m_screenBottom = base.Sprite.Size.Y;

			// Dividing by Scale gives HUD items the same on-screen size the controller uses for
			// buttons, whatever the canvas scale.
			m_uiScale = base.Controller.ButtonScale / Scale;

			// The energy counter exists only when the player data flag "system_purchases" is
			// present and true.
			if (!m_player.Data.ContainsKey("system_purchases") || !(bool)m_player.Data["system_purchases"])
			{
				elements &= ~UIElements.Energy;
			}

			// Small screens put the counters right at the edge; others inset them by 30 UI units.
			float margin = (base.Controller.IsSmallScreen ? 0 : 30) * UIScale;

			// The timer group sits on the left edge: icon at 170, elapsed time at 130 and best
			// time over a star icon at 260 units down.
			if ((elements & UIElements.Timer) != 0)
			{
				m_timeIcon = new WindowObject(this, base.Controller.CreateSprite("counter_time", AlignPosition(ScreenStart + 240 * UIScale + margin, 170 * UIScale + margin)));
				m_timeIcon.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                m_timeIcon.Scale = UIScale;
				AddChild(m_timeIcon);

				m_timeLabel = new LabelObject(this, base.Controller, base.Controller.GetFont("main"), "10", LabelAlign.Left, LabelAlign.Center);
				m_timeLabel.Position = AlignPosition(ScreenStart + 230 * UIScale + margin, 130 * UIScale + margin);
                m_timeLabel.Scale = UIScale * 1.25f;
				AddChild(m_timeLabel);

				m_bestTimeIcon = new WindowObject(this, base.Controller.CreateSprite("stars", AlignPosition(ScreenStart + 240 * UIScale + margin, 260 * UIScale + margin)));
				m_bestTimeIcon.Sprite.PivotShift = new Vector2(0.5f, 0.78f);
				m_bestTimeIcon.Scale = UIScale * 0.85f;
				m_bestTimeIcon.Sprite.ColorTint(0xB0B0B0);
				AddChild(m_bestTimeIcon);

				m_bestTimeLabel = new LabelObject(this, base.Controller, base.Controller.GetFont("main"), string.Empty, LabelAlign.Center, LabelAlign.Center);
				m_bestTimeLabel.Position = AlignPosition(ScreenStart + 240 * UIScale + margin, 260 * UIScale + margin);
				m_bestTimeLabel.Scale = UIScale;
				AddChild(m_bestTimeLabel);
			}

			if ((elements & UIElements.Energy) != 0)
			{
				m_heartIcon = new ButtonObject(this, base.Controller.CreateSprite("counter_life", AlignPosition(ScreenStart + 240 * UIScale + margin, 170 * UIScale + margin)));
				m_heartIcon.OnPress += HandleHeartPress;
				m_heartIcon.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                m_heartIcon.Scale = UIScale;
				AddChild(m_heartIcon);
				m_heartLabel = new LabelObject(this, base.Controller, base.Controller.GetFont("main"), "10", LabelAlign.Left, LabelAlign.Center);
				m_heartLabel.Position = AlignPosition(ScreenStart + 240 * UIScale + margin, 130 * UIScale + margin);
                m_heartLabel.Scale = UIScale * 1.5f;
				AddChild(m_heartLabel);

				m_heartTimeLabel = new LabelObject(this, base.Controller, base.Controller.GetFont("main"), string.Empty, LabelAlign.Center, LabelAlign.Center);
				m_heartTimeLabel.Position = AlignPosition(ScreenStart + 240 * UIScale + margin, 260 * UIScale + margin);
				m_heartTimeLabel.Scale = UIScale;
				AddChild(m_heartTimeLabel);
			}

			if ((elements & UIElements.Amulets) != 0)
			{
				// The amulet group mirrors the left-hand layout, measured in from ScreenEnd.
				m_amuletIcon = new ButtonObject(this, base.Controller.CreateSprite("counter_crystal", AlignPosition(ScreenEnd - 240 * UIScale - margin, 170 * UIScale + margin)));
				m_amuletIcon.OnPress += HandleAmuletPress;
				m_amuletIcon.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                m_amuletIcon.Scale = UIScale;
				AddChild(m_amuletIcon);
				m_amuletLabel = new LabelObject(this, base.Controller, base.Controller.GetFont("main"), "0", LabelAlign.Left, LabelAlign.Center);
				m_amuletLabel.Position = AlignPosition(ScreenEnd - 210 * UIScale - margin, 130 * UIScale + margin);
                m_amuletLabel.Scale = UIScale * 1.5f;
				AddChild(m_amuletLabel);
			}
		}

		protected virtual void HandleAmuletPress(ButtonObject button)
		{
			// The market opens only when purchases are enabled.
			if (!m_player.Data.ContainsKey("system_purchases") || !(bool)m_player.Data["system_purchases"])
			{
				return;
			}
			m_parent.SwitchScreen(this, ApplicationScreen.Market, false);
		}

		protected virtual void HandleHeartPress(ButtonObject button)
		{
			// No purchase check is needed, since InitUI creates the heart icon only when purchases
			// are enabled.
			m_parent.SwitchScreen(this, ApplicationScreen.Market, false);
		}

		/// <summary>
		/// Snaps a canvas position to whole pixels: with Scale 0.9375, x 100.5 becomes 94.21875 px,
		/// truncates to 94 and maps back to about 100.27.
		/// </summary>
		protected Vector2 AlignPosition(float x, float y)
		{
			int pixelx = (int)(x * Scale);
            int pixely = (int)(y * Scale);
			return new Vector2(pixelx / Scale, pixely / Scale);
		}

		/// <summary>
		/// Starts the timer from zero and, if the timer group exists, shows the best time and its
		/// star icon only when best is non-zero.
		/// </summary>
		protected void InitTime(int best, int starsBest)
		{
			m_timeStart = GameTime.Now;
			m_lastTime = 0;
			m_timerActive = true;
			m_timeValue = 0;
			if (m_bestTimeLabel != null)
			{
				m_bestTimeLabel.Visible = best != 0;
				m_bestTimeLabel.Text = MathHelper.FormatShortTime(best);
				m_timeLabel.Text = MathHelper.FormatShortTime(0);
				m_bestTimeIcon.Visible = best != 0;
				// starsBest counts from 1 while sprite frames count from 0.
				m_bestTimeIcon.Sprite.Frame = starsBest - 1;
			}
		}

		protected void ResumeTimer()
		{
			// Backdates the start by the elapsed value kept while stopped: stopped at 5000 and
			// resumed at Now 20000 gives a start of 15000, so counting goes on from 5000.
			m_timeStart = GameTime.Now - m_timeValue;
			m_timerActive = true;
		}

		protected void StopTimer()
		{
			m_timerActive = false;
		}

		protected void UpdateUI()
		{
			if (m_heartLabel != null)
			{
				var secondsLeft = m_player.ReplenishTimeLeft;
				// Refreshes when either the countdown or the energy changed; at maximum energy the
				// countdown text is cleared.
				if (m_lastEnergyLeft != secondsLeft || m_player.Energy != m_lastEnergy)
				{
					m_heartLabel.Text = MathHelper.FormatNumber(m_player.Energy);
					if (m_player.Energy >= PlayerBase.MaxEnergy)
					{
						m_heartTimeLabel.Text = string.Empty;
					}
					else
					{
						m_heartTimeLabel.Text = MathHelper.FormatTime(secondsLeft);
					}

					m_lastEnergyLeft = secondsLeft;
					m_lastEnergy = m_player.Energy;
					// Preferences are saved on every change shown here, so as often as the
					// countdown value changes.
					AppController.SavePreferences(false);
				}
			}
			if (m_timeLabel != null)
			{
				// Elapsed time is read only while running and once per step of GameTime.Now /
				// 1000.
				if (m_timerActive && m_lastTime != GameTime.Now / 1000)
				{
					m_timeValue = (int)(GameTime.Now - m_timeStart);
					m_timeLabel.Text = MathHelper.FormatShortTime(m_timeValue);
					m_lastTime = GameTime.Now / 1000;
				}
			}

			if (m_amuletLabel != null)
			{
                // Shows stored amulets plus those gained this session.
                int amulets = m_player.Amulets + m_player.SessionAmulets;
				if (m_lastAmulets != amulets)
				{
					m_amuletLabel.Text = MathHelper.FormatNumber(amulets);
					m_lastAmulets = amulets;
				}
			}
		}
		#endregion Implementation
	}
}
