/*
 * Wraps an input-lookup node. The lookup kind is written as an unsigned value on the node's value
 * input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprInputLookupNode : RprMaterialNode {

		public RprInputLookupNode(RprMaterialSystem system) : base(system, MaterialNodeType.INPUT_LOOKUP) {
		}

		public RprInputLookupNode(RprMaterialSystem system, MaterialNodeLookup type) : this(system) {
			SetValue(new RprUintValue(type));
		}
	}
}
