/*
 * Builds a modal dialog from a title, newline-separated text, an optional image, optional question
 * lines and one or two buttons, then slides it in from above. Pressing either button raises
 * OnResult with 0 or 1 and then removes the dialog. On removal the BlackoutWindow base fades the
 * blackout out while OnRemove slides the dialog off to the right.
 */
using ElmeTro.Utility;
using ElmeTro.UI;

namespace Fluids.BusinessLogic
{
    internal class GameDialog : BlackoutWindow
    {
        public GameDialog(IGameUI controller, string title, string text, string image, string question, string button = "resume_button")
            : base(controller, controller.CreateSprite("window_back", new Vector2(0, 0)), WindowFlags.RemoveOnTouch | WindowFlags.Foreground)
        {
            // The dialog's scale is the button scale on small screens and 85% of it otherwise.
            Scale = Controller.ButtonScale * (Controller.IsSmallScreen ? 1 : 0.85f);
            // Centred horizontally, and vertically inside the band between TopPadding and
            // BottomPadding.
            var pos = new Vector2((Controller.ScreenWidth - Sprite.Size.X * Scale) / 2, Controller.TopPadding + (Controller.ScreenHeight - Controller.BottomPadding - Controller.TopPadding - Sprite.Size.Y * Scale) / 2);
            Position = new Vector2(pos.X, -Sprite.Size.Y * Scale);
            Move(pos, AppearDuration);

            // Button scale relative to the dialog. It is 1 on small screens and 1/0.85, about
            // 1.18, otherwise; button offsets are multiplied by it as well.
            var s = Controller.ButtonScale / Scale;

            var font = Controller.GetFont("main_light");
            const int questionColor = 0x092929;
            const int textColor = 0x291919;
            const int titleColor = 0x291919;

            var titleElement = new LabelObject(this, Controller, font, title, LabelAlign.Center, LabelAlign.Left);
            titleElement.Scale = 1.25f;
            titleElement.Position = AlignPosition((Sprite.Size.X / 2), 175);
            titleElement.Color = titleColor;
            AddChild(titleElement);

            // Empty pieces are dropped, so "a\n\nb" gives two rows, at y 290 and y 355.
            var texts = text.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            var left = 190f;
            // With an image, text starts 155 further right, at x 345, and the image fills the gap
            // from 180 to 335.
            var textLeft = string.IsNullOrEmpty(image) ? left : left + 155;
            if (!string.IsNullOrEmpty(image))
            {
                var imageBack = new WindowObject(this, controller.CreateSprite(image, new Vector2(left - 10, 280)));
                // Scaled so the image is exactly 155 units wide, which fills the gap before
                // textLeft.
                imageBack.Scale = (textLeft - left) / imageBack.Sprite.Size.X;

                AddChild(imageBack);
            }

            for (int c = 0; c < texts.Length; c++)
            {
                var textElement = new LabelObject(this, Controller, font, texts[c], LabelAlign.Left, LabelAlign.Left);
                textElement.Scale = 0.9f;
                textElement.Position = AlignPosition(textLeft, 290 + c * 65);
                textElement.Color = textColor;
                AddChild(textElement);
            }

            if (!string.IsNullOrEmpty(question))
            {
                texts = question.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                for (int c = 0; c < texts.Length; c++)
                {
                    var textElement = new LabelObject(this, Controller, font, texts[c], LabelAlign.Center, LabelAlign.Left);
                    textElement.Scale = 0.9f;
                    textElement.Position = AlignPosition(540, 600 + c * 30);
                    textElement.Color = questionColor;
                    AddChild(textElement);
                }
            }

            // The back button uses the restart sprite, placed 150*s from the left and 50*s above
            // the bottom edge. The pivot shift centres it on that point.
            var back = new ButtonObject(this, controller.CreateSprite("restart_button", AlignPosition(150 * s, Sprite.Size.Y - 50 * s)));
            back.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
            back.Scale = s;
            back.OnPress += HandleBackPress;
            back.IsFocusable = true;
            AddChild(back);

            if (!string.IsNullOrEmpty(button))
            {
                var ok = new ButtonObject(this, controller.CreateSprite(button, AlignPosition(Sprite.Size.X - 170 * s, Sprite.Size.Y - 50 * s)));
                ok.Sprite.PivotShift = new Vector2(0.5f, 0.5f);
                ok.Scale = s;
                ok.OnPress += HandleOkPress;
                ok.IsFocusable = true;
                AddChild(ok);
            }
            else
                back.Position += new Vector2(Sprite.Size.X / 2 - 150 * s, 0);

            Position = new Vector2(pos.X, -Sprite.Size.Y * Scale);
            Move(pos, AppearDuration);
            // Registers the dialog with the controller's windows, then moves focus forward among
            // the focusable buttons.
            controller.Windows.Add(this);
            IsFocusable = true;
            FocusNext();
        }

        public enum ResultButton
        {
            /// <summary>
            /// Matches the value HandleOkPress sends; the back button sends 0.
            /// </summary>
            Button1 = 1
        }

        public event System.Action<int> OnResult;

        /// <summary>
        /// Listeners run before Remove starts the fade-out.
        /// </summary>
        private void HandleBackPress(ButtonObject button)
        {
            if (OnResult != null)
                OnResult(0);
            Remove();
        }

        private void HandleOkPress(ButtonObject button)
        {
            if (OnResult != null)
                OnResult(1);
            Remove();
        }

        protected override void OnRemove()
        {
            // Slides to the screen's right edge over the same 300 units that delay the final
            // removal.
            Move(new Vector2(Controller.ScreenWidth, Position.Y), AppearDuration);
        }
    }
}
