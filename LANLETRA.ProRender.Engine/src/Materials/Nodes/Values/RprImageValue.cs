/*
 * Connects an image to a node input by passing the image's handle. Applying it to an uber material
 * parameter throws NotSupportedException, so an image has to reach an uber material through a
 * node.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using static LANLETRA.ProRender.Engine.Core.Rprx;
using LANLETRA.ProRender.Engine.Images;
using System;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	public class RprImageValue : RprValue {

		private RprImage Image { get; }

		public RprImageValue(RprImage image) {
			Image = image;
		}

		public override void Apply(RprMaterialNode target, string input) {
			Rpr.MaterialNodeSetInputImageData(target.Ptr, input, Image.Ptr);
		}

		public override void Apply(RprUberMaterial target, UberParameter parameter) {
			throw new NotSupportedException();
		}
	}
}
