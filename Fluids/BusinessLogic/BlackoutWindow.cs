/*
 * Window that dims the screen behind it with an animated blackout level and delays its own
 * removal. Foreground windows fade the level in when built and fade it out on Remove. Update
 * advances the fade by the time elapsed since the previous call, and Draw paints the level before
 * the window itself.
 */
using ElmeTro.Utility;
using ElmeTro.UI;

namespace Fluids.BusinessLogic
{
    public class BlackoutWindow : Window
    {
        public int AppearDuration { get { return 300; } }

        private float m_blackoutValue;
        private float m_blackoutRate;
        private int m_blackoutTimeLeft;
        private long m_lastUpdate;
        private bool m_removing;

        /// <summary>
        /// m_blackoutValue starts at 0, so the default fade runs from 0 to 0.75 over 150 units, a
        /// rate of 0.005 per unit.
        /// </summary>
        public BlackoutWindow(IWindowController controller, SpriteBase sprite, WindowFlags flags, float blackoutValue = 0.75f, int blackoutTime = 150)
            : base(controller, sprite, flags)
        {
            if ((Flags & WindowFlags.Foreground) != 0)
                Blackout(blackoutValue, blackoutTime);
            m_lastUpdate = GameTime.Now;
        }

        public bool Removing
        {
            get { return m_removing; }
        }

        public override void Remove()
        {
            Controlling = false;
            m_removing = true;
            if ((Flags & WindowFlags.Foreground) != 0)
                Blackout(0, 150);
            // base.Remove runs AppearDuration (300) units later, after the 150-unit fade-out has
            // finished.
            Controller.AddAction(new SimpleAction(base.Remove, AppearDuration));
            OnRemove();
        }

        protected virtual void OnRemove()
        {
            
        }

        protected Vector2 AlignPosition(float x, float y)
        {
            // Snaps the point to a whole screen pixel. With Scale 0.85, x 175 scales to 148.75 and
            // truncates to 148, which is returned as about 174.12.
            var tx = (int)(x * Scale);
            var ty = (int)(y * Scale);
            return new Vector2(tx / this.Scale, ty / Scale);
        }

        protected void Blackout(float target, int time)
        {
            m_blackoutRate = (target - m_blackoutValue) / time;
            m_blackoutTimeLeft = time;
        }

        public override bool Draw(object canvas)
        {
            Controller.DrawBlackout(m_blackoutValue);
            return base.Draw(canvas);
        }

        public override bool Update()
        {
            if (!base.Update())
                return false;

            #region blackout
            if (m_blackoutTimeLeft > 0)
            {
                var elapsed = (int) (GameTime.Now - m_lastUpdate);
                // Clamping to the time left makes the last step land on the target instead of
                // overshooting it.
                if (elapsed > m_blackoutTimeLeft)
                    elapsed = m_blackoutTimeLeft;

                m_blackoutTimeLeft -= elapsed;

                m_blackoutValue += m_blackoutRate*elapsed;
            }
            // Updated even when no fade is running, so a later fade does not count idle time.
            m_lastUpdate = GameTime.Now;
            #endregion

            return true;
        }
    }
}
