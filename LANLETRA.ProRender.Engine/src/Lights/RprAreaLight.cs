/*
 * Shared base for lights drawn as emissive geometry. It owns a white light material and a shape
 * that each subclass supplies through SetShape in its constructor. Colour times intensity drives
 * the material, and FromData applies the data's visibility after the base light update.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public abstract class RprAreaLight : RprLight
	{
		/// <summary>
		/// Set by SetShape; it must be set before FromData, SetVisible or Dispose, all of which use
		/// it.
		/// </summary>
		protected RprShape Shape { get; private set; }

		protected RprLightMaterial Material { get; }

		public RprAreaLight(IRprContext context, IRprMaterials materials)
			: base(context)
		{
			Material = new RprLightMaterial(materials.System, Framework.Maths.Color.White);
		}

		public override void Dispose()
		{
			Material.Dispose();
			Shape.Dispose();
			base.Dispose();
		}

		public override void FromData(LightData data)
		{
			base.FromData(data);
			SetVisible(data.IsVisible);
		}

		protected override void SetIntensity(LightData data)
		{
			Material.Update(data.Color * data.Intensity);
		}

		protected void SetShape(RprShape shape)
		{
			Shape = shape;
			Shape.SetMaterial(Material);
			// New shapes start hidden until FromData applies the data's visibility.
			SetVisible(false);
		}

		protected void SetVisible(bool visible)
		{
			// Every call reapplies the ray flags whatever the argument: the shape is left out of
			// shadows and stays visible to diffuse, reflection, refraction, transparent and light
			// rays.
			Shape.SetVisible(visible);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_SHADOW, false);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_DIFFUSE, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_GLOSSY_REFLECTION, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_REFLECTION, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_REFRACTION, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_GLOSSY_REFRACTION, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_TRANSPARENT, true);
			Shape.SetVisibilityFlag(Core.Rpr.ShapeInfo.VISIBILITY_LIGHT, true);
		}
	}
}
