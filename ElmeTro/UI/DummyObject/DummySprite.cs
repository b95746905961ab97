using ElmeTro.Utility;

namespace ElmeTro.UI.DummyObject
{
    /// <summary>
    /// A sprite of a given size that draws nothing: the frame of screens, dialogs and labels.
    /// </summary>
    public class DummySprite : SpriteBase
    {
        private Vector2 m_size;

        public DummySprite(Vector2 position, Vector2 size)
            : base(position)
        {
            m_size = size;
        }

        public override Vector2 Size
        {
            get { return m_size; }
        }

        internal void Resize(Vector2 size)
        {
            m_size = size;
        }
    }
}
