/*
 * Wraps a Fresnel node. The second constructor sets its ior input, which is skipped when null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprFresnelNode : RprMaterialNode {

		public RprFresnelNode(RprMaterialSystem system) : base(system, MaterialNodeType.FRESNEL) {
		}

		public RprFresnelNode(RprMaterialSystem system, RprValue ior) : this(system) {
			SetIor(ior);
		}
	}
}
