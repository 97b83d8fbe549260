/*
 * Wraps a diffuse shader node. The second constructor sets its color and normal, skipping either
 * one when null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders {
	public class RprDiffuseShader : RprShader {

		public RprDiffuseShader(RprMaterialSystem system) : base(system, MaterialNodeType.DIFFUSE) {
		}

		public RprDiffuseShader(RprMaterialSystem system, RprValue color, RprValue normal) : this(system) {
			SetColor(color);
			SetNormal(normal);
		}
	}
}
