/*
 * Wraps a node that mixes color0 and color1 by weight. A null weight is skipped by SetInput, so
 * that input keeps whatever the node already had.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprBlendValueNode : RprMaterialNode {

		public RprBlendValueNode(RprMaterialSystem system) : base(system, MaterialNodeType.BLEND_VALUE) {
		}

		public RprBlendValueNode(RprMaterialSystem system, RprValue color0, RprValue color1, RprValue weight = null) : this(system) {
			SetColor0(color0);
			SetColor1(color1);
			SetWeight(weight);
		}
	}
}
