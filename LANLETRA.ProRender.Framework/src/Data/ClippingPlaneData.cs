using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// A clipping plane that only stores position and normal, and computes distance on demand
    /// </summary>
    public class ClippingPlaneData : IEquatable<ClippingPlaneData>
    {
        public Vector3 Position { get; set; }

        public Vector3 Normal { get; set; }

        /// <summary>
        /// Plane equation n·x + d = 0 with a unit normal. Example: Position (0,2,0) and Normal
        /// (0,5,0) give Distance -2.
        /// </summary>
        public float Distance { get { return -Vector3.Dot(Position, Normal.Normalized); } }

        /// <summary>
        /// To be used when loading make-shift json files, otherwise prefer to use <see cref="ClippingPlaneData(ClippingPlaneData)"/>
        /// </summary>
        public ClippingPlaneData()
        {
            // The default plane passes through the origin, faces +Y and has Distance 0.
            Position = Vector3.Zero;
            Normal = Vector3.YAxis;
        }

        public ClippingPlaneData(ClippingPlaneData other)
        {
            Set(other);
        }

        public void Set(ClippingPlaneData other)
        {
            // other must not be null; unlike BodyTrackerData.Set, there is no null guard.
            Position = other.Position;
            Normal = other.Normal;
        }

        /// <summary>
        /// Only for testing, returns true if all data is the same
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ClippingPlaneData other)
        {
            return other != null && Position == other.Position && Normal == other.Normal;
        }
    }
}
