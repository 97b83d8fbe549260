/*
 * Emissive rectangle light built from a unit RprQuad that SetTransform stretches to the requested
 * width and height.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprRectangleLight : RprAreaLight
	{
		private const float MinSize = 0.001f;

		public RprRectangleLight(IRprContext context, IRprMaterials materials)
			: base(context, materials)
		{
			SetShape(new RprQuad(context, materials));
		}

		protected override void SetTransform(LightData data)
		{
			// Without a transform the quad keeps its previous placement.
			if (data.Transform == null)
				return;
		    // Each side is clamped to at least 0.001, so a size of (0, 2) becomes (0.001, 2), and
		    // the Z scale stays 1.
		    var width = System.Math.Max(MinSize, data.Size.X);
		    var height = System.Math.Max(MinSize, data.Size.Y);
			var transform = data.Transform * Framework.Maths.Matrix.Scaling(width, height, 1.0f);
			Shape.SetTransform(transform);
		}
	}
}
