using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// What a WindowObject shows: a size, a position (its pivot point, in the parent's units), an
    /// alpha of 0-255 that can fade or blink over time, and a colour tint.
    /// </summary>
    public abstract class SpriteBase
    {
        private Vector2 m_position;
        private Vector2 m_pivotShift;
        private int m_frame;
        private int m_tint = 0xFFFFFF;

        private int m_alphaFrom = 255;
        private int m_alphaTo = 255;
        private long m_alphaStart;
        private int m_alphaTime;
        private bool m_blink;

        protected SpriteBase(Vector2 position)
        {
            m_position = position;
        }

        /// <summary>
        /// The window object that shows this sprite; it gives the scale and place on screen.
        /// </summary>
        internal WindowObject Owner { get; set; }

        public abstract Vector2 Size { get; }

        public Vector2 ActualSize
        {
            get { return Size * (Owner != null ? Owner.ActualScale : 1); }
        }

        public Vector2 Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>
        /// The pivot as a fraction of the size: (0.5, 0.5) puts Position at the centre.
        /// </summary>
        public Vector2 PivotShift
        {
            get { return m_pivotShift; }
            set { m_pivotShift = value; }
        }

        public int Frame
        {
            get { return m_frame; }
            set { m_frame = value; }
        }

        protected int Tint
        {
            get { return m_tint; }
        }

        /// <summary>
        /// The alpha now, following any fade or blink; setting it stops them.
        /// </summary>
        public int Alpha
        {
            get
            {
                if (m_alphaTime <= 0)
                    return m_alphaTo;
                long elapsed = GameTime.Now - m_alphaStart;
                if (m_blink)
                {
                    // A triangle wave: visible, gone at half the period, visible again.
                    float phase = (float)(elapsed % m_alphaTime) / m_alphaTime;
                    return (int)(255 * System.Math.Abs(1 - 2 * phase));
                }
                if (elapsed >= m_alphaTime)
                    return m_alphaTo;
                return m_alphaFrom + (int)((m_alphaTo - m_alphaFrom) * elapsed / m_alphaTime);
            }
            set
            {
                m_alphaFrom = m_alphaTo = value;
                m_alphaTime = 0;
                m_blink = false;
            }
        }

        public void FadeIn(int time)
        {
            AnimateAlpha(255, time);
        }

        public void Fade(int time)
        {
            AnimateAlpha(0, time);
        }

        public void Blink(int period)
        {
            m_alphaStart = GameTime.Now;
            m_alphaTime = period;
            m_blink = true;
        }

        public void ColorTint(int rgb)
        {
            m_tint = rgb;
        }

        private void AnimateAlpha(int target, int time)
        {
            m_alphaFrom = Alpha;
            m_alphaTo = target;
            m_alphaStart = GameTime.Now;
            m_alphaTime = time;
            m_blink = false;
        }

        /// <summary>
        /// The screen rectangle the sprite covers, from its owner's place and scale.
        /// </summary>
        public bool HitTest(float x, float y)
        {
            Vector2 size = ActualSize;
            Vector2 pos = Owner != null ? Owner.ActualPosition : m_position;
            float left = pos.X - m_pivotShift.X * size.X;
            float top = pos.Y - m_pivotShift.Y * size.Y;
            return x >= left && x < left + size.X && y >= top && y < top + size.Y;
        }

        /// <summary>
        /// Draws the sprite with its pivot at (x, y) on screen.
        /// </summary>
        public virtual void Draw(float x, float y, float scale, float rotation)
        {
        }
    }
}
