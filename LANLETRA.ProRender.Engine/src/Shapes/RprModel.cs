/*
 * Queues scene edits and applies them to shape groups in one pass. Callers queue meshes or record
 * group changes (delete, visibility, material, transform, motion) under the base Lock. Each call
 * either requests an apply through Changed, or, between BeginUpdate and EndUpdate, leaves that
 * request to EndUpdate. When Apply runs, ApplyChanges deletes groups first, then builds queued
 * meshes into RprShape or RprShapeInstance objects under _meshLock. It then applies the remaining
 * change kinds in a fixed order and clears them. Groups are keyed by string id and are created
 * when their first mesh is built.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Shapes
{
    /// <summary>
    /// Pending edits are kept in one list per kind, so ApplyChanges can apply the kinds in its own
    /// order rather than in arrival order. Several edits to the same group all stay and are applied
    /// in list order. Modified is true after any Add until Clear.
    /// </summary>
    public class RprModelChanges
    {
        public List<ShapeGroupVisibilityChange> ShapeGroupVisibilityChanges { get; }
        public List<ShapeMaterialChange> ShapeMaterialChanges { get; }
        public List<ShapeGroupTransformChange> ShapeGroupTransformChanges { get; }
        public List<ShapeGroupMotionChange> ShapeGroupMotionChanges { get; }
        public List<DeleteShapeGroupChange> DeleteShapeGroupChanges { get; }

        public bool Modified { get; private set; }

        public RprModelChanges()
        {
            ShapeGroupVisibilityChanges = new List<ShapeGroupVisibilityChange>();
            ShapeMaterialChanges = new List<ShapeMaterialChange>();
            ShapeGroupTransformChanges = new List<ShapeGroupTransformChange>();
            ShapeGroupMotionChanges = new List<ShapeGroupMotionChange>();
            DeleteShapeGroupChanges = new List<DeleteShapeGroupChange>();
        }

        public void Add(ShapeGroupVisibilityChange change)
        {
            ShapeGroupVisibilityChanges.Add(change);
            Modified = true;
        }

        public void Add(ShapeMaterialChange change)
        {
            ShapeMaterialChanges.Add(change);
            Modified = true;
        }

        public void Add(ShapeGroupTransformChange change)
        {
            ShapeGroupTransformChanges.Add(change);
            Modified = true;
        }

        public void Add(ShapeGroupMotionChange change)
        {
            ShapeGroupMotionChanges.Add(change);
            Modified = true;
        }

        public void Add(DeleteShapeGroupChange change)
        {
            DeleteShapeGroupChanges.Add(change);
            Modified = true;
        }

        public void Clear()
        {
            ShapeGroupVisibilityChanges.Clear();
            ShapeMaterialChanges.Clear();
            ShapeGroupTransformChanges.Clear();
            ShapeGroupMotionChanges.Clear();
            DeleteShapeGroupChanges.Clear();
            Modified = false;
        }
    }

    public class ShapeGroupVisibilityChange
    {
        public string GroupId { get; }
        public bool Visible { get; }
        public bool ShadowVisible { get; }
        public bool ReflectionVisible { get; }

        /// <summary>
        /// Shadow and reflection visibility take the same value as visible.
        /// </summary>
        public ShapeGroupVisibilityChange(string groupId, bool visible)
        {
            GroupId = groupId;
            Visible = visible;
            ShadowVisible = visible;
            ReflectionVisible = visible;
        }

        /// <summary>
        /// Chains to the two-argument constructor, then overwrites the shadow and reflection flags
        /// with their own values.
        /// </summary>
        public ShapeGroupVisibilityChange(string groupId, bool visible, bool shadowVisible, bool reflectionVisible)
            : this(groupId, visible)
        {
            ShadowVisible = shadowVisible;
            ReflectionVisible = reflectionVisible;
        }
    }

    public class ShapeMaterialChange
    {
        public string GroupId { get; }
        public int ShapeId { get; }
        public MaterialData Data { get; }

        public ShapeMaterialChange(string groupId, int shapeId, MaterialData data)
        {
            GroupId = groupId;
            ShapeId = shapeId;
            Data = data;
        }
    }

    public class ShapeGroupTransformChange
    {
        public string GroupId { get; }
        public LANLETRA.ProRender.Framework.Maths.Matrix Transform { get; }
        public ProjectorData? ProjectorData { get; set; }

        public ShapeGroupTransformChange(string groupId, Matrix transform, ProjectorData? projectorData)
        {
            GroupId = groupId;
            Transform = transform;
            ProjectorData = projectorData;
        }
    }

    public class ShapeGroupMotionChange
    {
        public string GroupId { get; }
        public LANLETRA.ProRender.Framework.Data.MotionData Motion { get; }

        public ShapeGroupMotionChange(string groupId, MotionData motion)
        {
            GroupId = groupId;
            Motion = motion;
        }
    }

    public class DeleteShapeGroupChange
    {
        public string GroupId { get; }

        public DeleteShapeGroupChange(string groupId)
        {
            GroupId = groupId;
        }
    }

    public class RprModel : RprSystem
    {
        /// <summary>
        /// Live shape groups by id. AddMeshShape adds a group when its first mesh is built;
        /// deletions and ResetModel remove groups.
        /// </summary>
        private readonly Dictionary<string, RprShapeGroup> _shapeGroups;
        /// <summary>
        /// Meshes waiting to be built. The list is guarded by Lock and drained front first by
        /// AddMeshes.
        /// </summary>
        private readonly List<MeshData> _addMeshes;

        private RprModelChanges _changes;

        /// <summary>
        /// True between BeginUpdate and EndUpdate. While it is set, DeleteShapeGroup and the Set
        /// methods skip Changed, so their edits collect into one apply.
        /// </summary>
        private bool _updating = false;

        /// <summary>
        /// Held while queued meshes are built, and taken by the mesh getters and by ResetModel, so
        /// those wait for any build in progress to finish.
        /// </summary>
        private object _meshLock = new object();

        /// <summary>
        /// Public views of the system's renderer and context, and of the groups by id, for the
        /// change objects (BaseChange) that act on the model.
        /// </summary>
        public new IRprRenderer Renderer => base.Renderer;

        public new IRprContext Context => base.Context;

        public IReadOnlyDictionary<string, RprShapeGroup> ShapeGroups => _shapeGroups;

        public RprModel(IRprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _shapeGroups = new Dictionary<string, RprShapeGroup>();
            _addMeshes = new List<MeshData>();
            _changes = new RprModelChanges();
        }

        /// <summary>
        /// Disposes the base system first, then each shape group.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            foreach (var shapeGroup in _shapeGroups.Values)
            {
                shapeGroup.Dispose();
            }
        }

        #region Event Handling

        /// <summary>
        /// Pauses the renderer and holds back Changed from the group setters until EndUpdate. Calls
        /// do not nest: the flag is a plain bool, so the first EndUpdate ends the batch.
        /// </summary>
        public void BeginUpdate()
        {
            Renderer.Pause();
            _updating = true;
        }

        /// <summary>
        /// Resumes rendering and requests a single apply if any group change was recorded. Queued
        /// meshes do not set Modified, but AddMesh already requested an apply for itself.
        /// </summary>
        public void EndUpdate()
        {
            Renderer.Resume();
            _updating = false;

            if (_changes.Modified)
                Changed();
        }

        public void AddMesh(MeshData data)
        {
            lock (Lock)
            {
                // A mesh update keeps its existing RprId; every other mesh takes a fresh object id
                // from the context.
                if (data.Type != MeshDataType.BaseMeshUpdate)
                    data.RprId = Context.GetObjectId();

                _addMeshes.Add(data);

                // Unlike the group setters, this requests an apply even between BeginUpdate and
                // EndUpdate.
                Changed();
            }
        }

        public void DeleteShapeGroup(string groupId)
        {
            lock (Lock)
            {
                _changes.Add(new DeleteShapeGroupChange(groupId));

                // Meshes queued earlier for this group are dropped. Because ApplyChanges runs
                // deletions before building meshes, a mesh queued after this call is built into a
                // new group with the same id.
                _addMeshes.RemoveAll(m => m.GroupId == groupId);

                if (!_updating)
                    Changed();
            }
        }

        public void SetShapeGroupVisibility(string groupId, bool visible)
        {
            lock (Lock)
            {
                _changes.Add(new ShapeGroupVisibilityChange(groupId, visible));
                
                if (!_updating)
                    Changed();
            }
        }

        public void SetShapeGroupVisibility(string groupId, bool visible, bool shadowVisible, bool reflectionVisible)
        {
            lock (Lock)
            {
                _changes.Add(new ShapeGroupVisibilityChange(groupId, visible, shadowVisible, reflectionVisible));

                if (!_updating)
                    Changed();
            }
        }

        public void SetShapeGroupTransform(string groupId, Matrix transform, ProjectorData? projectorData)
        {
            lock (Lock)
            {
                _changes.Add(new ShapeGroupTransformChange(groupId, transform, projectorData));

                if (!_updating)
                    Changed();
            }
        }

        public void SetShapeGroupMotion(string groupId, MotionData motion)
        {
            lock (Lock)
            {
                _changes.Add(new ShapeGroupMotionChange(groupId, motion));
                
                if (!_updating)
                    Changed();
            }
        }

        public void SetShapeMaterial(string groupId, int shapeId, MaterialData data)
        {
            // A null material is ignored: no change is recorded and no apply is requested.
            if (data == null)
                return;

            lock (Lock)
            {
                _changes.Add(new ShapeMaterialChange(groupId, shapeId, data));

                if (!_updating)
                    Changed();
            }
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Returns null for an unknown group. Taking _meshLock means the read never overlaps the
        /// building of queued meshes.
        /// </summary>
        public MeshData GetShapeMesh(string groupId, int shapeId)
        {
            lock (_meshLock)
            {
                var shapeGroup = GetShapeGroup(groupId);
                if (shapeGroup == null)
                    return null;
                
                return shapeGroup.GetMesh(shapeId);
            }
        }

        public List<MeshData> GetGroupMeshes(string groupId)
        {
            lock (_meshLock)
            {
                var shapeGroup = GetShapeGroup(groupId);
                if (shapeGroup == null)
                    return null;
                
                return shapeGroup.GetMeshes();
            }
        }

        /// <summary>
        /// Drops queued meshes, waits for any mesh building to finish, and then, under the
        /// renderer's RenderLock, disposes and forgets all groups and pending changes.
        /// </summary>
        public void ResetModel()
        {
            lock (Lock)
            {
                _addMeshes.Clear();
            }

            // The empty body is intended: acquiring the lock only waits until an AddMeshes running
            // on another thread releases it.
            lock (_meshLock)
            {
            }

            lock (Renderer.RenderLock)
            {
                foreach (var shapeGroup in _shapeGroups.Values)
                {
                    shapeGroup.Dispose();
                }

                _shapeGroups.Clear();
                _changes.Clear();
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Always asks the renderer to restart, even when ApplyChanges returns early with nothing
        /// to do.
        /// </summary>
        protected override RefreshFlags Apply()
        {
            ApplyChanges();
            return RefreshFlags.RestartRender;
        }

        #endregion

        #region Private Methods

        private void AddMeshes()
        {
            lock (_meshLock)
            {
                // Takes one mesh at a time under Lock and builds it outside Lock, so callers can
                // keep queueing while shapes are created. The count is checked again inside the
                // lock because DeleteShapeGroup or ResetModel may empty the list between the two
                // checks.
                while (_addMeshes.Count > 0)
                {
                    MeshData data;

                    lock (Lock)
                    {
                        if (_addMeshes.Count == 0)
                            break;

                        data = _addMeshes[0];
                        _addMeshes.RemoveAt(0);
                    }

                    AddMeshShape(data);
                }
            }
        }

        private void AddMeshShape(MeshData data)
        {
            var materials = Renderer.Systems.Materials;

            // Creates the group on first use, so the first BaseMesh of a new id starts the group.
            var shapeGroup = GetShapeGroup(data.GroupId, true);

            switch (data.Type)
            {
                    case MeshDataType.BaseMesh:
                        shapeGroup.Add(new RprShape(Context, materials, data));
                        break;

                    // Updates shape 0 of the existing group in place; no shape is added.
                    case MeshDataType.BaseMeshUpdate:
                        var shape = GetShapeGroup(data.GroupId).GetShape(0);
                        shape.Update(data);
                        break;

                    case MeshDataType.MeshInstance:
                        // The instance is added to data.GroupId's group but is built on shape 0 of
                        // the group named by BaseMeshId, so that base mesh must be built first,
                        // e.g. by being queued earlier.
                        var baseShape = GetShapeGroup(data.BaseMeshId).GetShape(0);
                        shapeGroup.Add(new RprShapeInstance(Context, materials, baseShape, data));
                        break;
            }
        }

        /// <summary>
        /// Returns null for an unknown id, unless create is true; in that case an empty group is
        /// added under that id and returned.
        /// </summary>
        public RprShapeGroup GetShapeGroup(string id, bool create = false)
        {
            RprShapeGroup shapeGroup;
            if (!_shapeGroups.TryGetValue(id, out shapeGroup) && create)
            {
                shapeGroup = new RprShapeGroup(id);
                _shapeGroups.Add(id, shapeGroup);
            }
            return shapeGroup;
        }


        /// <summary>
        /// Returns early when nothing is queued. Deletions run first, so a group deleted and
        /// re-added in one batch is rebuilt from its new meshes. Meshes are built before
        /// visibility, material, transform and motion changes, so those changes also reach groups
        /// created in this pass.
        /// </summary>
        private void ApplyChanges()
        {
            if (_addMeshes.Count <= 0 && !_changes.Modified)
                return;

            lock (Lock)
            {
                _changes.DeleteShapeGroupChanges.ForEach(c => ApplyChange(c));
            }
            
            AddMeshes();
    
            lock (Lock)
            {
                _changes.ShapeGroupVisibilityChanges.ForEach(c => ApplyChange(c));
                _changes.ShapeMaterialChanges.ForEach(c => ApplyChange(c));
                _changes.ShapeGroupTransformChanges.ForEach(c => ApplyChange(c));
                _changes.ShapeGroupMotionChanges.ForEach(c => ApplyChange(c));
                _changes.Clear();
            }
        }

        private void ApplyChange(DeleteShapeGroupChange change)
        {
            RprShapeGroup shapeGroup;
            // In each ApplyChange overload, a change for an unknown group id is skipped silently.
            if (!_shapeGroups.TryGetValue(change.GroupId, out shapeGroup))
                return;

            shapeGroup.Dispose();
            _shapeGroups.Remove(change.GroupId);
        }

        private void ApplyChange(ShapeGroupVisibilityChange change)
        {
            RprShapeGroup shapeGroup;
            if (!_shapeGroups.TryGetValue(change.GroupId, out shapeGroup))
                return;

            shapeGroup.SetVisible(change.Visible, change.ShadowVisible, change.ReflectionVisible);
        }

        private void ApplyChange(ShapeMaterialChange change)
        {
            RprShapeGroup shapeGroup;
            if (!_shapeGroups.TryGetValue(change.GroupId, out shapeGroup))
                return;

            shapeGroup.SetMaterial(change.ShapeId, change.Data);
        }

        private void ApplyChange(ShapeGroupTransformChange change)
        {
            RprShapeGroup shapeGroup;
            if (!_shapeGroups.TryGetValue(change.GroupId, out shapeGroup))
                return;

            shapeGroup.SetTransform(change.Transform, change.ProjectorData);
            // Moving a group also refreshes its decals through the materials system.
            Renderer.Systems.Materials.UpdateDecals(shapeGroup.Id);
        }

        private void ApplyChange(ShapeGroupMotionChange change)
        {
            RprShapeGroup shapeGroup;
            if (!_shapeGroups.TryGetValue(change.GroupId, out shapeGroup))
                return;

            shapeGroup.SetMotion(change.Motion);
        }

        #endregion
    }
}
