using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents the floor scene data.
    /// </summary>
    public class FloorSceneData : IEquatable<FloorSceneData>
    {
        /// <summary>
        /// The shadow intensity.
        /// </summary>
        public double ShadowIntensity;

        /// <summary>
        /// The reflection intensity.
        /// </summary>
        public double ReflectionIntensity;

        /// <summary>
        /// The roughness.
        /// </summary>
        public double Roughness;

        /// <summary>
        /// Creates a new instance of the <see cref="FloorSceneData"/> class.
        /// </summary>
        public FloorSceneData()
        {
            // These defaults are what a fresh floor uses until settings are applied: a
            // half-strength shadow, a full-strength reflection and no roughness.
            ShadowIntensity = 0.5;
            ReflectionIntensity = 1.0;
            Roughness = 0.0;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="FloorSceneData"/> class.
        /// </summary>
        /// <param name="other">The <see cref="FloorSceneData"/> instance to clone.</param>
        public FloorSceneData(FloorSceneData other)
        {
            // The fields are doubles, so this copy shares no state with the source; a null source
            // throws a NullReferenceException.
            ShadowIntensity = other.ShadowIntensity;
            ReflectionIntensity = other.ReflectionIntensity;
            Roughness = other.Roughness;
        }

        /// <summary>
        /// Returns a value indicating whether this instance is equal to a specified object.
        /// </summary>
        /// <param name="other">An object to compare to this instance.</param>
        /// <returns>true if other refers to an equal value; otherwise, false.</returns>
        public bool Equals(FloorSceneData other)
        {
            // Uses double.Equals, so two NaN values count as equal here, unlike the == operator.
            return (other != null) &&
                   ShadowIntensity.Equals(other.ShadowIntensity) &&
                   ReflectionIntensity.Equals(other.ReflectionIntensity) &&
                   Roughness.Equals(other.Roughness);
        }

        /// <summary>
        /// Creates a copy of this <see cref="FloorSceneData"/> instance.
        /// </summary>
        /// <returns>The copied instance.</returns>
        public FloorSceneData Copy()
        {
            // The copy is independent, so changing it leaves this instance as it was.
            return new FloorSceneData(this);
        }
    }
}
