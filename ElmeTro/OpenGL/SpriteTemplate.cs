using System;
using System.Collections.Generic;
using System.IO;
using ElmeTro.Utility;
using ElmeTro.UI;

namespace ElmeTro.OpenGL
{
    /// <summary>
    /// One frame of an atlas: its rectangle in the texture, the size it stands for and where the
    /// rectangle lies within that size.
    /// </summary>
    public class SpriteData
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Width;
        public readonly int Height;
        public readonly int OriginalWidth;
        public readonly int OriginalHeight;
        public readonly int OffsetX;
        public readonly int OffsetY;

        public SpriteData(int x, int y, int width, int height, int originalWidth, int originalHeight, int offsetX, int offsetY, string texture, int flags)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            OriginalWidth = originalWidth;
            OriginalHeight = originalHeight;
            OffsetX = offsetX;
            OffsetY = offsetY;
            Texture = texture;
        }

        /// <summary>
        /// The texture id; in a freshly parsed atlas, the frame's name.
        /// </summary>
        public string Texture { get; set; }
    }

    public class SpriteAtlas
    {
        public readonly SpriteData[] Sprites;
        public readonly int OriginalWidth;
        public readonly int OriginalHeight;
        public readonly float Scale;

        public SpriteAtlas(SpriteData[] sprites, int originalWidth, int originalHeight, float scale)
        {
            Sprites = sprites;
            OriginalWidth = originalWidth;
            OriginalHeight = originalHeight;
            Scale = scale;
        }
    }

    public class SpriteAnimation
    {
        public readonly SpriteAtlas Atlas;
        public readonly Vector2 Pivot;

        public SpriteAnimation(SpriteAtlas atlas, float pivotX, float pivotY)
        {
            Atlas = atlas;
            Pivot = new Vector2(pivotX, pivotY);
        }
    }

    /// <summary>
    /// A kind of sprite: its animations, each a list of atlas frames, by animation id.
    /// </summary>
    public class SpriteTemplate
    {
        private readonly string m_id;
        private readonly float m_scale;
        private readonly SortedDictionary<int, SpriteAnimation> m_animations = new SortedDictionary<int, SpriteAnimation>();

        public SpriteTemplate(string id, float scale, float collisionX, float collisionY, int detail)
        {
            m_id = id;
            m_scale = scale;
        }

        public float Scale
        {
            get { return m_scale; }
        }

        /// <summary>
        /// Reads an atlas file: an int32 count, then for each frame its name (a length-prefixed
        /// UTF-8 string) and eight int32: x, y, width, height, original width and height, offset x
        /// and y. The frame's name goes to Texture. A file that cannot be read gives null Sprites.
        /// </summary>
        public static SpriteAtlas ParseBinary(string path)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(TextureManager.GetAssetStream(path)))
                {
                    SpriteData[] sprites = new SpriteData[reader.ReadInt32()];
                    int width = 0;
                    int height = 0;
                    for (int i = 0; i < sprites.Length; i++)
                    {
                        string name = reader.ReadString();
                        int[] v = new int[8];
                        for (int j = 0; j < v.Length; j++)
                            v[j] = reader.ReadInt32();
                        sprites[i] = new SpriteData(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], name, 0);
                        width = Math.Max(width, v[0] + v[2]);
                        height = Math.Max(height, v[1] + v[3]);
                    }
                    return new SpriteAtlas(sprites, width, height, 1.0f);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot read atlas " + path + ": " + e.Message);
                return new SpriteAtlas(null, 0, 0, 1.0f);
            }
        }

        /// <summary>
        /// The first frames (all of them when frames is 0) of the atlas binResourceId + ".bin",
        /// drawn from the texture resourceId.
        /// </summary>
        public void RegisterAnimation(int animationId, string resourceId, string binResourceId, int frames, float speed, float pivotX, float pivotY)
        {
            SpriteAtlas atlas = ParseBinary(binResourceId + ".bin");
            if (atlas.Sprites == null)
                return;
            int count = frames > 0 ? Math.Min(frames, atlas.Sprites.Length) : atlas.Sprites.Length;
            SpriteData[] sprites = new SpriteData[count];
            Array.Copy(atlas.Sprites, sprites, count);
            foreach (SpriteData sprite in sprites)
                sprite.Texture = resourceId;
            RegisterAnimation(animationId, new SpriteAtlas(sprites, atlas.OriginalWidth, atlas.OriginalHeight, atlas.Scale), speed, pivotX, pivotY);
        }

        public void RegisterAnimation(int animationId, SpriteAtlas atlas, float speed, float pivotX, float pivotY)
        {
            m_animations[animationId] = new SpriteAnimation(atlas, pivotX, pivotY);
        }

        /// <summary>
        /// The frames named by frameNames, in that order, from the atlas binResourceId + ".bin".
        /// </summary>
        public void RegisterFramedAnimation(int animationId, string resourceId, string binResourceId, float speed, float pivotX, float pivotY, string[] frameNames)
        {
            SpriteAtlas atlas = ParseBinary(binResourceId + ".bin");
            if (atlas.Sprites == null)
                return;
            List<SpriteData> sprites = new List<SpriteData>();
            foreach (string name in frameNames)
            {
                SpriteData sprite = Array.Find(atlas.Sprites, s => s.Texture == name);
                if (sprite == null)
                {
                    Console.Error.WriteLine("No frame " + name + " in " + binResourceId + " for sprite " + m_id);
                    continue;
                }
                sprite.Texture = resourceId;
                sprites.Add(sprite);
            }
            RegisterAnimation(animationId, new SpriteAtlas(sprites.ToArray(), atlas.OriginalWidth, atlas.OriginalHeight, atlas.Scale), speed, pivotX, pivotY);
        }

        public SpriteAnimation GetAnimation(int animationId)
        {
            SpriteAnimation animation;
            return m_animations.TryGetValue(animationId, out animation) ? animation : null;
        }

        /// <summary>
        /// The animation a new sprite shows: 0, or the lowest registered.
        /// </summary>
        internal SpriteAnimation DefaultAnimation
        {
            get
            {
                foreach (SpriteAnimation animation in m_animations.Values)
                    return animation;
                return null;
            }
        }

        /// <summary>
        /// Loads the textures of every frame.
        /// </summary>
        public void Load()
        {
            foreach (SpriteAnimation animation in m_animations.Values)
            {
                foreach (SpriteData sprite in animation.Atlas.Sprites)
                    TextureManager.GetTexture(sprite.Texture);
            }
        }
    }

    /// <summary>
    /// Draws a frame of its template's animation as a textured quad.
    /// </summary>
    public class Sprite : SpriteBase
    {
        private readonly SpriteTemplate m_template;
        private readonly SpriteAnimation m_animation;

        public Sprite(SpriteTemplate template, Vector2 position)
            : base(position)
        {
            m_template = template;
            m_animation = template.DefaultAnimation;
            PivotShift = m_animation.Pivot;
        }

        private SpriteData Data
        {
            get
            {
                SpriteData[] sprites = m_animation.Atlas.Sprites;
                return sprites[Math.Min(Math.Max(Frame, 0), sprites.Length - 1)];
            }
        }

        public override Vector2 Size
        {
            get { return new Vector2(Data.OriginalWidth, Data.OriginalHeight) * m_template.Scale; }
        }

        public override void Draw(float x, float y, float scale, float rotation)
        {
            SpriteData data = Data;
            TextureManager.Texture texture = TextureManager.GetTexture(data.Texture);
            float s = scale * m_template.Scale;
            Vector2 size = Size * scale;
            // The frame's rectangle lies at its offset within the original size, which the pivot
            // refers to.
            float px = (PivotShift.X * size.X - data.OffsetX * s) / (data.Width * s);
            float py = (PivotShift.Y * size.Y - data.OffsetY * s) / (data.Height * s);
            GLSprite.Draw(texture.Id, (float)data.X / texture.Width, (float)data.Y / texture.Height,
                (float)(data.X + data.Width) / texture.Width, (float)(data.Y + data.Height) / texture.Height,
                x, y, data.Width * s, data.Height * s, px, py, rotation, Tint, Alpha);
        }
    }
}
