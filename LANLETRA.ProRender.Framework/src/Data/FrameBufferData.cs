using System;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents a frame buffer.
    /// </summary>
    public class FrameBufferData : IEquatable<FrameBufferData>
    {
        /// <summary>
        /// Gets a value indicating the type of this data.
        /// </summary>
        public FrameBufferType Type { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance will be resolved.
        /// </summary>
        public bool RequiresResolve { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not a custom mapped curve or normalization being applied.
        /// </summary>
        public bool NormalizeOnly { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="FrameBufferData"/> class.
        /// </summary>
        [JsonConstructor]
        public FrameBufferData(FrameBufferType type, bool requiresResolve = false, bool normalizeOnly = true)
        {
            // By default a buffer is not resolved and is normalized only, with no custom curve.
            Type = type;
            RequiresResolve = requiresResolve;
            NormalizeOnly = normalizeOnly;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="FrameBufferData"/> class.
        /// </summary>
        /// <param name="other">The instance to base this instnace of off.</param>
        public FrameBufferData(FrameBufferData other)
        {
            // All members are value types, so this copy is fully independent of the source.
            Type = other.Type;
            RequiresResolve = other.RequiresResolve;
            NormalizeOnly = other.NormalizeOnly;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public FrameBufferData Copy()
        {
            return new FrameBufferData(this);
        }

        /// <summary>
        /// Returns a value indicating whether this instance equals a specified object.
        /// </summary>
        /// <param name="other">A <see cref="FrameBufferData" /> instance.</param>
        /// <returns>true if other is of type <see cref="FrameBufferData"/> and equals the value of this instance; otherwise, false.</returns>
        public bool Equals(FrameBufferData other)
        {
            // Equality covers all three properties, whereas FrameBuffersData.Contains looks at
            // Type alone.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Type == other.Type &&
                   RequiresResolve == other.RequiresResolve &&
                   NormalizeOnly == other.NormalizeOnly;
        }
    }
}
