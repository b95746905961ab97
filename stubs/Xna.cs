// Stand-in for the XNA math type Microsoft.Xna.Framework.Vector2, which the physics stand-ins and
// Metaballs use. Only what they need is here.
namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// A two-component float vector.
    /// </summary>
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float LengthSquared()
        {
            return X * X + Y * Y;
        }

        public static float Dot(Vector2 a, Vector2 b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public static Vector2 operator -(Vector2 a)
        {
            return new Vector2(-a.X, -a.Y);
        }

        public static Vector2 operator *(Vector2 a, float k)
        {
            return new Vector2(a.X * k, a.Y * k);
        }

        public static Vector2 operator *(float k, Vector2 a)
        {
            return new Vector2(a.X * k, a.Y * k);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ")";
        }
    }
}
