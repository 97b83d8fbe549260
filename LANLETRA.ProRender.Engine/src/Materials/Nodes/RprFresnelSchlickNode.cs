/*
 * Wraps a Schlick Fresnel node. The second constructor sets its reflectance input, which is
 * ignored when null.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	public class RprFresnelSchlickNode : RprMaterialNode {

		public RprFresnelSchlickNode(RprMaterialSystem system) : base(system, MaterialNodeType.FRESNEL_SCHLICK) {
		}

		public RprFresnelSchlickNode(RprMaterialSystem system, RprValue reflectance) : this(system) {
			SetReflectance(reflectance);
		}
	}
}
