using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ElmeTro.UI;
using ElmeTro.Utility;
using Fluids.BusinessLogic;
using Xunit;

namespace Fluids.Tests
{
    /// <summary>
    /// One game window for the whole run: the program itself (hidden), for its GL context and its
    /// Save. The player's own settings file is set aside while the tests run.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public static readonly string SettingsFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Fluids"), "settings.bin");

        internal readonly Fluids.Code.Program Program;

        public GameFixture()
        {
            if (File.Exists(SettingsFile))
                File.Copy(SettingsFile, SettingsFile + ".beforetests", true);
            Program = new Fluids.Code.Program(1024, 768, false);
            ElmeTro.OpenGL.GL.Init(1024, 768);
            ElmeTro.OpenGL.TextureManager.Init("assets");
            Program.Context.MakeCurrent(null);
        }

        public void Dispose()
        {
            Program.Dispose();
            File.Delete(SettingsFile);
            if (File.Exists(SettingsFile + ".beforetests"))
                File.Move(SettingsFile + ".beforetests", SettingsFile);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// Builds the game the way Program does and drives it as Program does: frames through OnDraw,
    /// the mouse through OnTouch, keys through OnKey.
    /// </summary>
    [Collection("Game")]
    public abstract class GameTestBase : IDisposable
    {
        protected readonly GameFixture m_fixture;

        protected GameTestBase(GameFixture fixture)
        {
            m_fixture = fixture;
            fixture.Program.MakeCurrent();
            File.Delete(GameFixture.SettingsFile);
        }

        public void Dispose()
        {
            m_fixture.Program.Context.MakeCurrent(null);
        }

        /// <summary>
        /// The player with the system_ keys Program sets, then the game, then its first frame.
        /// </summary>
        protected static OpenGLGame NewGame(bool purchases = false, string lang = "en", PlayerBase player = null)
        {
            player = player ?? new PlayerBase();
            player.Data["system_lang"] = lang;
            player.Data["system_purchases"] = purchases;
            player.Data["system_restore"] = false;
            player.Data["system_exit"] = true;
            player.Data["system_small_screen"] = false;
            player.Data["system_sensor"] = true;
            OpenGLGame game = new OpenGLGame(player);
            game.OnDraw(null);
            return game;
        }

        /// <summary>
        /// Draws frames for about ms milliseconds.
        /// </summary>
        protected static void Run(OpenGLGame game, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                Thread.Sleep(5);
                game.OnDraw(null);
            }
            while (DateTime.Now < end);
        }

        /// <summary>
        /// Draws frames until the condition holds, failing after ms milliseconds.
        /// </summary>
        protected static void RunUntil(OpenGLGame game, Func<bool> condition, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(5);
                game.OnDraw(null);
            }
        }

        protected static bool Shown(OpenGLGame game, WindowObject window)
        {
            for (int i = 0; i < game.Windows.Count; i++)
            {
                if (game.Windows[i] == window)
                    return true;
            }
            return false;
        }

        protected static WindowObject Top(OpenGLGame game)
        {
            return game.Windows[game.Windows.Count - 1];
        }

        /// <summary>
        /// A mouse click on the middle of the object, then a few frames.
        /// </summary>
        protected static void Click(OpenGLGame game, WindowObject target)
        {
            Vector2 size = target.Sprite.ActualSize;
            Vector2 centre = target.ActualPosition + new Vector2((0.5f - target.Sprite.PivotShift.X) * size.X, (0.5f - target.Sprite.PivotShift.Y) * size.Y);
            game.OnTouch(centre.X, centre.Y, true, false, 0);
            game.OnTouch(centre.X, centre.Y, false, true, 0);
            Run(game, 20);
        }

        /// <summary>
        /// A key pressed and released, as Program sends it.
        /// </summary>
        protected static void Key(OpenGLGame game, SpecialKey key)
        {
            if (key != SpecialKey.Escape)
                game.OnKey((int)key, false, '\0');
            game.OnKey((int)key, true, '\0');
            Run(game, 20);
        }

        protected static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            throw new ArgumentException(name);
        }

        /// <summary>
        /// The id of the sprite template an object shows.
        /// </summary>
        protected static string SpriteId(WindowObject target)
        {
            return Field<string>(Field<object>(target.Sprite, "m_template"), "m_id");
        }

        /// <summary>
        /// The visible objects under root (root included) showing that sprite, in drawing order.
        /// </summary>
        protected static List<WindowObject> Find(WindowObject root, string spriteId)
        {
            List<WindowObject> found = new List<WindowObject>();
            if (root.Visible && root.Sprite is ElmeTro.OpenGL.Sprite && SpriteId(root) == spriteId)
                found.Add(root);
            foreach (WindowObject child in root.Children)
                found.AddRange(Find(child, spriteId));
            return found;
        }
    }
}
