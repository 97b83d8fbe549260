/*
 * Sets up the floor's reflection catcher and the node material that shades it. RprFloorReflection
 * builds its plane two separations below the floor, attaches an RprFloorReflectionMaterial and
 * sets catcher and visibility flags. Update later switches the quad on or off and pushes roughness
 * into the material. The material blends a transparent shader with a microfacet reflection, using
 * an alpha that fades with distance from the floor origin and is masked by ray direction.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Floor
{
	public class RprFloorReflection : RprFloorPlane
	{
		/// <summary>
		/// Owned here and disposed before the base quad.
		/// </summary>
		private RprFloorReflectionMaterial _material;

		public RprFloorReflection(IRprContext context, IRprMaterials materials, FloorData floorData, FloorSceneData floorSceneData)
			: base(context, materials, floorData, floorSceneData, floorData.Separation * 2.0f, "FloorPlaneReflection")
		{
			_material = new RprFloorReflectionMaterial(materials.System, floorData, floorSceneData);
			Quad.SetMaterial(_material);
			// The quad catches reflections, casts no shadow and has its specular, reflection and
			// glossy-reflection visibility turned off.
			Quad.SetReflectionCatcher(true);
			Quad.SetCastsShadow(false);
			Quad.SetVisible(true);
			Quad.SetSpecularVisibility(false);
			Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_REFLECTION, false);
			Quad.SetVisibilityFlag(ShapeInfo.VISIBILITY_GLOSSY_REFLECTION, false);
		}

		public override void Dispose()
		{
			_material.Dispose();
			base.Dispose();
		}

		public void Update(FloorSceneData data)
		{
			var intensity = (float)data.ReflectionIntensity;
			var roughness = (float)data.Roughness;
			_material.Update(intensity, roughness);
			// Zero or negative intensity deactivates the quad; any positive value activates it.
			Quad.SetActive(intensity > 0f);
		}
	}

	public class RprFloorReflectionMaterial : RprNodeMaterial
	{
		/// <summary>
		/// Both nodes are kept as fields so Update can change them after construction.
		/// </summary>
		private RprMicrofacetReflectionShader _reflection;
		private Materials.Nodes.RprArithmeticNode _reflectionAlpha;

		public RprFloorReflectionMaterial(RprMaterialSystem system, FloorData floorData, FloorSceneData floorSceneData)
				: base(system)
		{
			const float reflectionIntensity = 0.9f;
			var roughness = (float)floorSceneData.Roughness;
			var floorOrigin = floorData.Origin;
			var floorNormal = floorData.Normal.Normalized; // Normal is expected to be normalized already, yet in case someone passes it otherwise we normalize it for him

			// Roughness fills three channels with 1 in the fourth; the other shader inputs are
			// left null.
			_reflection = MicrofacetReflectionShader(null, null, null, new Materials.Nodes.Values.RprFloatValue(roughness, roughness, roughness, 1f));
			var transparent = TransparentShader(new Materials.Nodes.Values.RprFloatValue(1f, 1f, 1f, 1f));

			// Calculate alpha for the reflection so it gradually fades out near edges
			// Must be dependent on floor size
			var input = InputLookup(Core.Rpr.MaterialNodeLookup.P);
			// Fade is (clamp(1 - d / r, 0, 1))^2, where d is the distance from the shading point
			// to the floor origin and r is half the smaller of width and depth. Width 10 and depth
			// 6 give r = 3, so a point 1.5 away gets 0.25 and anything 3 or more away gets 0.
			var dif = Sub(input, new Materials.Nodes.Values.RprFloatValue(floorOrigin.X, floorOrigin.Y, floorOrigin.Z, 0f));
			var distance = Length3(dif);
			var normalizedDistance = Div(distance, new Materials.Nodes.Values.RprFloatValue(global::System.Math.Min(floorData.Width, floorData.Depth) / 2.0f, 0f, 0f, 0f));
			var fade1 = Sub(new Materials.Nodes.Values.RprFloatValue(1.0f, 0f, 0f, 0f), normalizedDistance);
			var fade2 = Max(fade1, new Materials.Nodes.Values.RprFloatValue(0f, 0f, 0f, 0f));
			var fade3 = Min(fade2, new Materials.Nodes.Values.RprFloatValue(1f, 0f, 0f, 0f));
			var fade = Pow(fade3, new Materials.Nodes.Values.RprFloatValue(2f, 0f, 0f, 0f));

			var invec = InputLookup(Core.Rpr.MaterialNodeLookup.INVEC); // Direction of the photon
			// Flooring the dot of ray direction and normal and then negating gives a mask. A dot
			// of -0.5 floors to -1 and yields 1, while 0.5 floors to 0 and yields 0, so only rays
			// travelling against the normal see the reflection.
			var dirDotNormal = Dot3(invec, new Materials.Nodes.Values.RprFloatValue(-floorNormal.X, -floorNormal.Y, -floorNormal.Z, 0f));
			var dirDotNormalFacingPositive = Mul(dirDotNormal, new Materials.Nodes.Values.RprFloatValue(-1f, -1f, -1f, -1f));
			var dirDotNormalFacing = Floor(dirDotNormalFacingPositive); // Take positive facing only
			var facingMask = Mul(dirDotNormalFacing, new Materials.Nodes.Values.RprFloatValue(-1f, -1f, -1f, -1f));

			var enableReflection = Mul(facingMask, fade);
			// The final alpha is mask times fade times 0.9, and BlendShader uses it to mix the
			// transparent shader with the reflection.
			_reflectionAlpha = Mul(enableReflection, new Materials.Nodes.Values.RprFloatValue(reflectionIntensity));
			SurfaceShader = BlendShader(transparent, _reflection, _reflectionAlpha);
		}

		public void Update(float intensity, float roughness)
		{
			const float reflectionIntensity = 0.9f;
			_reflectionAlpha.SetColor1(new Materials.Nodes.Values.RprFloatValue(reflectionIntensity, reflectionIntensity, reflectionIntensity, reflectionIntensity));
			// Roughness uses the same three-channel layout as in the constructor.
			_reflection.SetRoughness(new Materials.Nodes.Values.RprFloatValue(roughness, roughness, roughness, 1f));
		}
	}
}
