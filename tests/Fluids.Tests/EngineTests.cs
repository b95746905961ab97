/*
 * Drives a real OpenGLGame from NewGame to check engine behaviour under the game loop: input
 * reaching buttons, focus moving between them, timed moves and actions, the binary atlas reader,
 * label alignment and dictionary events. Buttons sit on a full-screen window appended to
 * game.Windows, the end Top reads as topmost. Timing tests start a stopwatch and draw one frame
 * before scheduling, then draw frames with Run or RunUntil and accept results slightly early or up
 * to a second late.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElmeTro.OpenGL;
using ElmeTro.UI;
using ElmeTro.UI.DummyObject;
using ElmeTro.Utility;
using Fluids.BusinessLogic;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// The engine's jobs under a real game: buttons, focus and keys, window moves, delayed
    /// actions, atlas files, label placement and the observable dictionary.
    /// </summary>
    public class EngineTests : GameTestBase
    {
        public EngineTests(GameFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// A full-screen window on top of the game's own.
        /// </summary>
        private static Window TopWindow(OpenGLGame game)
        {
            Window window = new Window(game, new DummySprite(Vector2.Zero, new Vector2(1024, 768)));
            game.Windows.Add(window);
            return window;
        }

        /// <summary>
        /// Adds a 100 by 50 button with its corner at (x, y): one at (100, 100) covers x 100 to 200
        /// and y 100 to 150, so (150, 120) is on it and (500, 500) is off it. With focusable false,
        /// the arrow keys are expected to pass the button by.
        /// </summary>
        private static ButtonObject AddButton(Window window, float x, float y, bool focusable = true)
        {
            ButtonObject button = new ButtonObject(window, new DummySprite(new Vector2(x, y), new Vector2(100, 50)));
            button.IsFocusable = focusable;
            window.AddChild(button);
            return button;
        }

        [Fact]
        public void ButtonFiresOnlyWhenPressAndReleaseLandOnIt()
        {
            OpenGLGame game = NewGame();
            ButtonObject button = AddButton(TopWindow(game), 100, 100);
            int presses = 0;
            button.OnPress += b => presses++;

            // The true, false pair is the press and false, true the release, as Click sends them;
            // one press and release on the button fire it once.
            game.OnTouch(150, 120, true, false, 0);
            game.OnTouch(150, 120, false, true, 0);
            Assert.Equal(1, presses);

            // Pressed on it, released elsewhere; then a release on it with no press before.
            game.OnTouch(150, 120, true, false, 0);
            game.OnTouch(500, 500, false, true, 0);
            game.OnTouch(150, 120, false, true, 0);
            Assert.Equal(1, presses);
        }

        [Fact]
        public void ArrowsMoveTheFocusAndEnterPressesTheFocusedButton()
        {
            OpenGLGame game = NewGame();
            Window window = TopWindow(game);
            ButtonObject first = AddButton(window, 100, 100);
            // Only first and last can take focus, since the button at y 200 is not focusable and
            // the one at y 300 is hidden; Right then Down must reach last, and Left must go back
            // to first.
            AddButton(window, 100, 200, false);
            AddButton(window, 100, 300).Visible = false;
            ButtonObject last = AddButton(window, 100, 400);
            List<ButtonObject> pressed = new List<ButtonObject>();
            first.OnPress += pressed.Add;
            last.OnPress += pressed.Add;

            Key(game, SpecialKey.Right);
            Key(game, SpecialKey.Down);
            Key(game, SpecialKey.Enter);
            Key(game, SpecialKey.Left);
            Key(game, SpecialKey.Enter);
            Assert.Equal(new[] { last, first }, pressed);

            // Round both ends, then Enter only on its release.
            Key(game, SpecialKey.Up);
            // From first, Up is expected to wrap to last and Right to wrap on to first, so Enter
            // presses first again.
            Key(game, SpecialKey.Right);
            // Key sends the false call then the true one; sent apart, only the true call, the
            // release, fires the button.
            game.OnKey((int)SpecialKey.Enter, false, '\0');
            Assert.Equal(2, pressed.Count);
            game.OnKey((int)SpecialKey.Enter, true, '\0');
            Assert.Equal(new[] { last, first, first }, pressed);
        }

        [Fact]
        public void WindowMoveReachesItsTargetOnTimeThenCallsBackOnce()
        {
            OpenGLGame game = NewGame();
            Window window = TopWindow(game);
            int calls = 0;
            long calledAt = 0;
            Stopwatch watch = Stopwatch.StartNew();
            game.OnDraw(null);
            window.Move(new Vector2(200, 0), 300, () => { calls++; calledAt = watch.ElapsedMilliseconds; });

            // Halfway through the 300 ms move, X must lie strictly between start and target.
            Run(game, 150);
            Assert.Equal(0, calls);
            Assert.InRange(window.Position.X, 1, 199);

            RunUntil(game, () => calls > 0);
            // The callback may come at most 20 ms early; afterwards X is exactly 200, and 100 more
            // ms must neither repeat the call nor move the window.
            Assert.InRange(calledAt, 280, 1000);
            Assert.Equal(200, window.Position.X);
            Run(game, 100);
            Assert.Equal(1, calls);
            Assert.Equal(200, window.Position.X);
        }

        [Fact]
        public void ActionRunsOnceAfterItsDelay()
        {
            OpenGLGame game = NewGame();
            int runs = 0;
            long ranAt = 0;
            Stopwatch watch = Stopwatch.StartNew();
            game.OnDraw(null);
            // Delay of 200 ms: no run at 100 ms, one run between 180 and 1000 ms, none after.
            game.AddAction(new SimpleAction(() => { runs++; ranAt = watch.ElapsedMilliseconds; }, 200));

            Run(game, 100);
            Assert.Equal(0, runs);
            RunUntil(game, () => runs > 0);
            Assert.InRange(ranAt, 180, 1000);
            Run(game, 100);
            Assert.Equal(1, runs);
        }

        /// <summary>
        /// Same order as the eight integers each frame record carries after its name in the file
        /// below.
        /// </summary>
        private static int[] Numbers(SpriteData frame)
        {
            return new[] { frame.X, frame.Y, frame.Width, frame.Height, frame.OriginalWidth, frame.OriginalHeight, frame.OffsetX, frame.OffsetY };
        }

        [Fact]
        public void AtlasFileGivesItsFramesOrNullWhenMissing()
        {
            // Written beside the engine assembly; the test expects ParseBinary to find it there
            // from the bare name.
            string path = Path.Combine(Path.GetDirectoryName(typeof(TextureManager).Assembly.Location), "test_atlas.bin");
            int[] first = { 1, 2, 30, 40, 50, 60, 7, 8 };
            int[] second = { 31, 0, 20, 10, 22, 12, 0, 0 };
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // Layout: an Int32 frame count, then per frame its name as a BinaryWriter string
                // (length prefix, UTF-8 bytes) and eight Int32 values.
                writer.Write(2);
                writer.Write("first");
                first.ToList().ForEach(writer.Write);
                writer.Write("second");
                second.ToList().ForEach(writer.Write);
            }

            SpriteAtlas atlas = SpriteTemplate.ParseBinary("test_atlas.bin");
            File.Delete(path);
            Assert.Equal(new[] { "first", "second" }, atlas.Sprites.Select(s => s.Texture));
            Assert.Equal(first, Numbers(atlas.Sprites[0]));
            Assert.Equal(second, Numbers(atlas.Sprites[1]));
            // The atlas size reaches the farthest frame edges: width max(1 + 30, 31 + 20) = 51,
            // height max(2 + 40, 0 + 10) = 42.
            Assert.Equal(new[] { 51, 42 }, new[] { atlas.OriginalWidth, atlas.OriginalHeight });

            // A missing file gives an atlas whose Sprites is null rather than an exception.
            Assert.Null(SpriteTemplate.ParseBinary("no_such_atlas.bin").Sprites);
        }

        /// <summary>
        /// Checks that the sprite covers exactly the rectangle from (left, top) of that size.
        /// </summary>
        private static void AssertCovers(SpriteBase sprite, float left, float top, Vector2 size)
        {
            // Probes one unit inside two opposite corners, then one unit outside each side, so the
            // sprite must match the rectangle to within a unit.
            float right = left + size.X;
            float bottom = top + size.Y;
            Assert.True(sprite.HitTest(left + 1, top + 1) && sprite.HitTest(right - 1, bottom - 1));
            Assert.False(sprite.HitTest(left - 1, top + 1) || sprite.HitTest(right + 1, top + 1));
            Assert.False(sprite.HitTest(left + 1, top - 1) || sprite.HitTest(left + 1, bottom + 1));
        }

        [Fact]
        public void LabelAlignmentPlacesItsText()
        {
            OpenGLGame game = NewGame();
            Window window = TopWindow(game);
            Font font = game.GetFont("main");
            Vector2 size = font.Measure("Hello");
            Assert.True(size.X > 10 && size.Y > 10);

            // Center, Center puts the text's middle on Position: text w wide at x 500 spans 500 -
            // w/2 to 500 + w/2.
            LabelObject centred = new LabelObject(window, game, font, "Hello", LabelAlign.Center, LabelAlign.Center);
            centred.Position = new Vector2(500, 400);
            AssertCovers(centred.Sprite, 500 - size.X / 2, 400 - size.Y / 2, size);

            LabelObject left = new LabelObject(window, game, font, "Hello", LabelAlign.Left, LabelAlign.Left);
            left.Position = new Vector2(100, 100);
            AssertCovers(left.Sprite, 100, 100, size);
        }

        [Fact]
        public void ObservableDictionaryReportsEachChangeAndNothingElse()
        {
            ObservableDictionary<string, int> data = new ObservableDictionary<string, int>();
            int changes = 0;
            data.CollectionChanged += (sender, e) => changes++;

            // A new key and a replaced value each raise one event, as do both Add overloads: four
            // in all.
            data["a"] = 1;
            data["a"] = 2;
            data.Add("b", 3);
            data.Add(new KeyValuePair<string, int>("c", 4));
            Assert.Equal(4, changes);

            // Reads, lookups and a Remove of an absent key, which returns false, raise nothing.
            int value = data["a"];
            Assert.True(data.TryGetValue("b", out value) && data.ContainsKey("c"));
            Assert.False(data.Remove("missing"));
            Assert.Equal(4, changes);

            // A real Remove raises one event and Clear one more, though Clear drops both a and c:
            // six in all.
            Assert.True(data.Remove("b"));
            data.Clear();
            Assert.Equal(6, changes);
            Assert.Empty(data);
        }
    }
}
