/*
 * Emissive disc light built from a 100-segment disc of radius 1 that SetTransform scales to the
 * requested radius.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprDiscLight : RprAreaLight
	{
		private const int Segments = 100;
		private const float MinRadius = 0.002f;

		public RprDiscLight(IRprContext context, IRprMaterials materials)
			: base(context, materials)
		{
			SetShape(new RprDisc(context, materials, 1.0f, Segments));
		}

		protected override void SetTransform(LightData data)
		{
			// Without a transform the shape keeps its previous placement.
			if (data.Transform == null)
				return;
			// Radius is clamped to at least 0.002, so 0 becomes 0.002, and it scales only X and Y.
			var radius = System.Math.Max(MinRadius, data.Radius);
			var transform = data.Transform * Framework.Maths.Matrix.Scaling(radius, radius, 1.0f);
			Shape.SetTransform(transform);
		}
	}
}
