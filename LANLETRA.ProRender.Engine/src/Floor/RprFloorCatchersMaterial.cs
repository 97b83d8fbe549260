/*
 * Wraps a single microfacet reflection shader as a node material. Its roughness is the square root
 * of the scene floor roughness, set at construction and changed later through Update.
 */
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Data;
using System;
namespace LANLETRA.ProRender.Engine.Floor
{
    public class RprFloorCatchersMaterial : RprNodeMaterial
    {
        private RprMicrofacetReflectionShader _reflection;

        public RprFloorCatchersMaterial(RprMaterialSystem system, FloorData floorData, FloorSceneData floorSceneData) : base(system)
        {
            float roughness = (float)floorSceneData.Roughness;

            // The square root maps input roughness to shader roughness, so 0.25 becomes 0.5.
            // Update applies the same mapping, so both paths give the same value.
            roughness = (float)Math.Sqrt(roughness);

            var origin = floorData.Origin;
            var normal = floorData.Normal.Normalized;

            // Only the roughness input is given, as the same value on all three channels with 1.0
            // in the fourth.
            _reflection = MicrofacetReflectionShader(
                null,
                null,
                null,
                new RprFloatValue(roughness, roughness, roughness, 1.0f)
                );

            SurfaceShader = _reflection;
        }

        public void Update(float intensity, float roughness)
        {
            roughness = (float)Math.Sqrt(roughness);

            _reflection.SetRoughness(new RprFloatValue(roughness, roughness, roughness, 1.0f));
        }
    }
}
