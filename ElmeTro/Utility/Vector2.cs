using System;

namespace ElmeTro.Utility
{
    /// <summary>
    /// A 2D point or offset in floats.
    /// </summary>
    public struct Vector2
    {
        public readonly float X;
        public readonly float Y;

        public static readonly Vector2 Zero = new Vector2(0, 0);

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public static Vector2 operator *(Vector2 a, float value)
        {
            return new Vector2(a.X * value, a.Y * value);
        }

        public static Vector2 operator /(Vector2 a, float value)
        {
            return new Vector2(a.X / value, a.Y / value);
        }

        public float Distance(Vector2 other)
        {
            float dx = X - other.X;
            float dy = Y - other.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// A cheap distance: the mean of the distances along the two axes.
        /// </summary>
        public float DistanceAvr(Vector2 other)
        {
            return (Math.Abs(X - other.X) + Math.Abs(Y - other.Y)) / 2;
        }

        /// <summary>
        /// Returns the length. The vector itself is a value and stays as it is.
        /// </summary>
        public float Normalize()
        {
            return Distance(Zero);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ")";
        }
    }

    /// <summary>
    /// A 3D point or offset in floats.
    /// </summary>
    public struct Vector3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
