/*
 * A flat record of one decal, using float fields, image names, scale, origin and axis vectors.
 * DecalDescriptions collects these records in a list and serializes the whole collection to JSON.
 */
using System.Collections.Generic;

namespace LANLETRA.ProRender.Framework.Data
{
    using Newtonsoft.Json;

    public class DecalDescription
    {
        public string Name;
        public string ColorImage;
        public string MaskImage;
        public string BumpImage;
        public bool UseMaskAlpha;
        public bool InvertMask;
        public bool BumpIsNormal;
        public bool Repeat;
        public float ScaleX;
        public float ScaleY;
        public float OffsetX;
        public float OffsetY;
        public float OriginX;
        public float OriginY;
        public float OriginZ;
        public float ZAxisX;
        public float ZAxisY;
        public float ZAxisZ;
        public float XAxisX;
        public float XAxisY;
        public float XAxisZ;
        public float Threshold;
        public float Opacity;
        public float Reflectivity;
        public float Roughness;
        public float Emissive;
        public float BumpScale;
    }

    /// <summary>
    /// A list wrapper whose ToJson output is an object with one "Decals" array.
    /// </summary>
    public class DecalDescriptions
    {
        public List<DecalDescription> Decals = new List<DecalDescription>();

        public void AddDescription(DecalDescription description)
        {
            // Descriptions are appended in call order, and duplicates are kept.
            Decals.Add(description);
        }

        public string ToJson()
        {
            // Serializes the public fields with Newtonsoft defaults, so each DecalDescription
            // appears as an object of its fields.
            return JsonConvert.SerializeObject(this);
        }
    }
}
