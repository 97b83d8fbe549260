/*
 * Stores a plane as a point on it plus a normal of any length, derives its Cartesian equation from
 * them, and gives value equality over the stored vectors.
 */
using System;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Framework.Maths
{
    public struct Plane : IEquatable<Plane>
    {
        public Vector3 Position { get; set; }

        public Vector3 Normal { get; set; }

        public float Distance
        {
            get
            {
                // Normalizes on every read: position (0,0,2) and normal (0,0,5) give unit normal
                // (0,0,1) and Distance -2, which fits a·x + d = 0.
                return -Vector3.Dot(Position, Normal.Normalized);
            }
        }

        public Plane(Vector3 position, Vector3 normal)
        {
            Position = position;
            Normal = normal;
        }

        public void GetParametersInCartesionForm(out float a, out float b, out float c, out float d)
        {
            var normal = Normal.Normalized;
            a = normal.X;
            b = normal.Y;
            c = normal.Z;
            d = Distance;
        }

        public static bool operator ==(Plane a, Plane b)
        {
            // Compares stored vectors exactly, so the same plane with a scaled normal or another
            // point on it is unequal.
            return a.Normal == b.Normal && a.Position == b.Position;
        }

        public static bool operator !=(Plane a, Plane b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            // Built from the same two fields that == compares.
            return Normal.GetHashCode() + Position.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is Plane)
            {
                var other = (Plane) obj;
                return this == other;
            }

            return false;
        }

        public bool Equals(Plane other)
        {
            return this == other;
        }
    }
}
