using static LANLETRA.ProRender.Engine.Core.Rprx;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	/// <summary>
	/// An input value that knows how to set itself on a node input or an uber parameter.
	/// </summary>
	public abstract class RprValue {
		public abstract void Apply(RprMaterialNode target, string input);

		public abstract void Apply(RprUberMaterial target, UberParameter parameter);
	}
}
