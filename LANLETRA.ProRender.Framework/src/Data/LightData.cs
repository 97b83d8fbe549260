using System;
using Color = LANLETRA.ProRender.Framework.Maths.Color;
using Matrix = LANLETRA.ProRender.Framework.Maths.Matrix;
using Vector2 = LANLETRA.ProRender.Framework.Maths.Vector2;
using Vector3 = LANLETRA.ProRender.Framework.Maths.Vector3;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Class to store light data (from an entire material, to a light or a texture on the material)
    /// </summary>
    public class LightData : IEquatable<LightData>
    {
        /// <summary>
        /// Type of light
        /// </summary>
        public LightType Type { get; set; }

        /// <summary>
        /// Intensity of the light (despite the name)
        /// </summary>
        public float Intensity { get; set; } = 1.0f;

        /// <summary>
        /// Identifier of the light
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Position of the light
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        /// Inner angle of a spot light, in radians
        /// </summary>
        public float SpotAngleInner { get; set; }

        /// <summary>
        /// Outer angle of a spot light, in radians
        /// </summary>
        public float SpotAngleOuter { get; set; }

        /// <summary>
        /// Color of the light
        /// </summary>
        public Color Color { get; set; } = Color.White;

        /// <summary>
        /// Radius of the light
        /// </summary>
        public float Radius { get; set; }

        /// <summary>
        /// Size of the area light
        /// </summary>
        public Vector2 Size { get; set; }

        /// <summary>
        /// Direction of a spot or directional or IES light
        /// </summary>
        public Vector3 Direction { get; set; }

        /// <summary>
        /// Transform of an IES light
        /// </summary>
        public Matrix Transform { get; set; }

        /// <summary>
        /// Determines if IES light is reevaluated when view changes
        /// </summary>
        public bool IsVisible { get; set; }

        /// <summary>
        /// Data of an IES light
        /// </summary>
        public string IesData { get; set; }

        /// <summary>
        /// Size data of an IES light
        /// </summary>
        public int IesSize { get; set; } = 1024;

        /// <summary>
        /// This parameterless constructor must be declared because the copy constructor exists.
        /// Object initializers such as new LightData { ... } depend on it.
        /// </summary>
        public LightData()
        {
        }

        /// <summary>
        /// Other must not be null, or the first read throws NullReferenceException. Transform is
        /// assigned by reference, so the copy and the source refer to the same matrix object.
        /// </summary>
        public LightData(LightData other)
        {
            Type = other.Type;
            Intensity = other.Intensity;
            Position = other.Position;
            Color = other.Color;
            SpotAngleInner = other.SpotAngleInner;
            SpotAngleOuter = other.SpotAngleOuter;
            Radius = other.Radius;
            Size = other.Size;
            Direction = other.Direction;
            Transform = other.Transform;
            Id = other.Id;
            IsVisible = other.IsVisible;
            IesData = other.IesData;
            IesSize = other.IesSize;
        }

        /// <summary>
        /// Overridden Object equality, returns whether or not the 'other' object is the same as this one.
        /// NOTE: Because the object parameter is generic, this method will do more checks but in general you want
        /// to use the specific implementation like Equals(LightData) instead.
        /// </summary>
        /// <param name="obj">Object parameter that should be a LightData to compare against this one.</param>
        /// <returns>Whether or not obj is the same as this LightData</returns>
        public override bool Equals(object obj)
        {
            if (obj is LightData)
            {
                return this.Equals((LightData)obj);
            }

            // The argument is not a LightData here, so reference equality is false for it, and for
            // null.
            return base.Equals(obj);
        }

        public static bool operator ==(LightData first, LightData second)
        {
            // The cast to object keeps this null test from re-entering the operator.
            if ((object)first == null)
            {
                return (object)second == null;
            }
            return first.Equals(second);
        }

        public static bool operator !=(LightData first, LightData second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Describes if this light data is considered equal to 'other'.
        /// </summary>
        /// <param name="other">The other LightData to compare to this one.</param>
        /// <returns>If the two light datas are considered equal.</returns>
        public bool Equals(LightData other)
        {
            // Position, Direction, Color and the float fields are compared with a tolerance.
            // Transform, Size, IesData and IesSize must match exactly, and Id is not compared at
            // all. The == here recurses only once, through other.Equals(null).
            if (other == null)
            {
                return false;
            }
            else if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Uses Color.NearlyEquals instead of Equals because roundf can slightly alter the value, causing a mismatch.
            return this.Type == other.Type &&
                this.IsVisible == other.IsVisible &&
                Color.NearlyEquals(this.Color, other.Color) &&
                Vector3.NearlyEquals(this.Position, other.Position) &&
                Vector3.NearlyEquals(this.Direction, other.Direction) &&
                object.Equals(this.Transform, other.Transform) &&
                this.SpotAngleInner.IsEqual(other.SpotAngleInner) &&
                this.SpotAngleOuter.IsEqual(other.SpotAngleOuter) &&
                this.Radius.IsEqual(other.Radius) &&
                object.Equals(this.Size, other.Size) &&
                this.Intensity.IsEqual(other.Intensity) &&
                this.IesData == other.IesData &&
                this.IesSize == other.IesSize;
        }

        /// <summary>
        /// Unity prefers if you override the GetHashCode when you override equals
        /// </summary>
        public override int GetHashCode()
        {
            // 47 and 53 are chosen because the're prime numbers
            int hash = 47;
            // Unchecked lets the multiplications wrap. Each step is (hash * 53) ^ value, and null
            // reference fields are skipped.
            unchecked
            {
                hash = hash * 53 ^ this.Intensity.GetHashCode();
                hash = hash * 53 ^ this.Position.GetHashCode();
                hash = hash * 53 ^ this.Color.GetHashCode();
                hash = hash * 53 ^ this.SpotAngleInner.GetHashCode();
                hash = hash * 53 ^ this.SpotAngleOuter.GetHashCode();
                hash = hash * 53 ^ this.Radius.GetHashCode();
                hash = hash * 53 ^ this.Size.GetHashCode();
                hash = hash * 53 ^ this.Direction.GetHashCode();
                hash = hash * 53 ^ this.Type.GetHashCode();
                hash = hash * 53 ^ this.IesSize.GetHashCode();

                if (this.Transform != null)
                {
                    hash = hash * 53 ^ this.Transform.GetHashCode();
                }
                if (this.Id != null)
                {
                    hash = hash * 53 ^ this.Id.GetHashCode();
                }
                if (this.IesData != null)
                {
                    hash = hash * 53 ^ this.IesData.GetHashCode();
                }

                hash = hash * 53 ^ this.IsVisible.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// "Angle" shows only SpotAngleOuter. The IsViewIndependant label carries the IsVisible
        /// value.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                string.Format("{0}, '{1}' Intensity={2} Position={3} Color={4} Angle={5} Direction={6} - IsViewIndependant={7}",
                this.Type,
                this.Id,
                this.Intensity,
                this.Position,
                this.Color,
                this.SpotAngleOuter,
                this.Direction,
                this.IsVisible
                ));
        }
    }
}
