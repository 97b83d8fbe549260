/*
 * Represents a shape that reuses a base shape's mesh in one of three ways. It can be a native
 * instance of the base shape, a full mesh copy when the attached material is not
 * instance-compatible, or a reference that shares the base shape's own pointer when the base
 * shape's HasReference was false at construction. The object registers with its base shape, which
 * can later call BaseShapeUpdated or BaseShapeDisposed. When a material change moves the required
 * kind, Recreate disposes the native object and takes a new object id. It then rebuilds the object
 * and restores its active state, visibility, transform, motion and material.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using Rpr = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprShapeInstance : RprShape
    {
        private enum InstanceType { Instance, Copy, Reference };

        public bool IsReference { get; }

        private InstanceType Type { get; set; }
        /// <summary>
        /// Reference always wins when IsReference is set. Otherwise an attached material chooses
        /// Instance or Copy, and with no material the current Type is kept, which starts as
        /// Instance because that is the enum's first value.
        /// </summary>
        private InstanceType RequiredType
        {
            get
            {
                if (IsReference)
                    return InstanceType.Reference;
                if (Material != null)
                    return Material.IsInstanceCompatible ? InstanceType.Instance : InstanceType.Copy;
                return Type;
            }
        }

        private RprShape _baseShape;

        public RprShapeInstance(IRprContext context, IRprMaterials materials, RprShape baseShape, MeshData data) : base(context, materials)
        {
            Id = data.Id;
            GroupId = data.GroupId;
            ObjectId = data.RprId;
            // IsReference is fixed here and never changes afterwards, so a reference stays a
            // reference.
            IsReference = !baseShape.HasReference;
            
            _baseShape = baseShape;
            baseShape.RegisterInstance(this);

            Create();
        }

        public override void Dispose()
        {
            _baseShape.UnregisterInstance(this);
            DisposeInstance();
        }

        public void DisposeInstance()
        {
            // A reference does not dispose the shared native shape. It returns its object id,
            // hides the base shape if that still has a pointer, and clears only its own pointer;
            // the other kinds dispose through RprShape.
            if (IsReference)
            {
                Context.ReturnObjectId(ObjectId);
                if (_baseShape.Ptr != System.IntPtr.Zero)
                    _baseShape.SetVisible(false);
                _ptr = System.IntPtr.Zero;
            }
            else
            {
                base.Dispose();
            }
        }

        public void BaseShapeUpdated()
        {
            Recreate();
        }

        public void BaseShapeDisposed()
        {
            // Only a reference detaches its material, because it shares the base shape's pointer;
            // instances and copies are left untouched.
            if (IsReference)
            {
                if (AttachedUberMaterial != null)
                    AttachedUberMaterial.DetachFromShape(this);
            }
        }

        public override void MaterialChanged()
        {
            base.MaterialChanged();
            Update();
        }

        protected override void AttachMaterial()
        {
            base.AttachMaterial();
            Update();
        }

        private void Update()
        {
            // Recreates only when the kind changes, e.g. when a new material is not
            // instance-compatible, which moves Instance to Copy.
            if (Type != RequiredType)
                Recreate();
        }

        private void Reset()
        {
            DisposeInstance();
            ObjectId = Context.GetObjectId();
        }

        private void Recreate()
        {
            // Reset runs first so the old native object is released before Create overwrites _ptr.
            // The stored state is then pushed onto the new object, and AttachMaterial calls
            // Update, which compares Type with RequiredType again.
            Reset();

            Create();

            SetActive(IsActive);
            SetVisible(IsVisible, IsShadowVisible, IsReflectionVisible);
            SetTransform(Transform);
            SetMotion(Motion);
            AttachMaterial();
        }

        private void Create()
        {
            switch (RequiredType)
            {
                case InstanceType.Instance:
                    Rpr.ContextCreateInstance(Context.Ptr, _baseShape.Ptr, out _ptr);
                    break;

                case InstanceType.Copy:
                    CreateMesh(_baseShape.GetMesh(), false);
                    break;

                case InstanceType.Reference:
                    _ptr = _baseShape.Ptr;
                    break;
            }

            // Records which kind was built, so Update can detect when a rebuild is needed.
            Type = RequiredType;

            // The object group id is set only for positive ids.
            if (ObjectId > 0)
                Rpr.ShapeSetObjectGroupID(Ptr, ObjectId);
            AttachToScene();
        }
    }
}
