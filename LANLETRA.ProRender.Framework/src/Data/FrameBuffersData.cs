using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents frame buffer data.
    /// </summary>
    public class FrameBuffersData : IEquatable<FrameBuffersData>
    {
        /// <summary>
        /// List of Frame Buffers.
        /// </summary>
        public List<FrameBufferData> FrameBuffers;

        /// <summary>
        /// Creates a new  instance of <see cref="FrameBuffersData"/>.
        /// </summary>
        public FrameBuffersData()
        {
            FrameBuffers = new List<FrameBufferData>();
        }

        /// <summary>
        /// Creates a new instance of <see cref="FrameBuffersData"/>.
        /// </summary>
        /// <param name="other"> The <see cref="FrameBuffersData"/> to clone.</param>
        public FrameBuffersData(FrameBuffersData other) : this()
        {
            // Each buffer is copied, so the new list shares no FrameBufferData instances with the
            // source.
            foreach (FrameBufferData frameBuffer in other.FrameBuffers)
            {
                FrameBuffers.Add(frameBuffer.Copy());
            }
        }

        /// <summary>
        /// Adds frame buffer data to the list.
        /// </summary>
        /// <param name="data">The frame buffer data to add.</param>
        public void Add(FrameBufferData data)
        {
            // Only one buffer per FrameBufferType is kept; a second entry of the same type is
            // dropped silently, even when its flags differ.
            if (Contains(data))
            {
                return;
            }

            // The list keeps the caller's instance itself, not a copy.
            FrameBuffers.Add(data);
        }

        /// <summary>
        /// Returns if the list contains the <see cref="FrameBufferData"/>.
        /// </summary>
        public bool Contains(FrameBufferData data)
        {
            // Matches on Type alone, ignoring RequiresResolve and NormalizeOnly; a null argument
            // throws here.
            return FrameBuffers.Exists((e) => e.Type == data.Type);
        }

        /// <summary>
        /// Clones this instance of the <see cref="FrameBuffersData"/>.
        /// </summary>
        /// <returns>A copy of this <see cref="FrameBuffersData"/> instance.</returns>
        public FrameBuffersData Copy()
        {
            return new FrameBuffersData(this);
        }

        /// <summary>
        /// Returns a value indicating whether this instance is equal to a specified object.
        /// </summary>
        /// <param name="other">An object to compare to this instance.</param>
        /// <returns>true if other refers to an equal value; otherwise, false.</returns>
        public bool Equals(FrameBuffersData other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Order matters: the same buffers in a different order compare unequal.
            int count = FrameBuffers.Count;
            if (count != other.FrameBuffers.Count)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                FrameBufferData myBuffer = FrameBuffers[i];
                FrameBufferData otherBuffer = other.FrameBuffers[i];

                // Compares entries by value through FrameBufferData.Equals, not by reference.
                if (!myBuffer.Equals(otherBuffer))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
