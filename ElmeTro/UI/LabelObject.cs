using ElmeTro.Utility;
using ElmeTro.UI.DummyObject;

namespace ElmeTro.UI
{
    /// <summary>
    /// A line of text in a Font. The first alignment places it across its Position, the second
    /// down from it; Color is 0xRRGGBB.
    /// </summary>
    public class LabelObject : WindowObject
    {
        private readonly Font m_font;
        private string m_text;

        public LabelObject(WindowObject parent, IGameUI controller, Font font, string text, LabelAlign horizontal, LabelAlign vertical)
            : base(parent, new DummySprite(Vector2.Zero, Vector2.Zero))
        {
            m_font = font;
            Sprite.PivotShift = new Vector2(horizontal == LabelAlign.Center ? 0.5f : 0, vertical == LabelAlign.Center ? 0.5f : 0);
            // Set last: the setter measures with m_font and sizes the sprite the pivot applies to.
            Text = text;
        }

        public string Text
        {
            get { return m_text; }
            set
            {
                // Null becomes empty. The frame is refitted to every new text, so hit tests and
                // centring follow it.
                m_text = value ?? string.Empty;
                ((DummySprite)Sprite).Resize(m_font.Measure(m_text));
            }
        }

        public long Color { get; set; } = 0xFFFFFF;

        public override bool Draw(object canvas)
        {
            if (!Visible)
                return false;
            Vector2 size = Sprite.ActualSize;
            Vector2 position = ActualPosition;
            // Font.Draw takes the top left, so the pivot is taken off: a centred label 80 wide at
            // x = 200 starts at 160. Bits of Color above 32 are dropped by the int cast.
            m_font.Draw(m_text, position.X - Sprite.PivotShift.X * size.X, position.Y - Sprite.PivotShift.Y * size.Y, ActualScale, Sprite.Alpha, (int)Color);
            return base.Draw(canvas);
        }
    }
}
