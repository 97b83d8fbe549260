using LANLETRA.ProRender.Framework.Maths;
using Newtonsoft.Json;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Class to store a <see cref="Feature"/> on a <see cref="Body"/>
    /// </summary>
    public class BodyTrackerData : IEquatable<BodyTrackerData>
    {
        /// <summary>
        /// Unique identifier, no search utility
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Owner <see cref="Body.Uid"/>
        /// </summary>
        public string ParentUid { get; set; }

        /// <summary>
        /// Used for initial matching to see if we can skip the heavy search, must be equal between two <see cref="Feature"/>
        /// <para/>
        /// We don't know what the input will be from bitsdk, so must be a string.
        /// </summary>
        public string PrimaryHeuristic { get; set; }

        /// <summary>
        /// Measure of quality / closeness, must be close to equal between two <see cref="Feature"/>, higher is better
        /// <para/>
        /// We don't know what the input will be from bitsdk, so must be a string.
        /// </summary>
        public string SecondaryHeuristic { get; set; }

        /// <summary>
        /// Legacy API reference.
        /// </summary>
        [JsonProperty("BaseFeatureId")]
        public int LegacyBaseFeatureId { set { PrimaryHeuristic = value.ToString(); } }

        /// <summary>
        /// Legacy API reference.
        /// </summary>
        [JsonProperty("Position")]
        public Vector3 LegacyPosition { set { SecondaryHeuristic = value.ToString(5); } }

        /// <summary>
        /// Newtonsoft.Json can construct instances through this parameterless constructor. The
        /// legacy "BaseFeatureId" and "Position" keys have setters only, so they can be read into
        /// the heuristics but are never written back out.
        /// </summary>
        public BodyTrackerData() { }
        public BodyTrackerData(BodyTrackerData other)
        {
            Set(other);
        }

        public void Set(BodyTrackerData other)
        {
            // A null source leaves every field unchanged, so copying from null produces an
            // instance with all values null.
            if (other == null) return;

            Uid = other.Uid;
            ParentUid = other.ParentUid;
            PrimaryHeuristic = other.PrimaryHeuristic;
            SecondaryHeuristic = other.SecondaryHeuristic;
        }

        public bool ComparePrimaryHeuristic(BodyTrackerData other)
        {
            // Ordinal, case-sensitive match. This instance's PrimaryHeuristic must not be null, or
            // the call throws.
            return PrimaryHeuristic.Equals(other.PrimaryHeuristic);
        }

        public bool CompareSecondaryHeuristic(BodyTrackerData other)
        {
            // Only an exact string match counts, so both sides must format the value identically.
            // SecondaryHeuristic must not be null.
            return SecondaryHeuristic.Equals(other.SecondaryHeuristic);
        }

        /// <summary>
        /// Only for testing, returns true if all data is the same
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(BodyTrackerData other)
        {
            // String == compares by value, and two null fields count as equal.
            return other != null &&
                Uid                 == other.Uid                &&
                ParentUid           == other.ParentUid          &&
                PrimaryHeuristic    == other.PrimaryHeuristic   &&
                SecondaryHeuristic  == other.SecondaryHeuristic;
        }
    }
}
