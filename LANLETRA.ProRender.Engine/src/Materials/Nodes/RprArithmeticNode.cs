/*
 * Wraps an arithmetic material node whose operation is stored under the "op" input as an unsigned
 * value. The constructors chain so that color0 is always set before color1. Operands can be given
 * as values, nodes, colors or floats.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprArithmeticNode : RprMaterialNode {
		protected const string Operator = "op";

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op) : base(system, MaterialNodeType.ARITHMETIC) {
			SetInput(Operator, new RprUintValue(op));
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, RprValue color0) : this(system, op) {
			SetColor0(color0);
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, RprValue color0, RprValue color1) : this(system, op, color0) {
			SetColor1(color1);
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, RprMaterialNode color0) : this(system, op) {
			SetColor0(new RprNodeValue(color0));
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, RprMaterialNode color0, RprMaterialNode color1) : this(system, op, color0) {
			SetColor1(new RprNodeValue(color1));
		}

		/// <summary>
		/// A Color passes all four channels, alpha included.
		/// </summary>
		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, Color color0) : this(system, op) {
			SetColor0(new RprFloatValue(color0));
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, Color color0, Color color1) : this(system, op, color0) {
			SetColor1(new RprFloatValue(color1));
		}

		/// <summary>
		/// A float goes through RprFloatValue(float), which broadcasts it to x, y and z and sets w
		/// to 0.
		/// </summary>
		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, float color0) : this(system, op) {
			SetColor0(new RprFloatValue(color0));
		}

		public RprArithmeticNode(RprMaterialSystem system, MaterialNodeOp op, float color0, float color1) : this(system, op, color0) {
			SetColor1(new RprFloatValue(color1));
		}
	}
}
