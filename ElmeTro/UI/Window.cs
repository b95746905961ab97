using System;
using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// A window: a WindowObject that belongs to a controller, slides with Move, keeps a focused
    /// child for the keys, and takes input only while Controlling.
    /// </summary>
    public class Window : WindowObject
    {
        private readonly IGameUI m_controller;
        private readonly WindowFlags m_flags;
        private bool m_controlling = true;
        private WindowObject m_focused;

        private bool m_moving;
        private Vector2 m_moveFrom;
        private Vector2 m_moveTo;
        private long m_moveStart;
        private int m_moveTime;
        private Action m_moveDone;

        public Window(IWindowController controller, SpriteBase sprite, WindowFlags flags = WindowFlags.None)
            : base(null, sprite)
        {
            m_controller = (IGameUI)controller;
            m_flags = flags;
        }

        public IGameUI Controller
        {
            get { return m_controller; }
        }

        public WindowFlags Flags
        {
            get { return m_flags; }
        }

        /// <summary>
        /// A modal window is closed by a touch that it does not take.
        /// </summary>
        public bool Modal
        {
            get { return (m_flags & WindowFlags.RemoveOnTouch) != 0; }
        }

        public bool Controlling
        {
            get { return m_controlling; }
            set { m_controlling = value; }
        }

        /// <summary>
        /// Slides the window from where it is to target over time ms, then calls onDone.
        /// </summary>
        public void Move(Vector2 target, int time, Action onDone = null)
        {
            m_moveFrom = Position;
            m_moveTo = target;
            m_moveStart = GameTime.Now;
            m_moveTime = time;
            m_moveDone = onDone;
            m_moving = true;
        }

        /// <summary>
        /// Stops a move that is under way; its callback is not called.
        /// </summary>
        public virtual void Reset()
        {
            m_moving = false;
            m_moveDone = null;
        }

        public override bool Update()
        {
            if (m_moving)
            {
                long elapsed = GameTime.Now - m_moveStart;
                if (elapsed >= m_moveTime)
                {
                    Position = m_moveTo;
                    m_moving = false;
                    Action done = m_moveDone;
                    m_moveDone = null;
                    if (done != null)
                        done();
                }
                else
                {
                    Position = m_moveFrom + (m_moveTo - m_moveFrom) * ((float)elapsed / m_moveTime);
                }
            }
            return base.Update();
        }

        /// <summary>
        /// A top window leaves the controller's Windows, a child window its parent.
        /// </summary>
        public override void Remove()
        {
            if (Parent == null)
                m_controller.Windows.Remove(this);
            else
                base.Remove();
        }

        public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
        {
            if (!m_controlling)
                return false;
            if (base.Touch(x, y, press, unpress, pointer))
                return true;
            return (m_flags & (WindowFlags.NotClickable | WindowFlags.NoTouch)) == 0 && Visible && HitTest(x, y);
        }

        /// <summary>
        /// Arrows move the focus when pressed; Enter or Space press the focused button when released.
        /// </summary>
        public override bool Key(SpecialKey key, bool up, char character)
        {
            if (!m_controlling)
                return false;
            if (up)
            {
                ButtonObject button = m_focused as ButtonObject;
                if ((key == SpecialKey.Enter || key == SpecialKey.Space) && button != null && button.Visible)
                {
                    button.Press();
                    return true;
                }
                return false;
            }
            switch (key)
            {
                case SpecialKey.Left:
                case SpecialKey.Up:
                    FocusNext(false);
                    return true;
                case SpecialKey.Right:
                case SpecialKey.Down:
                    FocusNext(true);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the focus to the next (or previous) visible focusable child, wrapping around.
        /// </summary>
        public void FocusNext(bool forward = true)
        {
            int count = Children.Count;
            int start = m_focused != null ? Children.IndexOf(m_focused) : (forward ? -1 : count);
            for (int step = 1; step <= count; ++step)
            {
                int index = ((start + (forward ? step : -step)) % count + count) % count;
                WindowObject child = Children[index];
                if (child.IsFocusable && child.Visible)
                {
                    SetFocused(child);
                    return;
                }
            }
        }

        internal void SetFocused(WindowObject child)
        {
            if (m_focused == child)
                return;
            if (m_focused != null)
                m_focused.Focus(false);
            m_focused = child;
            if (child != null)
                child.Focus(true);
        }
    }
}
