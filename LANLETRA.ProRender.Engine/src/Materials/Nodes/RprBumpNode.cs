/*
 * Wraps a bump-map node, or a normal-map node when isNormal is true, with its source connected to
 * the color input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprBumpNode : RprMaterialNode {
		protected const string BumpScale = "bumpscale";

		public RprBumpNode(RprMaterialSystem system, RprValue color, bool isNormal) : base(system, isNormal ? MaterialNodeType.NORMAL_MAP : MaterialNodeType.BUMP_MAP, color) {
		}

		public void SetBumpScale(RprValue value) {
			SetInput(BumpScale, value);
		}

		/// <summary>
		/// A scalar scale fills all four components, w included, unlike RprFloatValue(float), which
		/// sets w to 0.
		/// </summary>
		public void SetBumpScale(float value) {
			SetBumpScale(new RprFloatValue(value, value, value, value));
		}
	}
}
