/*
 * Float 2D vector with component arithmetic, a distance and value equality. Unlike Point2 it
 * defines no == operator, so == on two Vector2 values does not compile and Equals is the way to
 * compare them, exactly and with no tolerance.
 */
using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// 2 component float vector
    /// </summary>
    public struct Vector2
    {
        public float X { get; set; }

        public float Y { get; set; }

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public Vector2(double x, double y)
        {
            X = (float)x;
            Y = (float)y;
        }

        public static Vector2 Zero => new Vector2(0f, 0f);

        public static Vector2 One => new Vector2(1f, 1f);

        /// <summary>
        /// Component-wise product
        /// </summary>
        public static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X * b.X, a.Y * b.Y);
        }

        /// <summary>
        /// Euclidean distance to another point
        /// </summary>
        public float Distance(Vector2 other)
        {
            var dx = X - other.X;
            var dy = Y - other.Y;
            // Squares are summed in float and only the root is taken in double; (0, 0) to (3, 4)
            // gives 5.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public static Vector2 operator *(Vector2 a, float s)
        {
            return new Vector2(a.X * s, a.Y * s);
        }

        public static Vector2 operator /(Vector2 a, float s)
        {
            // Float division by zero does not throw; it yields infinite or NaN components.
            return new Vector2(a.X / s, a.Y / s);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Vector2))
                return false;
            var other = (Vector2)obj;
            // Because NaN == NaN is false, a vector with a NaN component is not equal to itself
            // here.
            return X == other.X && Y == other.Y;
        }

        public override int GetHashCode()
        {
            return (47 * 53 ^ X.GetHashCode()) * 53 ^ Y.GetHashCode();
        }
    }
}
