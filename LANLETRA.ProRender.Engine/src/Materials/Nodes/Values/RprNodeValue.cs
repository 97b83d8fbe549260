/*
 * Connects another node as an input. For a node target, the source node is told its target before
 * the native connection is made.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using static LANLETRA.ProRender.Engine.Core.Rprx;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	public class RprNodeValue : RprValue {

		private RprMaterialNode Node { get; }

		public RprNodeValue(RprMaterialNode node) {
			Node = node;
		}

		public override void Apply(RprMaterialNode target, string input) {
			// Calling SetTarget first lets an RprBlendShader source record where it feeds. The
			// uber-material overload below does not call it.
			Node.SetTarget(target, input);
			Rpr.MaterialNodeSetInputN(target.Ptr, input, Node.Ptr);
		}

		public override void Apply(RprUberMaterial target, UberParameter parameter) {
			Rprx.MaterialSetParameterN(target.XPtr, target.Ptr, parameter, Node.Ptr);
		}
	}
}
