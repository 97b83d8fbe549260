using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Rotation quaternion (X, Y, Z vector part, W scalar part)
    /// </summary>
    public struct Quaternion
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public float W { get; set; }

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Rotation axis (unit length) and angle in radians, 0 to 2 PI. With no rotation the
        /// angle is 0 and the axis is the zero vector.
        /// </summary>
        public void ToAxisAngle(out Vector3 axis, out float angle)
        {
            var length = Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            if (length == 0)
            {
                axis = Vector3.Zero;
                angle = 0;
                return;
            }

            var w = Math.Max(-1.0, Math.Min(1.0, W / length));
            angle = (float)(2.0 * Math.Acos(w));

            var s = Math.Sqrt(1.0 - w * w);
            if (s < 1e-6)
            {
                axis = Vector3.Zero;
                return;
            }

            var scale = 1.0 / (s * length);
            axis = new Vector3(X * scale, Y * scale, Z * scale);
        }
    }
}
