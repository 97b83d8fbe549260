using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data class for meshes.
    /// </summary>
    public class MeshData : IEquatable<MeshData>
    {
        /// <summary>
        /// Every parameter is optional. Every property except RprId is get-only, so this
        /// constructor is the only place to set them. The arrays are stored as passed, not copied,
        /// so later changes the caller makes to them show through.
        /// </summary>
        public MeshData(
            int id = 0,
            uint rprId = 0,
            string groupId = null,
            string name = null,
            MeshDataType type = MeshDataType.BaseMesh,
            string baseMeshId = null,
            bool prepass = false,
            float[] vertices = null,
            float[] normals = null,
            float[] uvs = null,
            int[] indices = null,
            int vertexOffset = 0,
            int vertexCount = 0,
            int faceCount = 0,
            int uvLayers = 0,
            Matrix transform = null,
            MaterialData material = null)
        {
            this.Id = id;
            this.RprId = rprId;
            this.GroupId = groupId;
            this.Name = name;
            this.Type = type;
            this.BaseMeshId = baseMeshId;
            this.Prepass = prepass;
            this.Vertices = vertices;
            this.Normals = normals;
            this.Uvs = uvs;
            this.UvLayers = uvLayers;
            this.VertexOffset = vertexOffset;
            this.VertexCount = vertexCount;
            this.Indices = indices;
            this.FaceCount = faceCount;
            this.Transform = transform;
            this.Material = material;
        }

        /// <summary>
        /// Id of the mesh
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// RPR Id of the mesh, initialized to 0 (invalid)
        /// </summary>
        public uint RprId { get; set; }

        /// <summary>
        /// ID of the group
        /// </summary>
        public string GroupId { get; }

        /// <summary>
        /// Type of the mesh
        /// </summary>
        public MeshDataType Type { get; }

        /// <summary>
        /// ID of the BaseMesh
        /// Applies to mesh instances
        /// </summary>
        public string BaseMeshId { get; }

        /// <summary>
        /// Prepass boolean
        /// </summary>
        public bool Prepass { get; }

        /// <summary>
        /// Array of vertices
        /// </summary>
        public float[] Vertices { get; }

        /// <summary>
        /// Array of normals
        /// </summary>
        public float[] Normals { get; }

        /// <summary>
        /// Array of UVs
        /// </summary>
        public float[] Uvs { get; }

        /// <summary>
        /// Array of indices
        /// </summary>
        public int[] Indices { get; }

        /// <summary>
        /// Offset of the beginning of the vertices belonging to the mesh
        /// </summary>
        public int VertexOffset { get; }

        /// <summary>
        /// Number of vertices
        /// </summary>
        public int VertexCount { get; }

        /// <summary>
        /// Number of faces
        /// </summary>
        public int FaceCount { get; }

        /// <summary>
        /// Number of UV layers
        /// </summary>
        public int UvLayers { get; }

        /// <summary>
        /// Material data of the mesh
        /// </summary>
        public MaterialData Material { get; }

        /// <summary>
        /// Name of the mesh
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Position of the instance relative to the base mesh
        /// Applicable only to mesh instances
        /// </summary>
        public Matrix Transform { get; }

        public override bool Equals(object obj)
        {
            if (obj is MeshData)
            {
                return this.Equals((MeshData)obj);
            }

            // The argument is not a MeshData here, so reference equality is false for it, and for
            // null.
            return base.Equals(obj);
        }

        public static bool operator ==(MeshData first, MeshData second)
        {
            // The cast to object keeps this null test from re-entering the operator.
            if ((object)first == null)
            {
                return (object)second == null;
            }

            return first.Equals(second);
        }

        public static bool operator !=(MeshData first, MeshData second)
        {
            return !(first == second);
        }

        public bool Equals(MeshData other)
        {
            // The arrays are compared through IsNullSafeSequenceEqual rather than by reference.
            // Indices takes no part in equality or the hash. RprId has a setter yet is compared,
            // so assigning it changes equality. Material is compared by its reflection walk over
            // every property.
            return other != null &&
                   this.Id == other.Id &&
                   this.RprId == other.RprId &&
                   object.Equals(this.GroupId, other.GroupId) &&
                   object.Equals(this.Name, other.Name) &&
                   this.Type == other.Type &&
                   object.Equals(this.BaseMeshId, other.BaseMeshId) &&
                   this.Prepass == other.Prepass &&
                   this.Vertices.IsNullSafeSequenceEqual(other.Vertices) &&
                   this.Normals.IsNullSafeSequenceEqual(other.Normals) &&
                   this.Uvs.IsNullSafeSequenceEqual(other.Uvs) &&
                   this.VertexOffset == other.VertexOffset &&
                   this.VertexCount == other.VertexCount &&
                   this.FaceCount == other.FaceCount &&
                   this.UvLayers == other.UvLayers &&
                   object.Equals(this.Transform, other.Transform) &&
                   object.Equals(this.Material, other.Material);
        }

        /// <summary>
        /// Unity prefers if you override the GetHashCode when you override equals
        /// </summary>
        public override int GetHashCode()
        {
            // 47 and 53 are chosen because the're prime numbers
            int hash = 47;
            // Unchecked lets the multiplications wrap. Each step is (hash * 53) ^ value.
            unchecked
            {
                hash = (hash * 53) ^ this.Id.GetHashCode();
                hash = (hash * 53) ^ this.Id.GetHashCode();
                hash = (hash * 53) ^ this.RprId.GetHashCode();
                hash = (hash * 53) ^ this.Type.GetHashCode();
                hash = (hash * 53) ^ this.Prepass.GetHashCode();

                // Null arrays are skipped; only the lengths are hashed, since Equals compares the
                // contents, not the references.
                if (this.Vertices != null)
                {
                    hash = (hash * 53) ^ this.Vertices.Length;
                }
                if (this.Normals != null)
                {
                    hash = (hash * 53) ^ this.Normals.Length;
                }
                if (this.Uvs != null)
                {
                    hash = (hash * 53) ^ this.Uvs.Length;
                }
                if (this.Transform != null)
                {
                    hash = (hash * 53) ^ this.Transform.GetHashCode();
                }

                // Hashing the material runs its reflection walk over every public property, so
                // this is the costly step of the hash.
                if (this.Material != null)
                {
                    hash = (hash * 53) ^ this.Material.GetHashCode();
                }
                hash = (hash * 53) ^ this.UvLayers.GetHashCode();

                if (this.Name != null)
                {
                    hash = (hash * 53) ^ this.Name.GetHashCode();
                }
                if (this.GroupId != null)
                {
                    hash = (hash * 53) ^ this.GroupId.GetHashCode();
                }
                if (this.BaseMeshId != null)
                {
                    hash = (hash * 53) ^ this.BaseMeshId.GetHashCode();
                }
            }
            return hash;
        }
    }
}
