using static LANLETRA.ProRender.Engine.Core.Rprx;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	/// <summary>
	/// An input value that knows how to set itself on a node input or an uber parameter.
	/// </summary>
	public abstract class RprValue {
		public abstract void Apply(RprMaterialNode target, string input);

		public abstract void Apply(RprUberMaterial target, UberParameter parameter);

		/// <summary>
		/// A key-based input is set under the key's name.
		/// </summary>
		public void Apply(RprMaterialNode target, Core.Rpr.MaterialInput input) {
			Apply(target, input.ToString());
		}
	}
}
