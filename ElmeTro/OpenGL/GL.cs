using System;
using System.Runtime.InteropServices;
using TK = OpenTK.Graphics.OpenGL;

namespace ElmeTro.OpenGL
{
    /// <summary>
    /// The GL the game draws with: fixed-function OpenGL through OpenTK, 2D, in pixels, y down.
    /// </summary>
    public class GL
    {
        public const int GL_DEPTH_BUFFER_BIT = 0x0100;
        public const int GL_COLOR_BUFFER_BIT = 0x4000;
        public const int GL_TRIANGLE_STRIP = 0x0005;
        public const int GL_TEXTURE_2D = 0x0DE1;
        public const int GL_FLOAT = 0x1406;
        public const int GL_VERTEX_ARRAY = 0x8074;

        private static readonly GL s_instance = new GL();

        private int m_width;
        private int m_height;
        private GCHandle m_vertices;

        public static GL Instance
        {
            get { return s_instance; }
        }

        public int Width
        {
            get { return m_width; }
        }

        public int Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// Sets the viewport and an orthographic projection of width by height pixels, y down.
        /// </summary>
        public static void Init(int width, int height)
        {
            s_instance.m_width = width;
            s_instance.m_height = height;
            TK.GL.Viewport(0, 0, width, height);
            TK.GL.MatrixMode(TK.MatrixMode.Projection);
            TK.GL.LoadIdentity();
            TK.GL.Ortho(0, width, height, 0, -10000, 10000);
            TK.GL.MatrixMode(TK.MatrixMode.Modelview);
            TK.GL.LoadIdentity();
            TK.GL.Disable(TK.EnableCap.DepthTest);
            TK.GL.Enable(TK.EnableCap.Texture2D);
            TK.GL.Enable(TK.EnableCap.Blend);
            TK.GL.BlendFunc(TK.BlendingFactorSrc.SrcAlpha, TK.BlendingFactorDest.OneMinusSrcAlpha);
            TK.GL.Enable(TK.EnableCap.ScissorTest);
            TK.GL.Scissor(0, 0, width, height);
        }

        /// <summary>
        /// While enabled, adds the colour (r, g, b of 0-255) to everything drawn.
        /// </summary>
        public void SetGlobalTint(int r, int g, int b, int a, bool enabled)
        {
            if (enabled)
            {
                TK.GL.Enable(TK.EnableCap.ColorSum);
                TK.GL.SecondaryColor3(r / 255f, g / 255f, b / 255f);
            }
            else
            {
                TK.GL.Disable(TK.EnableCap.ColorSum);
            }
        }

        public void ClearColor()
        {
            TK.GL.ClearColor(0, 0, 0, 1);
        }

        public void glClear(int mask)
        {
            TK.GL.Clear((TK.ClearBufferMask)mask);
        }

        public void glColor4f(float r, float g, float b, float a)
        {
            TK.GL.Color4(r, g, b, a);
        }

        public void glEnable(int cap)
        {
            TK.GL.Enable((TK.EnableCap)cap);
        }

        public void glDisable(int cap)
        {
            TK.GL.Disable((TK.EnableCap)cap);
        }

        public void glEnableClientState(int array)
        {
            TK.GL.EnableClientState((TK.ArrayCap)array);
        }

        /// <summary>
        /// The array stays pinned until glDrawArrays has drawn from it.
        /// </summary>
        public void glVertexPointer(int size, int type, int stride, float[] data)
        {
            if (m_vertices.IsAllocated)
                m_vertices.Free();
            m_vertices = GCHandle.Alloc(data, GCHandleType.Pinned);
            TK.GL.VertexPointer(size, (TK.VertexPointerType)type, stride, m_vertices.AddrOfPinnedObject());
        }

        public void glDrawArrays(int mode, int first, int count)
        {
            TK.GL.DrawArrays((TK.PrimitiveType)mode, first, count);
            if (m_vertices.IsAllocated)
                m_vertices.Free();
        }

        public void glScissor(int x, int y, int width, int height)
        {
            TK.GL.Scissor(x, y, width, height);
        }
    }

    /// <summary>
    /// Draws textured quads, and tilts the canvas for what is drawn next.
    /// </summary>
    public static class GLSprite
    {
        /// <summary>
        /// Tilts what is drawn next around (cx, cy) by the angles ax (about the vertical axis)
        /// and ay (about the horizontal one), in radians; all zero resets it.
        /// </summary>
        public static void RotateCanvas(float cx, float cy, float ax, float ay)
        {
            TK.GL.MatrixMode(TK.MatrixMode.Modelview);
            TK.GL.LoadIdentity();
            if (ax == 0 && ay == 0)
                return;
            TK.GL.Translate(cx, cy, 0);
            TK.GL.Rotate(ay * 180 / Math.PI, 1, 0, 0);
            TK.GL.Rotate(ax * 180 / Math.PI, 0, 1, 0);
            TK.GL.Translate(-cx, -cy, 0);
        }

        /// <summary>
        /// Draws the texture rectangle (u0, v0)-(u1, v1) as a quad of width by height whose pivot
        /// (px, py, fractions of the size) lies at (x, y), turned by rotation degrees.
        /// </summary>
        internal static void Draw(int texture, float u0, float v0, float u1, float v1, float x, float y, float width, float height, float px, float py, float rotation, int rgb, int alpha)
        {
            TK.GL.BindTexture(TK.TextureTarget.Texture2D, texture);
            TK.GL.Color4((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)alpha);
            TK.GL.PushMatrix();
            TK.GL.Translate(x, y, 0);
            if (rotation != 0)
                TK.GL.Rotate(rotation, 0, 0, 1);
            float left = -px * width;
            float top = -py * height;
            TK.GL.Begin(TK.PrimitiveType.Quads);
            TK.GL.TexCoord2(u0, v0);
            TK.GL.Vertex2(left, top);
            TK.GL.TexCoord2(u1, v0);
            TK.GL.Vertex2(left + width, top);
            TK.GL.TexCoord2(u1, v1);
            TK.GL.Vertex2(left + width, top + height);
            TK.GL.TexCoord2(u0, v1);
            TK.GL.Vertex2(left, top + height);
            TK.GL.End();
            TK.GL.PopMatrix();
        }
    }
}
