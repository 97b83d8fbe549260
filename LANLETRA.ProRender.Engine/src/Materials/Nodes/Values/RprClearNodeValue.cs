/*
 * A value that passes a zero handle as the node for a material node input or an uber material
 * parameter, so nothing is connected there.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using static LANLETRA.ProRender.Engine.Core.Rprx;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	public class RprClearNodeValue : RprValue {

		public override void Apply(RprMaterialNode target, string input) {
			Rpr.MaterialNodeSetInputN(target.Ptr, input, System.IntPtr.Zero);
		}

		public override void Apply(RprUberMaterial target, UberParameter parameter) {
			Rprx.MaterialSetParameterN(target.XPtr, target.Ptr, parameter, System.IntPtr.Zero);
		}
	}
}
