/*
 * Builds a floor plane that receives shadows. The constructor gives the inherited quad a
 * reflection material driven by roughness and sets its catcher and visibility flags. Update pushes
 * new roughness into that material, and Dispose releases the material before the base plane.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Floor
{
    public class RprFloorCatchers : RprFloorPlane
    {
        private RprFloorCatchersMaterial _material;

        /// <summary>
        /// The base plane is placed at floorData.Separation and labelled "FloorPlaneCatchers".
        /// </summary>
        public RprFloorCatchers(IRprContext context, IRprMaterials materials, FloorData floorData,
            FloorSceneData floorSceneData) : base(context, materials, floorData, floorSceneData, floorData.Separation,
            "FloorPlaneCatchers")
        {
            _material = new RprFloorCatchersMaterial(materials.System, floorData, floorSceneData);
            
            Quad.SetMaterial(_material);
            // The quad is a shadow catcher but not a reflection catcher, and it casts no shadow of
            // its own, so it only receives shadows from the scene.
            Quad.SetShadowCatcher(true);
            Quad.SetReflectionCatcher(false);
            Quad.SetCastsShadow(false);
            Quad.SetVisible(false);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG, true);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_TRANSPARENT, true);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_SHADOW, true);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_REFLECTION, false);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_REFRACTION, false);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_GLOSSY_REFLECTION, false);
            Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_GLOSSY_REFRACTION, false);
            Quad.SetSpecularVisibility(false);
        }

        public override void Dispose()
        {
            // This class creates and owns the material, so it disposes it here before the base
            // tears down the quad.
            _material.Dispose();
            
            base.Dispose();
        }

        public void Update(FloorSceneData data)
        {
            // Only roughness reaches the material, and intensity is passed as a fixed 1.0.
            _material.Update(1.0f, (float)data.Roughness);
        }
    }
}
