using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents light sources.
    /// </summary>
    public class LightsData : IEquatable<LightsData>
    {
        /// <summary>
        /// List of lights.
        /// </summary>
        public List<LightData> Lights = new List<LightData>();

        /// <summary>
        /// Creates a new instance of <see cref="LightsData"/>.
        /// </summary>
        public LightsData() { }

        /// <summary>
        /// Creates a new instance of <see cref="LightsData"/>.
        /// </summary>
        /// <param name="other">The other to clone.</param>
        public LightsData(LightsData other)
        {
            // Set copies each light, so the new instance shares no LightData with the source.
            Set(other);
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public LightsData Copy()
        {
            return new LightsData(this);
        }

        /// <summary>
        /// Sets the data using an existing LightsData instance to clone.
        /// </summary>
        /// <param name="other">The other.</param>
        public void Set(LightsData other)
        {
            // Clears the list before copying, so calling Set with this same instance empties it,
            // because the loop then finds nothing.
            Lights.Clear();

            foreach (LightData lightData in other.Lights)
            {
                Lights.Add(new LightData(lightData));
            }
        }

        /// <summary>
        /// Adds a new light to the Lights Data.
        /// </summary>
        /// <param name="light">The light.</param>
        public void AddLight(LightData light)
        {
            // No check for duplicates is made, so two lights may share an Id, unlike
            // FrameBuffersData.Add.
            Lights.Add(light);
        }

        /// <summary>
        /// Clears all lights.
        /// </summary>
        public void Clear()
        {
            Lights.Clear();
        }

        /// <summary>
        /// Gets a value indicating whether a light exists with the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>True if such a light exists, otherwise false.</returns>
        public bool ContainsLight(string name)
        {
            // Compares the Id with the given name using ordinal string equality, which is
            // case-sensitive.
            return Lights.Any(l => l.Id == name);
        }

        /// <summary>
        /// Returns a value indicating whether this instance is equal to a specified object.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>
        ///   <c>true</c> if other refers to an equal value; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(LightsData other)
        {
            if (other == null)
            {
                return false;
            }

            // Lights are compared position by position, so the same lights in a different order
            // count as unequal.
            if (Lights.Count != other.Lights.Count)
            {
                return false;
            }

            for (int i = 0; i < Lights.Count; i++)
            {
                if (!Lights[i].Equals(other.Lights[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
