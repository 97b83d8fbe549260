/*
 * Builds a two-sided node material for the environment sphere. Spherical UVs go through an Add
 * node that holds the rotation offset, then into an image texture. The texture is multiplied by a
 * brightness factor and fed to a passthrough front shader. Back faces use a transparent shader.
 * The setters only change inputs on these nodes. The constructor sets rotation and height to 0,
 * and no texture is connected until SetImage.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.Background
{
	public class RprEnvironmentMaterial : RprNodeMaterial
	{
		private RprShader Front { get; }
		private RprShader Back { get; }
		private RprArithmeticNode Brightness { get; }
		private RprUvProceduralNode Uv { get; }
		private RprArithmeticNode Rotation { get; }

		public RprEnvironmentMaterial(RprMaterialSystem system) : base(system)
		{
			Back = TransparentShader();
			Front = PassthroughShader();
			// Both inputs start empty; SetImage fills the first and SetBrightness the second.
			Brightness = Mul(null, null);
			Uv = UvProcedural(Rpr.MaterialNodeUvType.SPHERICAL);
			Rotation = Add(Uv, null);

			SurfaceShader = TwoSidedShader(Front, Back);

			SetRotation(0f);
			SetHeight(0.0f);
		}

		public void SetImage(IntPtr ptr)
		{
			// Each call wraps the handle and creates a new texture node, which is then wired into
			// the existing brightness and front-shader nodes.
			var image = new RprImage(ptr);
			var texture = ImageTexture(image);
			texture.SetUv(Rotation);

			Brightness.SetColor0(texture);
			Front.SetColor(Brightness);
		}

		public void SetRotation(float rotation)
		{
			// The rotation is negated, passed through ToRadians, divided by 2π and shifted by 0.5.
			// A rotation of 0 therefore gives an offset of 0.5.
			var offset = ((-rotation).ToRadians() / (float)(Math.PI * 2.0)) + 0.5f;

			Rotation.SetColor1(new RprFloatValue(offset, 0f, 0f, 0f));
		}

		public void SetHeight(float height)
		{
			// The height becomes the Y coordinate of the spherical projection's origin.
			Uv.SetOrigin(new RprFloatValue(0f, height, 0f, 1f));
		}

		public void SetBrightness(float brightness)
		{
			Brightness.SetColor1(new RprFloatValue(brightness));
		}
	}
}
