using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data object for all render quality settings
    /// </summary>
    public class QualityData : IEquatable<QualityData>
    {
        /// <summary>
        /// default for ray bounces in each preset
        /// </summary>
        public static readonly uint[] DefaultMaxRayBounces = { 8, 15, 25 };

        /// <summary>
        /// Mesh qality level
        /// </summary>
        public MeshQuality MeshQuality;
        /// <summary>
        /// Render quality
        /// </summary>
        public RenderQuality RenderQuality;
        /// <summary>
        /// Maximum ray bounce count
        /// </summary>
        public uint MaxRayBounces;
        /// <summary>
        /// Ray epsilon
        /// </summary>
        public float RayEpsilon;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public QualityData()
        {
            // The default preset is Medium, and its bounce count is looked up in
            // DefaultMaxRayBounces.
            MeshQuality = MeshQuality.Scene;
            RenderQuality = RenderQuality.Medium;
            // The enum value is used as an index into DefaultMaxRayBounces, so the order of the
            // RenderQuality values must match that array. A value outside 0 to 2 throws
            // IndexOutOfRangeException.
            MaxRayBounces = DefaultMaxRayBounces[(int)RenderQuality];
            // The ray epsilon starts at 0.02.
            RayEpsilon = 2e-2f;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public QualityData(QualityData other)
        {
            // This copies MaxRayBounces as stored and does not look it up again from the preset,
            // so a custom bounce count survives the copy.
            MeshQuality = other.MeshQuality;
            RenderQuality = other.RenderQuality;
            MaxRayBounces = other.MaxRayBounces;
            RayEpsilon = other.RayEpsilon;
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(QualityData other)
        {
            // The float ray epsilon is compared exactly.
            return other != null &&
                   MeshQuality.Equals(other.MeshQuality) &&
                   RenderQuality.Equals(other.RenderQuality) &&
                   MaxRayBounces.Equals(other.MaxRayBounces) &&
                   RayEpsilon.Equals(other.RayEpsilon);
        }

        /// <summary>
        /// Copy method
        /// </summary>
        /// <returns>Copied data</returns>
        public QualityData Copy()
        {
            return new QualityData(this);
        }
    }

    /// <summary>
    /// QualityData changed event data
    /// </summary>
    public class QualityDataChanged
    {
        /// <summary>
        /// QualityData
        /// </summary>
        public QualityData Data { get; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="data">Quality data</param>
        public QualityDataChanged(QualityData data)
        {
            // Keeps the reference it is given; the sender decides whether a handler gets a
            // snapshot.
            Data = data;
        }
    }
}
