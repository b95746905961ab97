using ElmeTro.Utility;

namespace ElmeTro.UI
{
    /// <summary>
    /// Draws text with the frames of a sprite template, one frame per character in the order of
    /// s_characters (the font atlases are made in this order). Characters not listed are drawn as
    /// a space.
    /// </summary>
    public class Font
    {
        private const string s_characters =
            " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~" +
            "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюяІіЇїЄєҐґ" +
            "ÀÁÂÃÇÉÊÍÓÔÕÚàáâãçéêíóôõú";

        private readonly IGameUI m_owner;
        private readonly string m_spriteId;
        private readonly int m_spacing;
        private SpriteBase m_glyph;

        public Font(IGameUI owner, string spriteId, int spacing)
        {
            m_owner = owner;
            m_spriteId = spriteId;
            m_spacing = spacing;
        }

        private SpriteBase Glyph(char c)
        {
            if (m_glyph == null)
                m_glyph = m_owner.CreateSprite(m_spriteId, Vector2.Zero);
            int index = s_characters.IndexOf(c);
            m_glyph.Frame = index < 0 ? 0 : index;
            return m_glyph;
        }

        /// <summary>
        /// The size of text at scale 1.
        /// </summary>
        public Vector2 Measure(string text)
        {
            float width = 0;
            float height = 0;
            foreach (char c in text)
            {
                Vector2 size = Glyph(c).Size;
                width += size.X + m_spacing;
                if (size.Y > height)
                    height = size.Y;
            }
            return new Vector2(text.Length > 0 ? width - m_spacing : 0, height);
        }

        /// <summary>
        /// Draws text with its top left at (x, y) on screen.
        /// </summary>
        public void Draw(string text, float x, float y, float scale, int alpha, int color)
        {
            foreach (char c in text)
            {
                SpriteBase glyph = Glyph(c);
                glyph.Alpha = alpha;
                glyph.ColorTint(color);
                glyph.Draw(x, y, scale, 0);
                x += (glyph.Size.X + m_spacing) * scale;
            }
        }
    }
}
