namespace LANLETRA.ProRender.Framework.Data
{
    using System;

    /// <summary>
    /// Data object for texture compression, etc.
    /// </summary>
    public class RenderData : IEquatable<RenderData>
    {
        /// <summary>
        /// Use texture compression?
        /// </summary>
        public bool TextureCompressionEnabled;

        /// <summary>
        /// Gets or sets the minimum material roughness.
        /// </summary>
        /// <value>
        /// The minimum material roughness.
        /// </value>
        public float MinMaterialRoughness;


        /// <summary>
        /// Initialization constructor
        /// </summary>
        public RenderData()
        {
        }
        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public RenderData(RenderData other)
        {
            // Copies both fields; the class holds nothing else, so this is a full copy.
            TextureCompressionEnabled = other.TextureCompressionEnabled;
            MinMaterialRoughness = other.MinMaterialRoughness;
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(RenderData other)
        {
            // The float roughness is compared exactly, so a value that has been through a text
            // round trip can compare unequal.
            return other != null &&
                   TextureCompressionEnabled == other.TextureCompressionEnabled &&
                   MinMaterialRoughness == other.MinMaterialRoughness;
        }

        /// <summary>
        /// Copy method
        /// </summary>
        /// <returns>Copied data</returns>
        public RenderData Copy()
        {
            // The copy is independent because both fields are value types.
            return new RenderData(this);
        }
    }

    /// <summary>
    /// RenderData changed event data
    /// </summary>
    public class RenderDataChanged
    {
        /// <summary>
        /// RenderData
        /// </summary>
        public RenderData Data { get; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="data">RenderData</param>
        public RenderDataChanged(RenderData data)
        {
            // Keeps the reference it is given; the sender decides whether a handler gets a
            // snapshot.
            Data = data;
        }
    }
}
