/*
 * Wraps a node that produces texture coordinates with the projection type given at construction,
 * stored as an unsigned uv_type. Each setter forwards to one named input and ignores null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprUvProceduralNode : RprMaterialNode {

		public RprUvProceduralNode(RprMaterialSystem system, MaterialNodeUvType type) : base(system, MaterialNodeType.UV_PROCEDURAL) {
			SetUvType(new RprUintValue(type));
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

		public void SetUvType(RprValue value) {
			SetInput(UvType, value);
		}

		public void SetUvScale(RprValue value) {
			SetInput(UvScale, value);
		}

		public void SetThreshold(RprValue value) {
			SetInput(Threshold, value);
		}
	}
}
