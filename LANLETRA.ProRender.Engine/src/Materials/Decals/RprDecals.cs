/*
 * Keeps the scene's decals in one merged list, child-scene decals first and then the scene's own,
 * and groups the shapes that receive decals by the Id of their base material. ApplyDecals
 * registers a shape and returns its decal-layered material. Update re-runs every group against the
 * merged list, optionally for one group Id, and reports whether anything changed. SetData and
 * SetModelData rebuild the merged list in place.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Materials.Decals
{
    public class RprDecals : IDisposable
    {
        private DecalsData _decals;
        private DecalsData _childDecals;
        /// <summary>
        /// One instance for the object's lifetime; MergeDecals clears and refills it rather than
        /// replacing it.
        /// </summary>
        private DecalsData _mergedDecals;

        private RprMaterials _materials;

        private Dictionary<string, RprDecalMaterialShapes> _materialShapes;

        public RprDecals(RprMaterials materials, IEventAggregator events)
        {
            _materials = materials;
            _materialShapes = new Dictionary<string, RprDecalMaterialShapes>();
            _mergedDecals = new DecalsData();
        }

        public void Dispose()
        {
            foreach (RprDecalMaterialShapes materialShapes in _materialShapes.Values)
            {
                materialShapes.Dispose();
            }
        }

        public void SetData(DecalsData decalsData)
        {
            _decals = decalsData;
            MergeDecals();
        }

        /// <summary>
        /// Returns false when the copied child decals equal the previous set, in which case no
        /// merge is done.
        /// </summary>
        public bool SetModelData(ModelData modelData)
        {
            DecalsData data = new DecalsData();

            // Add child data
            foreach (SceneData childSceneData in modelData.ChildSceneData)
            {
                foreach (DecalData childDecalData in childSceneData.Decals.Decals)
                {
                    data.Decals.Add(childDecalData.Copy());
                }
            }

            // Check for an actual change
            if (data.Equals(_childDecals))
                return false;

            // Apply the change
            _childDecals = data;
            MergeDecals();

            return true;
        }

        public RprMaterial ApplyDecals(RprShape shape, RprMaterial material)
        {
            // Shapes whose base material has the same Id share one group, created on first use.
            RprDecalMaterialShapes materialShapes = GetMaterialShapes(material);
            materialShapes.AddShape(shape);

            return materialShapes.GetShapeMaterial(_mergedDecals, shape);
        }

        public bool Update(string groupId = null)
        {
            bool updated = false;

            foreach (RprDecalMaterialShapes materialShapes in _materialShapes.Values)
            {
                updated |= materialShapes.UpdateDecals(_mergedDecals, groupId);
            }

            return updated;
        }

        private RprDecalMaterialShapes GetMaterialShapes(RprMaterial material)
        {
            RprDecalMaterialShapes materialShapes = null;
            if (!_materialShapes.TryGetValue(material.Id, out materialShapes))
            {
                materialShapes = new RprDecalMaterialShapes(_materials, material);
                _materialShapes.Add(material.Id, materialShapes);
            }

            return materialShapes;
        }

        private void MergeDecals()
        {
            // Child decals come first, so indices into the merged list count them before the
            // scene's own decals.
            _mergedDecals.Decals.Clear();

            if (_childDecals != null)
            {
                _mergedDecals.Decals.AddRange(_childDecals.Decals);
            }

            if (_decals != null)
            {
                _mergedDecals.Decals.AddRange(_decals.Decals);
            }
        }
    }
}
