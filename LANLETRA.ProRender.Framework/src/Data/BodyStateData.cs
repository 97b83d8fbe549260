/*
 * Holds a body's uid, name, parent uid and mesh quality as a mutable record, with equality over
 * those four properties.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class BodyStateData : IEquatable<BodyStateData>
    {
        public BodyStateData() {}

        /// <summary>
        /// Copies all four properties one by one; other must not be null, because its properties
        /// are read directly.
        /// </summary>
        public BodyStateData(BodyStateData other)
        {
            Name = other.Name;
            Uid = other.Uid;
            ParentUid = other.ParentUid;
            MeshQuality = other.MeshQuality;
        }

        /// <summary>
        /// MeshQuality is not assigned here, so it keeps its default value.
        /// </summary>
        public BodyStateData(string uid, string name, string parentUid)
        {
            Uid = uid;
            Name = name;
            ParentUid = parentUid;
        }

        public string Uid { get; set; }

        public string Name { get; set; }

        public MeshQuality MeshQuality { get; set; }

        public string ParentUid { get; set; }

        /// <summary>
        /// Compares all four properties with ordinal string equality. GetHashCode is not overridden
        /// to match.
        /// </summary>
        public bool Equals(BodyStateData other)
        {
            return other != null
                && Uid == other.Uid
                && MeshQuality == other.MeshQuality
                && ParentUid == other.ParentUid
                && Name == other.Name;
        }
    }
}
