/*
 * Wraps one native mesh shape and tracks its scene attachment, material, visibility, transform,
 * motion and dependent instances; a second class holds shapes keyed by Id. A shape is built by
 * CreateMesh, which creates the mesh and, through Initialize, applies transform and material and
 * attaches the shape to the main or prepass scene if it is active. A requested material waits in a
 * pending slot and is attached only while the shape is in a scene, so SetMaterial, AttachToScene
 * and Update all route through UpdateMaterial. RprShapeGroup forwards visibility, transform and
 * motion calls to its shapes and disposes any shape it replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprShape : RprObject
    {
        public int Id { get; protected set; }
        public string GroupId { get; protected set; }
        public uint ObjectId { get; protected set; }
        public string Name { get; private set; }
        /// <summary>
        /// IsVisible, IsShadowVisible and IsReflectionVisible record the values last passed to
        /// SetVisible. Flags set only through SetVisibilityFlag or SetCastsShadow are not recorded
        /// here.
        /// </summary>
        public bool IsVisible { get; private set; }
        public bool IsShadowVisible { get; private set; }
        public bool IsReflectionVisible { get; private set; }
        public bool HasReference { get; private set; }

        protected IRprContext Context { get; }
        protected RprMaterial Material { get; private set; }
        protected RprUberMaterial AttachedUberMaterial { get; private set; }
        public Matrix Transform { get; private set; } = Matrix.Identity;
        public MotionData Motion { get; private set; } = new MotionData();
        /// <summary>
        /// This value is kept across Update, so an inactive shape stays detached after its mesh is
        /// rebuilt.
        /// </summary>
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Holds the material last requested. It becomes Material only once the shape is attached
        /// to a scene, in UpdateMaterial.
        /// </summary>
        private RprMaterial _pendingMaterial;
        /// <summary>
        /// Set from MeshData.Prepass in Initialize; it selects the scene that Scene returns.
        /// </summary>
        private bool _attachToPrepassScene;
        /// <summary>
        /// AttachToScene and DetachFromScene check this flag, so repeated calls in the same
        /// direction do nothing.
        /// </summary>
        private bool _attachedToScene;
        private IRprMaterials Materials { get; }
        /// <summary>
        /// Holds the instances built on this shape, which are told when it is disposed or rebuilt.
        /// It is a set, so registering the same instance twice keeps one entry.
        /// </summary>
        private HashSet<RprShapeInstance> _instances;
        private IRprScene Scene => _attachToPrepassScene ? Context.PrepassScene : Context.Scene;

        public RprShape(IRprContext context, IRprMaterials materials)
        {
            Context = context;
            Materials = materials;
            _instances = new HashSet<RprShapeInstance>();
        }

        public RprShape(IRprContext context, IRprMaterials materials, MeshData data) : this(context, materials)
        {
            Id = data.Id;
            GroupId = data.GroupId;
            // Dispose hands ObjectId back to the context, and Update does the same before it
            // fetches a new one.
            ObjectId = data.RprId;

            CreateMesh(data);
        }

        /// <summary>
        /// Releases in order: return the object id, unlink the uber material from this shape, tell
        /// instances their base is gone, then leave the scene, before base.Dispose runs.
        /// </summary>
        public override void Dispose()
        {
            Context.ReturnObjectId(ObjectId);

            if (AttachedUberMaterial != null)
            {
                AttachedUberMaterial.DetachFromShape(this);
            }

            foreach (var instance in _instances)
            {
                instance.BaseShapeDisposed();
            }

            // Detaching uses the current prepass flag, so the shape leaves the same scene that
            // Initialize chose.
            DetachFromScene();

            base.Dispose();
        }

        /// <summary>
        /// Rebuilds the native mesh in place. Id, GroupId, IsActive, the pending material and the
        /// instances carry over, while ObjectId is replaced with a fresh one from the context.
        /// Instances receive BaseShapeDisposed from Dispose and then BaseShapeUpdated once the new
        /// mesh exists.
        /// </summary>
        public void Update(MeshData data)
        {
            Dispose();
            // Clearing Material lets UpdateMaterial attach the pending material to the new handle.
            // Without this, UpdateMaterial would return early whenever the pending material equals
            // the old Material.
            Material = null;

            ObjectId = Context.GetObjectId();
            CreateMesh(data);

            foreach (var instance in _instances)
            {
                instance.BaseShapeUpdated();
            }
        }

        public void SetActive(bool active)
        {
            IsActive = active;

            if (active)
            {
                AttachToScene();
            }
            else
            {
                DetachFromScene();
            }
        }

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
            Rpr.ShapeSetVisibility(Ptr, visible);
        }

        public void SetVisible(bool visible, bool shadowVisible, bool reflectionVisible)
        {
            IsShadowVisible = shadowVisible;
            IsReflectionVisible = reflectionVisible;

            SetVisible(visible);
            SetVisibilityFlag(Rpr.ShapeInfo.VISIBILITY_SHADOW, shadowVisible);
            SetVisibilityFlag(Rpr.ShapeInfo.VISIBILITY_REFLECTION, reflectionVisible);
        }

        public void SetVisibilityFlag(Rpr.ShapeInfo flag, bool visible)
        {
            Rpr.ShapeSetVisibilityFlag(Ptr, flag, visible);
        }

        /// <summary>
        /// A null transform is ignored, and the previous Transform is kept.
        /// </summary>
        public void SetTransform(Matrix transform)
        {
            if (transform == null)
            {
                return;
            }

            Transform = transform;
            Rpr.ShapeSetTransform(Ptr, true, transform);
        }

        /// <summary>
        /// Null is ignored. Linear and angular motion come from the clamped form of the data, scale
        /// motion comes from GetScaleMotion, and all three are written on every call.
        /// </summary>
        public void SetMotion(MotionData motion)
        {
            if (motion == null)
            {
                return;
            }

            Motion = motion;
            motion.GetClampedMotion(out var linearMotion, out var angularMotionAxis,
                                    out var angularMotionValue, 0);
            Rpr.ShapeSetLinearMotion(Ptr, linearMotion.X, linearMotion.Y, linearMotion.Z);
            Rpr.ShapeSetAngularMotion(Ptr, angularMotionAxis.X, angularMotionAxis.Y, angularMotionAxis.Z, angularMotionValue);
            
            var scaleMotion = motion.GetScaleMotion();
            Rpr.ShapeSetScaleMotion(Ptr, scaleMotion.X, scaleMotion.Y, scaleMotion.Z);
        }

        public void SetMaterial(MaterialData data)
        {
            if (data == null)
            {
                return;
            }

            // The materials service resolves the data for this shape, and the result takes effect
            // only once the shape is in a scene.
            _pendingMaterial = Materials.GetMaterial(data, this);
            UpdateMaterial();
        }

        /// <summary>
        /// Returns false for null or for the material already pending, and true otherwise, even
        /// when attachment waits because the shape is not yet in a scene.
        /// </summary>
        public bool SetMaterial(RprMaterial material)
        {
            if (material == null || material == _pendingMaterial)
            {
                return false;
            }

            _pendingMaterial = material;
            UpdateMaterial();
            return true;
        }

        public void SetShadowCatcher(bool isShadowCatcher)
        {
            Rpr.ShapeSetShadowCatcher(Ptr, isShadowCatcher);
        }

        public void SetReflectionCatcher(bool isReflectionCatcher)
        {
            Rpr.ShapeSetReflectionCatcher(Ptr, isReflectionCatcher);
        }

        /// <summary>
        /// Sets the same shadow flag as the shadow argument of SetVisible but does not update
        /// IsShadowVisible.
        /// </summary>
        public void SetCastsShadow(bool castsShadow)
        {
            SetVisibilityFlag(Rpr.ShapeInfo.VISIBILITY_SHADOW, castsShadow);
        }

        public void SetSpecularVisibility(bool isVisibleInSpecular)
        {
            Rpr.ShapeSetVisibilityInSpecular(Ptr, isVisibleInSpecular);
        }

        /// <summary>
        /// Only records the uber material, which Dispose uses to unlink this shape from it.
        /// </summary>
        public void AttachUberMaterial(RprUberMaterial material)
        {
            AttachedUberMaterial = material;
        }

        public void DetachUberMaterial()
        {
            AttachedUberMaterial = null;
        }

        public void SetDisplacementMaterial(RprMaterialNode material)
        {
            // A null node is sent as IntPtr.Zero, and SetVolumeMaterial does the same.
            Rpr.ShapeSetDisplacementMaterial(Ptr, material != null ? material.Ptr : IntPtr.Zero);
        }

        public void SetVolumeMaterial(RprMaterialNode material)
        {
            Rpr.ShapeSetVolumeMaterial(Ptr, material != null ? material.Ptr : IntPtr.Zero);
        }

        /// <summary>
        /// An empty hook that subclasses may override; nothing in this class calls it.
        /// </summary>
        public virtual void MaterialChanged()
        {
        }

        public void RegisterInstance(RprShapeInstance instance)
        {
            // HasReference becomes true as soon as any registered instance is a reference.
            if (instance.IsReference)
            {
                HasReference = true;
            }
            _instances.Add(instance);
        }

        public void UnregisterInstance(RprShapeInstance instance)
        {
            if (instance.IsReference)
            {
                HasReference = false;
            }
            _instances.Remove(instance);
        }

        /// <summary>
        /// Reads the mesh back from the native object in two passes. First each array is queried
        /// with a zero size and a null buffer to learn its byte size, then arrays of that length
        /// are pinned and filled.
        /// </summary>
        public MeshData GetMesh()
        {
            Rpr.MeshGetInfo(Ptr, Rpr.Mesh.VERTEX_ARRAY, 0, IntPtr.Zero, out var vertexSize);
            // Sizes are in bytes, so each is divided by its element size. For a quad, 48 bytes of
            // positions give 12 floats, and vertexCount / 3 below gives 4 vertices.
            long vertexCount = vertexSize / sizeof(float);

            Rpr.MeshGetInfo(Ptr, Rpr.Mesh.NORMAL_ARRAY, 0, IntPtr.Zero, out var normalSize);
            long normalCount = normalSize / sizeof(float);

            Rpr.MeshGetInfo(Ptr, Rpr.Mesh.UV_ARRAY, 0, IntPtr.Zero, out var uvSize);
            long uvCount = uvSize / sizeof(float);

            Rpr.MeshGetInfo(Ptr, Rpr.Mesh.VERTEX_INDEX_ARRAY, 0, IntPtr.Zero, out var indexSize);
            long indexCount = indexSize / sizeof(int);

            // One polygon count is read, into a single long.
            var faceCounts = new long[1];
            var vertexPositions = new float[vertexCount];
            var vertexNormals = new float[normalCount];
            var vertexUvs = new float[uvCount];
            var vertexIndices = new int[indexCount];
            var transformValues = new float[16];

            const int faceCountSize = 1 * sizeof(long);
            long transformSize = 16 * sizeof(float);

            long countSizeReturn = faceCountSize;

            unsafe
            {
                fixed (long* count = &faceCounts[0])
                {
                    Rpr.MeshGetInfo(Ptr, Rpr.Mesh.POLYGON_COUNT, countSizeReturn, (IntPtr)count, out countSizeReturn);
                }

                // Under fixed, an empty array pins as a null pointer, so a zero-size array passes
                // a null buffer with size 0.
                fixed (float* p = vertexPositions)
                {
                    Rpr.MeshGetInfo(Ptr, Rpr.Mesh.VERTEX_ARRAY, vertexSize, (IntPtr)p, out vertexSize);
                }

                fixed (float* n = vertexNormals)
                {
                    Rpr.MeshGetInfo(Ptr, Rpr.Mesh.NORMAL_ARRAY, normalSize, (IntPtr)n, out normalSize);
                }

                fixed (float* u = vertexUvs)
                {
                    Rpr.MeshGetInfo(Ptr, Rpr.Mesh.UV_ARRAY, uvSize, (IntPtr)u, out uvSize);
                }

                fixed (int* i = vertexIndices)
                {
                    Rpr.MeshGetInfo(Ptr, Rpr.Mesh.VERTEX_INDEX_ARRAY, indexSize, (IntPtr)i, out indexSize);
                }

                fixed (float* t = &transformValues[0])
                {
                    Rpr.ShapeGetInfo(Ptr, Rpr.ShapeInfo.TRANSFORM, transformSize, (IntPtr)t, out transformSize);
                }
            }

            // The result is tagged MeshDataType.Light, so a shape created from it is hidden by
            // Initialize and gets no transform, material or object group id along that path.
            return new MeshData(0, 0, null, null, MeshDataType.Light,
                                null, false,
                                vertexPositions, vertexNormals, vertexUvs, vertexIndices,
                                0, (int)vertexCount / 3, (int)faceCounts[0], 0,
                                new Matrix(transformValues));
        }

        /// <summary>
        /// Creates the native mesh from triangle data, stores the handle in _ptr, and runs
        /// Initialize unless initialize is false.
        /// </summary>
        protected void CreateMesh(MeshData data, bool initialize = true)
        {
            int positionsCount = data.VertexCount;
            var vertices = data.Vertices;
            var normals = data.Normals;
            var uvs = data.Uvs;
            var indices = data.Indices;

            // Without UVs, both the UV array and the index list used for UVs are dropped.
            // Positions and normals still index through data.Indices.
            if (uvs == null || uvs.Length == 0)
            {
                uvs = null;
                indices = null;
            }

            // Every face is a triangle: a FaceCount of 2 gives per-face counts {3, 3}.
            var vertexCountPerFace = Enumerable.Repeat(3, data.FaceCount).ToArray();

            // Normals and UVs are passed positionsCount as their count, so each has one entry per
            // position. The strides are 3 floats, 3 floats and 2 floats, and the indices are plain
            // ints.
            Rpr.ContextCreateMesh(Context.Ptr, vertices, positionsCount, 3 * sizeof(float), normals, positionsCount, 3 * sizeof(float),
                                  uvs, positionsCount, 2 * sizeof(float), data.Indices, 1 * sizeof(int), data.Indices, 1 * sizeof(int), indices, 1 * sizeof(int),
                                  vertexCountPerFace, data.FaceCount, out _ptr);

            if (initialize)
            {
                Initialize(data);
            }
        }

        protected void AddVector3(List<float> list, Vector3 v)
        {
            AddVector3(list, v.X, v.Y, v.Z);
        }

        protected void AddVector3(List<float> list, float x, float y, float z)
        {
            list.Add(x);
            list.Add(y);
            list.Add(z);
        }

        private void Initialize(MeshData data)
        {
            // If mesh creation left a zero handle, nothing is configured or attached.
            if (Ptr == IntPtr.Zero)
            {
                return;
            }

            // Light meshes are only hidden. Transform, material and object group id are applied to
            // all other types.
            if (data.Type == MeshDataType.Light)
            {
                SetVisible(false);
            }
            else
            {
                SetTransform(data.Transform);
                SetMaterial(data.Material);

                // An ObjectId of 0 skips the group id. Quads never set ObjectId, so they keep 0.
                if (ObjectId > 0)
                {
                    Rpr.ShapeSetObjectGroupID(Ptr, ObjectId);
                }
            }

            // The prepass choice is set before attaching, so Scene resolves to the intended scene.
            _attachToPrepassScene = data.Prepass;
            if (IsActive)
            {
                AttachToScene();
            }
        }

        protected void AttachToScene()
        {
            // Returns if the shape is already attached or no scene is available, and a later call
            // can attach once a scene exists.
            if (_attachedToScene || Scene == null)
            {
                return;
            }

            Scene.AttachShape(this);
            _attachedToScene = true;

            // Attaching applies any material that was requested while the shape was out of a
            // scene.
            UpdateMaterial();
        }

        protected void DetachFromScene()
        {
            if (!_attachedToScene || Scene == null)
            {
                return;
            }

            Scene.DetachShape(this);
            _attachedToScene = false;
        }

        /// <summary>
        /// Virtual so that subclasses can change how Material is bound. The base version binds it
        /// with AttachToShape when it is present.
        /// </summary>
        protected virtual void AttachMaterial()
        {
            if (Material == null)
            {
                return;
            }

            Material.AttachToShape(this);
        }

        private void UpdateMaterial()
        {
            // A material change waits until the shape is in a scene, and requesting the current
            // material again does nothing.
            if (!_attachedToScene || _pendingMaterial == null || _pendingMaterial == Material)
            {
                return;
            }

            // The old material is unlinked before the new one is attached, so this path links the
            // shape to only one Material at a time.
            if (Material != null)
            {
                Material.DetachFromShape(this);
            }

            Material = _pendingMaterial;
            AttachMaterial();
        }
    }

    /// <summary>
    /// Holds shapes keyed by their Id, disposes them when they are replaced and when the group is
    /// disposed, and forwards group-wide settings to each shape.
    /// </summary>
    public class RprShapeGroup : IDisposable
    {
        public string Id { get; }
        private Dictionary<int, RprShape> _shapes;

        public RprShapeGroup(string id)
        {
            Id = id;
            _shapes = new Dictionary<int, RprShape>();
        }

        public void Dispose()
        {
            foreach (var pair in _shapes)
            {
                pair.Value.Dispose();
            }
            _shapes.Clear();
        }

        public void Add(RprShape shape)
        {
            // A shape already stored under the same Id is disposed before the new one takes its
            // place.
            var previousShape = GetShape(shape.Id);
            if (previousShape != null)
            {
                previousShape.Dispose();
            }

            _shapes[shape.Id] = shape;
        }

        public void SetVisible(bool visible)
        {
            foreach (var pair in _shapes)
            {
                pair.Value.SetVisible(visible);
            }
        }

        public void SetVisible(bool visible, bool shadowVisible, bool reflectionVisible)
        {
            foreach (var pair in _shapes)
            {
                pair.Value.SetVisible(visible, shadowVisible, reflectionVisible);
            }
        }

        public void SetMaterial(int shapeId, MaterialData data)
        {
            var shape = GetShape(shapeId);
            if (shape == null)
            {
                return;
            }

            shape.SetMaterial(data);
        }

        public void SetTransform(Matrix transform, ProjectorData? projectorData)
        {
            foreach (var pair in _shapes)
            {
                pair.Value.SetTransform(transform);
            }
        }

        public void SetMotion(MotionData motion)
        {
            foreach (var pair in _shapes)
            {
                pair.Value.SetMotion(motion);
            }
        }

        /// <summary>
        /// The longest edge the group's mesh approximation may have; it is only recorded here.
        /// </summary>
        public float MaxEdgeLength { get; private set; }

        public void SetApprox(float maxEdgeLength)
        {
            MaxEdgeLength = maxEdgeLength;
        }

        /// <summary>
        /// Returns null for an unknown shape Id.
        /// </summary>
        public MeshData GetMesh(int shapeId)
        {
            var shape = GetShape(shapeId);
            if (shape == null)
            {
                return null;
            }
            return shape.GetMesh();
        }

        /// <summary>
        /// Reads every shape back from native memory, in dictionary enumeration order.
        /// </summary>
        public List<MeshData> GetMeshes()
        {
            var meshes = new List<MeshData>();

            foreach (var pair in _shapes)
            {
                meshes.Add(pair.Value.GetMesh());
            }

            return meshes;
        }

        /// <summary>
        /// A missing id yields null because TryGetValue leaves the out value at its default, and a
        /// call without an argument looks up Id 0.
        /// </summary>
        public RprShape GetShape(int id = default(int))
        {
            _shapes.TryGetValue(id, out var shape);
            return shape;
        }
    }
}
