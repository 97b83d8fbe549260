/*
 * Wraps a passthrough shader node. The second constructor sets its color input when that input is
 * not null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders {
	public class RprPassthroughShader : RprShader {

		public RprPassthroughShader(RprMaterialSystem system) : base(system, MaterialNodeType.PASSTHROUGH) {
		}

		public RprPassthroughShader(RprMaterialSystem system, RprValue color) : this(system) {
			SetColor(color);
		}
	}
}
