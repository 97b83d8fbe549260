/*
 * Holds the settings of a floor plane: origin, normal, width, depth, offset, separation, and
 * shadow and reflection flags, all settable and with defaults. Instances can be copied field by
 * field through the copy constructor or Copy. Value equality compares all eight fields, while the
 * hash mixes only four of them.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class FloorData : IEquatable<FloorData>
    {
        public float Offset { get; set; }

        public Vector3 Origin { get; set; } = Vector3.Zero;

        public Vector3 Normal { get; set; } = Vector3.YAxis;

        public float Width { get; set; } = 1.0f;

        public float Depth { get; set; } = 1.0f;

        public float Separation { get; set; } = 0.00005f;

        public bool HasShadow { get; set; } = true;

        public bool HasReflection { get; set; } = true;

        public FloorData()
        {
        }

        /// <summary>
        /// other must not be null. Every field is copied.
        /// </summary>
        public FloorData(FloorData other)
        {
            this.Origin = other.Origin;
            this.Normal = other.Normal;
            this.Width = other.Width;
            this.Depth = other.Depth;
            this.Offset = other.Offset;
            this.Separation = other.Separation;
            this.HasShadow = other.HasShadow;
            this.HasReflection = other.HasReflection;
        }

        /// <summary>
        /// Returns a new instance built by the copy constructor, so reassigning a property on the
        /// copy leaves the original's property unchanged.
        /// </summary>
        public FloorData Copy()
        {
            return new FloorData(this);
        }

        public override bool Equals(object obj)
        {
            if (obj is FloorData)
            {
                return Equals((FloorData)obj);
            }

            // A non-FloorData argument, including null, falls through to reference equality
            // inherited from object, which gives false here.
            return base.Equals(obj);
        }

        public static bool operator ==(FloorData first, FloorData second)
        {
            // Two nulls are equal; null and non-null are not.
            if (first is null)
                return (second is null);

            // first is non-null at this point, so a null second is handled by Equals(FloorData),
            // which returns false.
            return first.Equals(second);
        }

        public static bool operator !=(FloorData first, FloorData second)
        {
            return !(first == second);
        }

        public bool Equals(FloorData other)
        {
            if (other is null)
                return false;

            if (object.ReferenceEquals(this, other))
                return true;

            // The float comparisons use float.Equals, which treats two NaN values as equal, unlike
            // the == operator.
            if (Normal.Equals(other.Normal))
            {
                if (Width.Equals(other.Width))
                {
                    if (Depth.Equals(other.Depth))
                    {
                        if (Offset.Equals(other.Offset) && Origin.Equals(other.Origin) && Separation.Equals(other.Separation)
                            && HasShadow == other.HasShadow && HasReflection == other.HasReflection)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Hashes four of the fields Equals compares. They are settable, so changing one on an
        /// instance held as a hash key changes its hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Lets the multiply wrap on overflow instead of throwing in checked builds.
            unchecked
            {
                int hash = 47;

                // Because * binds tighter than ^, each step computes (hash * 53) XOR the field's
                // hash. The first step gives 47 * 53 = 2491 before XOR with Normal's hash.
                hash = hash * 53 ^ Normal.GetHashCode();
                hash = hash * 53 ^ Width.GetHashCode();
                hash = hash * 53 ^ Depth.GetHashCode();
                hash = hash * 53 ^ Offset.GetHashCode();

                return hash;
            }
        }
    }
}
