/*
 * Both constructors create the same native node type; the image path wraps the image as an image
 * value under the data input, while the other path sends a value to the uv input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes {
	/// <summary>
	/// Image texture fed either an image or coordinates, depending on the constructor.
	/// </summary>
	public class RprImageTextureNode : RprMaterialNode {
		protected const string Data = "data";

		public RprImageTextureNode(RprMaterialSystem system, RprImage image) : base(system, MaterialNodeType.IMAGE_TEXTURE) {
			SetInputImage(image);
		}

		public RprImageTextureNode(RprMaterialSystem system, RprValue uv) : base(system, MaterialNodeType.IMAGE_TEXTURE) {
			SetUv(uv);
		}

		/// <summary>
		/// The wrapped value is never null, so each call reaches the node and sets the data input
		/// again.
		/// </summary>
		public void SetInputImage(RprImage image) {
			SetInput(Data, new RprImageValue(image));
		}
	}
}
