/*
 * Wraps a triplanar UV node. Its setters forward origin, axes and scale to the named inputs and
 * ignore null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprUvTriplanarNode : RprMaterialNode {

		public RprUvTriplanarNode(RprMaterialSystem system) : base(system, MaterialNodeType.UV_TRIPLANAR) {
		}

		public void SetOrigin(RprValue value) {
			SetInput(Origin, value);
		}

		public void SetZAxis(RprValue value) {
			SetInput(ZAxis, value);
		}

		public void SetXAxis(RprValue value) {
			SetInput(XAxis, value);
		}

		public void SetUvScale(RprValue value) {
			SetInput(UvScale, value);
		}
	}
}
