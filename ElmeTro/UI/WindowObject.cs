using System.Collections.Generic;
using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// A node of the window tree: a sprite, children drawn over it in order, a Position (the
    /// sprite's, in the parent's units) and a Scale that multiplies down the tree.
    /// </summary>
    public class WindowObject
    {
        private WindowObject m_parent;
        private SpriteBase m_sprite;
        private readonly List<WindowObject> m_children = new List<WindowObject>();
        private float m_scale = 1;
        private float m_rotation;
        private bool m_visible = true;
        private bool m_focusable;

        /// <summary>
        /// Extra scale used only for drawing, e.g. a focused button drawn a little larger.
        /// </summary>
        protected float m_drawScale = 1;

        public WindowObject(WindowObject parent, SpriteBase sprite)
        {
            m_parent = parent;
            m_sprite = sprite;
            sprite.Owner = this;
        }

        public WindowObject Parent
        {
            get { return m_parent; }
        }

        public SpriteBase Sprite
        {
            get { return m_sprite; }
        }

        public IList<WindowObject> Children
        {
            get { return m_children; }
        }

        public Vector2 Position
        {
            get { return m_sprite.Position; }
            set { m_sprite.Position = value; }
        }

        public float Scale
        {
            get { return m_scale; }
            set { m_scale = value; }
        }

        /// <summary>
        /// In degrees.
        /// </summary>
        public float Rotation
        {
            get { return m_rotation; }
            set { m_rotation = value; }
        }

        public bool Visible
        {
            get { return m_visible; }
            set { m_visible = value; }
        }

        public bool IsFocusable
        {
            get { return m_focusable; }
            set { m_focusable = value; }
        }

        public Vector2 ActualPosition
        {
            get { return m_parent == null ? Position : m_parent.ActualPosition + Position * m_parent.ActualScale; }
        }

        public float ActualScale
        {
            get { return m_parent == null ? m_scale : m_parent.ActualScale * m_scale; }
        }

        /// <summary>
        /// Adds a child, or moves it to the top if it is already one.
        /// </summary>
        public void AddChild(WindowObject child)
        {
            m_children.Remove(child);
            m_children.Add(child);
            child.m_parent = this;
        }

        public void ReplaceSprite(SpriteBase sprite)
        {
            m_sprite = sprite;
            sprite.Owner = this;
        }

        public bool HitTest(float x, float y)
        {
            return m_sprite.HitTest(x, y);
        }

        /// <summary>
        /// Takes the object out of its parent.
        /// </summary>
        public virtual void Remove()
        {
            if (m_parent != null)
                m_parent.m_children.Remove(this);
        }

        public virtual bool Update()
        {
            foreach (WindowObject child in m_children.ToArray())
                child.Update();
            return true;
        }

        public virtual bool Draw(object canvas)
        {
            if (!m_visible)
                return false;
            Vector2 position = ActualPosition;
            m_sprite.Draw(position.X, position.Y, ActualScale * m_drawScale, m_rotation);
            foreach (WindowObject child in m_children.ToArray())
                child.Draw(canvas);
            return true;
        }

        /// <summary>
        /// Offers a touch to the children, topmost first, until one takes it.
        /// </summary>
        public virtual bool Touch(float x, float y, bool press, bool unpress, int pointer)
        {
            if (!m_visible)
                return false;
            for (int i = m_children.Count - 1; i >= 0; --i)
            {
                if (i < m_children.Count && m_children[i].Touch(x, y, press, unpress, pointer))
                    return true;
            }
            return false;
        }

        public virtual bool Key(SpecialKey key, bool up, char character)
        {
            return false;
        }

        public virtual bool Zoom(float x, float y, float value)
        {
            return false;
        }

        protected virtual void AnimateFocus(bool value)
        {
        }

        internal void Focus(bool value)
        {
            AnimateFocus(value);
        }
    }
}
