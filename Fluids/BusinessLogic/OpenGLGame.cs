/*
 * Implements the game controller on top of GL.Instance. Screen size and scale are read from the GL
 * surface. Sprite templates, atlases and fonts are kept in registries keyed by string id, and a
 * template must be registered before animations, subdivisions or loads can target its id;
 * otherwise the request is logged and ignored. Purchases and achievements are passed to subscribed
 * events. Splash sets a time window that OnDraw turns into a global tint pulse on every frame
 * before the base draw.
 */
using System;
using System.Collections.Generic;
using ElmeTro.UI;
using ElmeTro.Utility;

namespace Fluids.BusinessLogic
{
  using ElmeTro.OpenGL;

  public class OpenGLGame : GameController
  {
    /// <summary>
    /// Packed colour and the GameTime window of the current splash. Splash writes these fields and
    /// OnDraw reads them; the top byte is the peak alpha and the lower three bytes are the
    /// channels.
    /// </summary>
    private int m_splashColor;
    private long m_splashStart;
    private long m_splashEnd;

    public OpenGLGame(PlayerBase player) : base(player)
    {
    }

    public override int ScreenWidth
    {
      get
      {
        return GL.Instance.Width;
      }
    }

    public override int ScreenHeight
    {
      get
      {
        return GL.Instance.Height;
      }
    }
    

    public override float ScreenScale
    {
      get
      {
        // Ratio of the surface width to a 2048-unit reference. For example, a 1024-pixel-wide
        // surface gives 0.5.
        return GL.Instance.Width / 2048.0f;
      }
    }

    public delegate void PurchaseDelegate(string id, Action<bool> callback);
    public delegate void AchievementDelegate(string id, int level);

    public event PurchaseDelegate OnPurchase;
    public event AchievementDelegate OnAchievement;

    /// <summary>
    /// With no OnPurchase subscriber, a non-null callback is answered false at once. With a
    /// subscriber, answering the callback is left to that handler.
    /// </summary>
    public override void MakePurchase(string id, Action<bool> callback)
    {
      if (OnPurchase != null)
      {
        OnPurchase(id, callback);
      }
      else
      {
        if (callback != null) callback(false);
      }
    }

    /// <summary>
    /// With no subscriber, the achievement is dropped without notice.
    /// </summary>
    public override void RecordAchievement(string id, int level)
    {
      if (OnAchievement != null)
      {
        OnAchievement(id, level);
      }
    }

    public override bool OnDraw(object context)
    {
      TextureManager.Update();
      if (GameTime.Now < m_splashEnd)
      {
        // amount falls from 1 at the splash start to 0 at its end, and 1 - |2*amount - 1| rises
        // from 0 to 1 at the midpoint and back to 0. For example, with start 1000, end 1200 and
        // now 1050: amount is 0.75, the factor is 0.5, and a top byte of 0xFF gives alpha 127.
        float amount = (float)(m_splashEnd - GameTime.Now) / (m_splashEnd - m_splashStart);
        // The long mask keeps the top byte in 0..255 even when the int colour is negative.
        int alpha = (int)(((m_splashColor & 0xFF000000L) >> 24) * (1.0f - Math.Abs(amount * 2 - 1)));
        // Each channel is scaled by alpha / 255, so the tint is strongest halfway through the
        // splash and zero at both ends.
        GL.Instance.SetGlobalTint(((m_splashColor & 0x00FF0000) >> 16) * alpha / 0xFF, ((m_splashColor & 0x0000FF00) >> 8) * alpha / 0xFF, ((m_splashColor & 0x000000FF)) * alpha / 0xFF, 255, true);
      }
      else
      {
        // Outside a splash window, the tint is reset to full white with the flag off.
        GL.Instance.SetGlobalTint(255, 255, 255, 255, false);
      }

      return base.OnDraw(context);
    }

    /// <summary>
    /// Covers the whole GL surface with black at the given alpha. Texturing is turned off for the
    /// untextured fill and turned back on afterwards.
    /// </summary>
    public override void DrawBlackout(float alpha)
    {
      GL gl = GL.Instance;
      
      gl.glColor4f(0, 0, 0, alpha);
      // The corner order (0,H), (W,H), (0,0), (W,0) lets a four-vertex triangle strip form two
      // triangles covering the full rectangle.
      float[] vertices =
				{
				 0, GL.Instance.Height, 
				 GL.Instance.Width, GL.Instance.Height,
				 0, 0, 
				 GL.Instance.Width, 0
				};

      gl.glDisable(GL.GL_TEXTURE_2D);
      gl.glEnableClientState(GL.GL_VERTEX_ARRAY);
      gl.glVertexPointer(2, GL.GL_FLOAT, 0, vertices); 
      gl.glDrawArrays(GL.GL_TRIANGLE_STRIP, 0, 4);
      gl.glEnable(GL.GL_TEXTURE_2D);
    }

    public override void SetClipRect(int x, int y, int width, int height)
    {
      GL.Instance.glScissor(x, y, width, height);
    }

    private readonly Dictionary<string, SpriteTemplate> m_spriteTemplates = new Dictionary<string, SpriteTemplate>();
    /// <summary>
    /// Records which atlas files have already been expanded into templates; every stored value is
    /// true.
    /// </summary>
    private readonly Dictionary<string, bool> m_spriteAtlases = new Dictionary<string, bool>();
    private readonly Dictionary<string, Font> m_fonts = new Dictionary<string, Font>();

    /// <summary>
    /// Loads the template's data on demand before building the sprite. An unknown id is logged and
    /// returns null, so callers must allow for null.
    /// </summary>
    public override SpriteBase CreateSprite(string id, Vector2 position)
    {
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to register animation for invalid sprite id " + id);
        return null;
      }

      template.Load();
      return new Sprite(template, position);
    }

    public override void RegisterFont(string id, string resourceId, int spacing)
    {
      // Registering the same id again replaces the earlier font.
      m_fonts[id] = new Font(this, resourceId, spacing);
    }

    public override Font GetFont(string id)
    {
      Font font;
      if (!m_fonts.TryGetValue(id, out font))
      {
        LogMessage("Asked to retreive invalid font id " + id);
        return null;
      }
      return font;
    }

    public override void RegisterSpriteTemplate(string id, float scale, float collisionX, float collisionY, int detail)
    {
      // A repeated id stores a fresh template, so animations registered on the earlier one are no
      // longer reachable through this registry.
      m_spriteTemplates[id] = new SpriteTemplate(id, scale, collisionX, collisionY, detail);
    }

    public override void RegisterSpriteAnimation(string id, int animationId, string resourceId, string binResourceId, int frames, float speed, float pivotX, float pivotY)
    {
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to register animation for invalid sprite id " + id);
        return;
      }

      // The "assets/" prefix is added here, so callers pass binResourceId relative to that folder.
      template.RegisterAnimation(animationId, resourceId, "assets/" + binResourceId, frames, speed, pivotX, pivotY);
    }

    public override void RegisterFramedAnimation(string id, int animationId, string resourceId, string binResourceId, float speed, float pivotX, float pivotY, params string[] frameNames)
    {
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to register animation for invalid sprite id " + id);
        return;
      }

      template.RegisterFramedAnimation(animationId, resourceId, "assets/" + binResourceId, speed, pivotX, pivotY, frameNames);
    }

    /// <summary>
    /// Parses assets/&lt;binResourceId&gt;.bin once for each id. Every sprite entry becomes its own
    /// template, named by the entry's Texture value, with a single-frame animation 0. A failed
    /// parse is logged and not recorded, so a later call tries again.
    /// </summary>
    public override void RegisterSpriteAtlas(string binResourceId, int detail)
    {
      if (m_spriteAtlases.ContainsKey(binResourceId))
      {
        return;
      }
      var data = SpriteTemplate.ParseBinary("assets/" + binResourceId + ".bin");
      if (data.Sprites == null)
      {
        LogError("Asked to register invalid sprite atlas " + binResourceId);
        return;
      }

      for (int i = 0; i < data.Sprites.Length; i++)
      {
        // The entry's Texture value first supplies the template name, then is replaced by the
        // atlas id.
        string resource = data.Sprites[i].Texture;
        data.Sprites[i].Texture = binResourceId;
        // This overwrites any template already registered under the same name.
        RegisterSpriteTemplate(resource, 1.0f, 0, 0, detail);

        var sprite = m_spriteTemplates[resource];
        sprite.RegisterAnimation(0, new SpriteAtlas(new[] {data.Sprites[i] }, data.Sprites[i].OriginalWidth,
                         data.Sprites[i].OriginalHeight, 1.0f), 0.0f, 0.0f, 0.0f);
        // Detail 2 loads each template right away. Other values leave loading to CreateSprite or
        // LoadSpriteData.
        if (detail == 2)
        {
          sprite.Load();
        }
      }

      m_spriteAtlases[binResourceId] = true;
    }

    /// <summary>
    /// Cuts one frame of an existing animation into a width × height grid and stores the cells, row
    /// by row, as frames of a new animation.
    /// </summary>
    public override void RegisterSpriteSubdivision(string id, int sourceAnimationId, int sourceFrame, int animationId, int width, int height)
    {
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to register subdivision for invalid sprite id " + id);
        return;
      }

      var sourceAnim = template.GetAnimation(sourceAnimationId);
      if (sourceAnim == null)
      {
        LogMessage("Asked to get invalid adnimation for subdivision " + sourceAnimationId);
        return;
      }

      var atlas = sourceAnim.Atlas;
      var frame = atlas.Sprites[sourceFrame];

      var textureWidth = frame.Width;
      var textureHeight = frame.Height;
      float spriteWidth = ((float)textureWidth) / width;
      float spriteHeight = ((float)textureHeight) / height;

      int cellWidth = (int) (spriteWidth);
      // Cell sizes round up so the grid covers the whole frame, and the last column and row are
      // trimmed to fit. For example, a 100-wide frame with width 3 gives 33.33, so cells are 34
      // wide at x 0, 34 and 68, with widths 34, 34 and 32.
      if (cellWidth != spriteWidth)
      {
        cellWidth++;
      }

      int cellHeight = (int) (spriteHeight);
      if (cellHeight != spriteHeight)
      {
        cellHeight++;
      }


      var images = new SpriteData[width*height];
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
          // Frames are indexed row-major, so cell (x, y) becomes frame y*width + x.
          var index = y*width + x;
          var currX = cellWidth*x;
          var currY = cellHeight*y;
          float w = cellWidth, h = cellHeight;
          if (currX + w> frame.Width)
          {
            w = frame.Width - currX;
          }
          if (currY + h> frame.Height)
          {
            h = frame.Height - currY;
          }
          // Offsetting by the frame's own X and Y keeps each cell inside the texture region the
          // source frame occupies.
          images[index] = new SpriteData(frame.X + currX,
           frame.Y + currY,
           (int)(w), (int)(h), (int)(w), (int)(h),
           0, 0,
           frame.Texture, 0);  

        }

      // The new atlas keeps the source atlas's original dimensions.
      template.RegisterAnimation(animationId, new SpriteAtlas(images, atlas.OriginalWidth, atlas.OriginalHeight, 1.0f), 0.0f, 0.0f, 0.0f);
    }

    public override void LoadSpriteData(string id)
    {
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to load invalid sprite id " + id);
        return;
      }
      template.Load();
    }

    public override void ReleaseSpriteData(string id)
    {
    }

    /// <summary>
    /// Starts a tint pulse lasting duration GameTime units from now, replacing any splash still
    /// running. The colour is cut to its low 32 bits.
    /// </summary>
    public override void Splash(long color, int duration)
    {
      m_splashColor = (int)color;
      m_splashStart = GameTime.Now;
      m_splashEnd = GameTime.Now + duration;
    }

    public override void RegisterDynamicAnimation(string id, int animationId, int width, int height)
    {
      // The dynamic texture is created even when id has no template; in that case only the
      // animation registration is skipped.
      TextureManager.CreateDynamicTexture(id, width, height);
      SpriteTemplate template;
      if (!m_spriteTemplates.TryGetValue(id, out template))
      {
        LogMessage("Asked to register subdivision for invalid sprite id " + id);
        return;
      }

      // A single frame covers the whole texture and uses the texture id as its texture name.
      var images = new SpriteData[] { new SpriteData(0, 0, width, height, width, height, 0, 0, id, 0) };

      template.RegisterAnimation(animationId, new SpriteAtlas(images, width, height, 1.0f), 0.0f, 0.0f, 0.0f);
    }

   
    public override void UpdateDynamicSprite(string id, byte[] data)
    {
      TextureManager.UpdateDynamicTexture(id, data);

    }

    public override INativeButton CreateNativeButton(Vector2 position, Vector2 size, string style)
    {
      // This controller provides no native buttons and always returns null.
      return null;
    }
  }
}
