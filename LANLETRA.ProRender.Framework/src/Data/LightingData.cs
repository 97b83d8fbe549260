/*
 * Stores two lighting multipliers, one for the environment and one for emissive surfaces, and both
 * default to 1. Copy and the copy constructor go through the two-value constructor. Equals returns
 * false for null and otherwise compares both doubles exactly.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class LightingData : IEquatable<LightingData>
    {
        public double EnvironmentMultiplier;
        public double EmissiveMultiplier;

        public LightingData()
        {
            EnvironmentMultiplier = 1;
            EmissiveMultiplier = 1;
        }

        public LightingData(double environmentMultiplier, double emissiveMultiplier)
        {
            EnvironmentMultiplier = environmentMultiplier;
            EmissiveMultiplier = emissiveMultiplier;
        }

        public LightingData(LightingData other) : this(other.EnvironmentMultiplier, other.EmissiveMultiplier)
        {}

        public bool Equals(LightingData other)
        {
            if (other == null) return false;

            return EnvironmentMultiplier == other.EnvironmentMultiplier &&
                   EmissiveMultiplier == other.EmissiveMultiplier;
        }

        public LightingData Copy()
        {
            return new LightingData(this);
        }
    }
}
