/*
 * Sets up the floor shadow catcher on a plane one separation below the floor, attaches an
 * RprFloorShadowMaterial and exposes its opacity. Update turns the quad on only while shadow
 * intensity is positive, then refreshes the material.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Floor
{
	public class RprFloorShadow : RprFloorPlane
	{
		/// <summary>
		/// Owned here and disposed before the base quad.
		/// </summary>
		private RprFloorShadowMaterial _material;

		public float Opacity => _material.Opacity;

		public RprFloorShadow(IRprContext context, IRprMaterials materials, FloorData floorData, FloorSceneData floorSceneData)
			: base(context, materials, floorData, floorSceneData, floorData.Separation, "FloorPlaneShadow")
		{
			_material = new RprFloorShadowMaterial(materials.System, floorData, floorSceneData);
			Quad.SetMaterial(_material);
			Quad.SetShadowCatcher(true);
			Quad.SetCastsShadow(false);
			// The quad is set not visible but keeps its primary-only, transparent and shadow
			// visibility flags on, and it casts no shadow itself.
			Quad.SetVisible(false);
			Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG, true);
			Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_TRANSPARENT, true);
			Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_SHADOW, true);
		}

		public override void Dispose()
		{
			_material.Dispose();
			base.Dispose();
		}

		public void Update(FloorSceneData data)
		{
			Quad.SetActive(data.ShadowIntensity > 0.0);
			_material.Update(data);
		}
	}
}
