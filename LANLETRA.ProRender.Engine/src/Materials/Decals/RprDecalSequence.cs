/*
 * Stacks the decals listed by index for one shape onto a base material, with each decal material
 * wrapping the last valid result. Decal material instances are reused by position across updates
 * and created on demand through RprMaterials.
 */
using LANLETRA.ProRender.Engine.Materials.Decals;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Engine.Materials.Decals
{
    public class RprDecalSequence
    {
        private string _id;
        private RprMaterials _materials;
        private List<RprDecalMaterial> _decalMaterials = new List<RprDecalMaterial>();
        private List<int> _decalIndices;

        public RprMaterial Material { get; private set; }

        public RprDecalSequence(string id, List<int> decalIndices, RprMaterials materials)
        {
            _id = id;
            _materials = materials;
            _decalIndices = decalIndices;
        }

        public bool Update(DecalsData decalsData, RprShape shape, RprMaterial baseMaterial)
        {
            bool updated = false;

            Material = baseMaterial;
            int index = 0;

            // Decal indices refer to the merged decal list; each mapping comes from the decal's
            // target for the shape's group, using an identity transform.
            foreach (int decalIndex in _decalIndices)
            {
                DecalData decalData = decalsData.Decals[decalIndex];
                DecalMapping mapping = decalData.GetTarget(shape.GroupId).GetMapping(decalData, Matrix.Identity);

                RprDecalMaterial decalMaterial = GetDecalMaterial(index++);

                updated |= decalMaterial.Update(decalData, Material, mapping);

                // An invalid decal is skipped, so the next one wraps the last valid material; if
                // none is valid, Material stays the base.
                if (decalMaterial.IsValid)
                {
                    Material = decalMaterial;
                }
            }

            return updated;
        }

        private RprDecalMaterial GetDecalMaterial(int index)
        {
            // The list grows by one per new position and is never trimmed.
            if (_decalMaterials.Count <= index)
            {
                _decalMaterials.Add(_materials.CreateDecalMaterial());
            }

            return _decalMaterials[index];
        }
    }
}
