using System;
using System.Globalization;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// 3 component float vector (point or direction)
    /// </summary>
    public struct Vector3
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3(double x, double y, double z)
        {
            X = (float)x;
            Y = (float)y;
            Z = (float)z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public static Vector3 One => new Vector3(1f, 1f, 1f);

        public static Vector3 XAxis => new Vector3(1f, 0f, 0f);

        public static Vector3 YAxis => new Vector3(0f, 1f, 0f);

        public static Vector3 ZAxis => new Vector3(0f, 0f, 1f);

        /// <summary>
        /// Component by index: 0 = X, 1 = Y, 2 = Z
        /// </summary>
        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Euclidean length
        /// </summary>
        [JsonIgnore]
        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// Unit length copy; the zero vector stays zero
        /// </summary>
        [JsonIgnore]
        public Vector3 Normalized
        {
            get
            {
                var length = Length;
                return length > 0f ? this / length : this;
            }
        }

        /// <summary>
        /// True if no component is NaN or infinite
        /// </summary>
        [JsonIgnore]
        public bool IsValid => IsFinite(X) && IsFinite(Y) && IsFinite(Z);

        private static bool IsFinite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// Right-handed cross product a x b
        /// </summary>
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Are both equal within 1e-05 per component ?
        /// </summary>
        public static bool NearlyEquals(Vector3 a, Vector3 b)
        {
            return
                Compare.IsEqual(a.X, b.X, 1e-05f) &&
                Compare.IsEqual(a.Y, b.Y, 1e-05f) &&
                Compare.IsEqual(a.Z, b.Z, 1e-05f);
        }

        /// <summary>
        /// Copy with the component of smallest magnitude set to zero (the first one on a tie)
        /// </summary>
        public Vector3 ZeroMinimumDimension()
        {
            var ax = Math.Abs(X);
            var ay = Math.Abs(Y);
            var az = Math.Abs(Z);
            if (ax <= ay && ax <= az)
                return new Vector3(0f, Y, Z);
            if (ay <= az)
                return new Vector3(X, 0f, Z);
            return new Vector3(X, Y, 0f);
        }

        /// <summary>
        /// The components as { X, Y, Z }
        /// </summary>
        public float[] GetValues()
        {
            return new float[] { X, Y, Z };
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.X, -a.Y, -a.Z);
        }

        public static Vector3 operator *(Vector3 a, float s)
        {
            return new Vector3(a.X * s, a.Y * s, a.Z * s);
        }

        public static Vector3 operator /(Vector3 a, float s)
        {
            return new Vector3(a.X / s, a.Y / s, a.Z / s);
        }

        /// <summary>
        /// Exact comparison; NearlyEquals allows a tolerance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 && this == (Vector3)obj;
        }

        public override int GetHashCode()
        {
            return ((47 * 53 ^ X.GetHashCode()) * 53 ^ Y.GetHashCode()) * 53 ^ Z.GetHashCode();
        }

        /// <summary>
        /// Culture-invariant "x, y, z" with the given number of decimals, e.g. "1.00000, 2.50000, 0.00000"
        /// </summary>
        public string ToString(int decimals)
        {
            var format = "F" + decimals.ToString(CultureInfo.InvariantCulture);
            return string.Join(", ",
                X.ToString(format, CultureInfo.InvariantCulture),
                Y.ToString(format, CultureInfo.InvariantCulture),
                Z.ToString(format, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Culture-invariant "(x, y, z)"; holds no braces, so it can be put into a format string.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
        }
    }
}
