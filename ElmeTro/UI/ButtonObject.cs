using System;
using ElmeTro.Utility;
using ElmeTro.UI.DummyObject;

namespace ElmeTro.UI
{
    /// <summary>
    /// Raises OnPress when a press and the release after it both land on the button, or when
    /// Press is called (the focused button on Enter).
    /// </summary>
    public class ButtonObject : WindowObject
    {
        private bool m_pressed;

        public event Action<ButtonObject> OnPress;

        public ButtonObject(WindowObject parent, SpriteBase sprite)
            : base(parent, sprite)
        {
        }

        public void Press()
        {
            if (OnPress != null)
                OnPress(this);
        }

        /// <summary>
        /// Gives (or takes) the focus of the window the button is in.
        /// </summary>
        public void SetFocus(bool value)
        {
            WindowObject parent = Parent;
            while (parent != null && !(parent is Window))
                parent = parent.Parent;
            Window window = parent as Window;
            if (window != null)
                window.SetFocused(value ? this : null);
        }

        protected override void AnimateFocus(bool value)
        {
            m_drawScale = value ? 1.15f : 1;
        }

        public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
        {
            if (!Visible || !HitTest(x, y))
            {
                if (unpress)
                    m_pressed = false;
                return false;
            }
            if (unpress)
            {
                bool pressed = m_pressed;
                m_pressed = false;
                if (pressed)
                    Press();
            }
            else if (press)
            {
                m_pressed = true;
            }
            return true;
        }
    }

    /// <summary>
    /// A button the platform draws where it can (CreateNativeButton), else a button on the
    /// sprite of that style.
    /// </summary>
    public class NativeButtonObject : ButtonObject
    {
        public NativeButtonObject(WindowObject parent, IGameUI controller, Vector2 position, Vector2 size, string style)
            : this(parent, controller, controller.CreateNativeButton(position, size, style), position, size, style)
        {
        }

        private NativeButtonObject(WindowObject parent, IGameUI controller, INativeButton native, Vector2 position, Vector2 size, string style)
            : base(parent, native == null ? controller.CreateSprite(style, position) : new DummySprite(position, size))
        {
        }
    }
}
