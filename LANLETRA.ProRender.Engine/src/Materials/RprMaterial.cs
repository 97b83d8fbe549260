/*
 * Base class for render materials that assemble shader graphs out of material nodes created
 * against a shared material system. Every node factory below hands its new node to RegisterNode,
 * which stores it in a private list so that Dispose can release each registered node. Subclasses
 * combine these helpers into surface, volume and displacement graphs. GetColor, GetNormal and
 * GetEmissive turn ImageData, colors and multipliers into those node chains. Shapes attached
 * through AttachToShape are kept in a set and are notified when Changed runs.
 */
namespace LANLETRA.ProRender.Engine.Materials {

	using System;
	using System.Collections.Generic;

	using Core;
	using static Core.Rpr;
	using Shapes;
	using Images;
	using Nodes;
	using Nodes.Shaders;
	using Nodes.Values;
	using Framework.Maths;
	using Framework.Data;

	public abstract class RprMaterial : RprObject {

		/// <summary>
		/// Null whenever Data has not been assigned, because of the null-conditional access.
		/// </summary>
		public string Id => Data?.Id;

		public MaterialData Data { get; protected set; }

		public RprShader SurfaceShader { get; protected set; }
		public RprShader VolumeShader { get; protected set; }

		public RprMaterialNode DisplacementNode { get; protected set; }

		public virtual bool IsInstanceCompatible => true;

		protected RprMaterialSystem System { get; private set; }
		protected RprImages Images { get; private set; }

		protected RprArithmeticNode DiffuseMultiplier { get; private set; }
		protected RprValue UvSource { get; private set; }

		/// <summary>
		/// The all-ones value used as the multiplier of DiffuseMultiplier, and as its fallback when
		/// SetDiffuseMultiplier receives null.
		/// </summary>
		protected RprValue One;

		/// <summary>
		/// Every node created through RegisterNode, kept so Dispose can release them.
		/// </summary>
		List<RprMaterialNode> _nodes;

		/// <summary>
		/// Shapes using this material; the set holds each shape once, and Changed notifies each of
		/// them.
		/// </summary>
		protected HashSet<RprShape> _attachedShapes = new HashSet<RprShape>();

		/// <summary>
		/// Abstract material base
		/// </summary>
		public RprMaterial(RprMaterialSystem system) {
            System = system;
			// The list must exist before the Mul call below, since Mul registers its node here and
			// would otherwise throw a NullReferenceException.
			_nodes = new List<RprMaterialNode>();

			One = new RprFloatValue(1, 1, 1, 1);
			// First operand is left null here; SetDiffuseMultiplier later replaces the color1
			// input. The node is registered like any other, so Dispose releases it.
			DiffuseMultiplier = Mul(null, One);
			
        }

		/// <summary>
		/// Abstract material base
		/// </summary>
		public RprMaterial(RprMaterialSystem system, RprImages images, RprValue uvSource = null) : this(system) {
			// Images must be supplied for the ImageTexture(path) and ImageTexture(data) helpers,
			// which call into it; a null uvSource makes textures fall back to a UV input lookup.
			Images = images;
			UvSource = uvSource;
		}

		public override void Dispose() {
			// Nodes are disposed before the base object.
			foreach (var node in _nodes) {
				node.Dispose();
			}
			base.Dispose();
		}

		/// <summary>
		/// Attaches this material to a given RPR shape
		/// </summary>
		public virtual void AttachToShape(RprShape shape) {
            // Attaching the same shape twice is a no-op.
            if(_attachedShapes.Contains(shape)) {
                return;
            }
            _attachedShapes.Add(shape);
        }

		/// <summary>
		/// Detaches the material from the given shape
		/// </summary>
		public virtual void DetachFromShape(RprShape shape){
            // Removing a shape that was never attached does nothing.
            _attachedShapes.Remove(shape);
        }

		/// <summary>
		/// Attaches this material to a given RPR material node
		/// </summary>
		public abstract void AttachToMaterialNode(RprMaterialNode node, string input = "color0");

		/// <summary>
		/// Detaches this material from a given RPR material node
		/// </summary>
		public abstract void DetachFromMaterialNode(RprMaterialNode node, string input = "color0");

		#region Material Options

		public virtual void SetDiffuseMultiplier(RprValue value) {
			// Null resets the multiplier to One, a factor of 1.
			DiffuseMultiplier.SetColor1(value ?? One);
		}

        public void SetUvSource(RprValue uvSource) {
			// Only affects textures built after this call, because ImageTexture(data) reads
			// UvSource while it builds the graph.
			UvSource = uvSource;
        }

		public virtual void SetEnvironmentBrightness(float brightness) { }

		/// <summary>
		/// Applies the emission again with the material system's emissive multiplier.
		/// </summary>
		public virtual void ApplyEmissiveMultiplier() { }

		#endregion

		#region Create Nodes

		protected RprMaterialNode CreateNode(MaterialNodeType type) {
			// Each helper in this region constructs one node against System and returns it through
			// RegisterNode, so the material owns its lifetime.
			return RegisterNode(new RprMaterialNode(System, type));
		}

		protected RprShader CreateShader(MaterialNodeType type) {
			return RegisterNode(new RprShader(System, type));
		}

		protected RprDiffuseShader DiffuseShader(RprValue color, RprValue normal = null) {
			return RegisterNode(new RprDiffuseShader(System, color, normal));
		}

		protected RprTransparentShader TransparentShader(RprValue color = null) {
			return RegisterNode(new RprTransparentShader(System, color));
		}

		protected RprPassthroughShader PassthroughShader(RprValue color = null) {
			return RegisterNode(new RprPassthroughShader(System, color));
		}

		protected RprMicrofacetReflectionShader MicrofacetReflectionShader() {
			return RegisterNode(new RprMicrofacetReflectionShader(System));
		}

		protected RprMicrofacetReflectionShader MicrofacetReflectionShader(RprValue color, RprValue normal, RprValue ior, RprValue roughness) {
			return RegisterNode(new RprMicrofacetReflectionShader(System, color, normal, ior, roughness));
		}

		protected RprMicrofacetRefractionShader MicrofacetRefractionShader(RprValue color, RprValue normal, RprValue ior, RprValue roughness) {
			return RegisterNode(new RprMicrofacetRefractionShader(System, color, normal, ior, roughness));
		}

		protected RprEmissiveShader EmissiveShader(RprValue color) {
			return RegisterNode(new RprEmissiveShader(System, color));
		}

		protected RprTwoSidedShader TwoSidedShader() {
			return RegisterNode(new RprTwoSidedShader(System));
		}

		protected RprTwoSidedShader TwoSidedShader(RprShader frontFace, RprShader backFace) {
			return RegisterNode(new RprTwoSidedShader(System, frontFace, backFace));
		}

		protected RprBlendShader BlendShader(RprShader color0, RprShader color1, RprValue weight) {
			return RegisterNode(new RprBlendShader(System, color0, color1, weight));
		}

		protected RprFresnelNode Fresnel(RprValue ior) {
			return RegisterNode(new RprFresnelNode(System, ior));
		}

		protected RprFresnelSchlickNode FresnelSchlick(RprValue reflectance) {
			return RegisterNode(new RprFresnelSchlickNode(System, reflectance));
		}

		protected RprUvProceduralNode UvProcedural(MaterialNodeUvType type) {
			return RegisterNode(new RprUvProceduralNode(System, type));
		}

		protected RprUvTriplanarNode UvTriplanar() {
			return RegisterNode(new RprUvTriplanarNode(System));
		}

		protected RprArithmeticNode Greater(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.GREATER, a, b));
		}

		protected RprImageTextureNode ImageTexture(string path) {
			// Images loaded by path use repeat wrapping.
			return ImageTexture(Images.GetImage(path, ImageWrapType.REPEAT));
		}

		protected RprMaterialNode ImageTexture(ImageData data) {
			var image = Images.GetImage(data);
			RprMaterialNode img = ImageTexture(image);
			// Falls back to a per-surface UV lookup when no UvSource was set; triplanar data
			// replaces either choice.
			var uv = UvSource ?? InputLookup(MaterialNodeLookup.UV);
			if(data.UvTriplanar) {
				uv = UvTriplanar();
			}

			RprArithmeticNode transformUv;
			if(data.HasUvMatrix) {
				var xBasis = data.UvMatrix.XBasis;
				var yBasis = data.UvMatrix.YBasis;

				// Each output coordinate is the dot product of uv with a basis row, plus that
				// row's Z as an offset.
				var x = Add(Dot3(uv, new RprFloatValue(xBasis)), new RprFloatValue(xBasis.Z));
				var y = Add(Dot3(uv, new RprFloatValue(yBasis)), new RprFloatValue(yBasis.Z));

				transformUv = Combine(x, y);
            } else {
				// Scale first, then shift by -0.5 plus the offset so the rotation below pivots
				// around the texture centre. Example: scale (2,2), zero offset and zero rotation
				// take uv (0.5,0.5) to (1,1), then (0.5,0.5), then back to (1,1) after the final
				// +0.5.
				transformUv = Mul(uv, new RprFloatValue(data.UvScale.X, data.UvScale.Y, 1f, 1f));
				transformUv = Add(transformUv, new RprFloatValue(-0.5f + data.UvOffset.X, -0.5f + data.UvOffset.Y, 0f, 0f));
				var uvRotation = data.UvRotation;
				var uvXPart = SelectX(transformUv);
				var uvYPart = SelectY(transformUv);
				// Rotation in radians: x' = x·cos + y·sin and y' = -x·sin + y·cos. At π/2, (0.5,0)
				// becomes about (0,-0.5), which is (0.5,0) after re-centring.
				var xPart = Add(Mul(uvXPart, new RprFloatValue(Math.Cos(uvRotation))), Mul(uvYPart, new RprFloatValue(Math.Sin(uvRotation))));
				var yPart = Add(Mul(uvXPart, new RprFloatValue(-Math.Sin(uvRotation))), Mul(uvYPart, new RprFloatValue(Math.Cos(uvRotation))));
				transformUv = Add(Combine(xPart, yPart), new RprFloatValue(0.5f, 0.5f, 0f, 0f));
			}

			// The UV must be set before the inversion below, because img then refers to the
			// subtraction node instead of the texture.
			img.SetUv(transformUv);

			if(data.InvertColor){
				// The result becomes 1 minus the texture, an arithmetic node; this is why the
				// method returns RprMaterialNode.
				img = Sub(RprFloatValue.One, img);
			}

			return img;
		}

		protected RprImageTextureNode ImageTexture(RprImage image) {
			return RegisterNode(new RprImageTextureNode(System, image));
		}

		protected RprImageTextureNode ImageTexture(RprValue uv) {
			return RegisterNode(new RprImageTextureNode(System, uv));
		}

		/// <summary>
		/// The texture of ImageTexture(data), gamma-inverted when invertGamma and the data ask for
		/// it (as GetColor does with invertImageGamma).
		/// </summary>
		protected RprMaterialNode ImageTexture(ImageData data, bool invertGamma) {
			var node = ImageTexture(data);
			// Raises the texture to the power 2.2 only when both the caller and the data request
			// it.
			return invertGamma && data.InvertGamma ? Pow(node, new RprFloatValue(2.2f)) : node;
		}

		protected RprUberShader UberShader() {
			return RegisterNode(new RprUberShader(System));
		}

		protected RprToonClosureShader ToonClosureShader(RprValue color, RprValue diffuseRamp, RprValue normal, RprValue roughness) {
			return RegisterNode(new RprToonClosureShader(System, color, diffuseRamp, normal, roughness));
		}

		protected RprBufferSamplerNode BufferSampler(float[] data, RprValue uv) {
			return RegisterNode(new RprBufferSamplerNode(System, data, uv));
		}

		protected RprBumpNode Bump(RprImage image, bool isNormal) {
			// The texture keeps whatever UV it gets by default; no transform is applied.
			var node = ImageTexture(image);
			return Bump(node, isNormal);
		}

		protected RprBumpNode Bump(RprValue node, bool isNormal) {
			return RegisterNode(new RprBumpNode(System, node, isNormal));
		}

		protected RprArithmeticNode Add(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.ADD, a, b));
		}

		protected RprArithmeticNode Sub(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.SUB, a, b));
		}

		protected RprArithmeticNode Mul(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.MUL, a, b));
		}

		protected RprArithmeticNode Div(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.DIV, a, b));
		}

		protected RprArithmeticNode Min(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.MIN, a, b));
		}

		protected RprArithmeticNode Max(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.MAX, a, b));
		}

		protected RprArithmeticNode Clamp(RprValue a, RprValue min, RprValue max) {
			// Example: a = 1.4 with min 0 and max 1 gives Max 1.4, then Min 1.
			return Min(Max(a, min), max);
		}

		protected RprArithmeticNode Pow(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.POW, a, b));
		}

		protected RprArithmeticNode Abs(RprValue a) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.ABS, a));
		}

		protected RprArithmeticNode SelectW(RprValue color0) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.SELECT_W, color0));
		}

		protected RprArithmeticNode SelectX(RprValue color0) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.SELECT_X, color0));
		}

		protected RprArithmeticNode SelectY(RprValue color0) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.SELECT_Y, color0));
		}

		protected RprArithmeticNode SelectZ(RprValue color0) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.SELECT_Z, color0));
		}

		protected RprArithmeticNode Combine(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.COMBINE, a, b));
		}

		protected RprArithmeticNode Dot3(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.DOT3, a, b));
		}

		protected RprArithmeticNode Length3(RprValue a) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.LENGTH3, a));
		}

		protected RprArithmeticNode Floor(RprValue a) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.FLOOR, a));
		}

		protected RprArithmeticNode Mod(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.MOD, a, b));
		}

		protected RprArithmeticNode MatMul(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.MAT_MUL, a, b));
		}

		protected RprArithmeticNode Normalize3(RprValue a) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.NORMALIZE3, a));
		}

		protected RprArithmeticNode Average(RprValue a, RprValue b) {
			return RegisterNode(new RprArithmeticNode(System, MaterialNodeOp.AVERAGE, a, b));
		}

		protected RprInputLookupNode InputLookup(MaterialNodeLookup type) {
			return RegisterNode(new RprInputLookupNode(System, type));
		}

		protected RprBlendValueNode BlendValue(RprValue a, RprValue b, RprValue weight) {
			return RegisterNode(new RprBlendValueNode(System, a, b, weight));
		}

		protected RprBlendValueNode FresnelBlend(RprValue a, RprValue b, float fA, float fB) {
			var n = InputLookup(MaterialNodeLookup.N);
			var invec = InputLookup(MaterialNodeLookup.INVEC);

			// s is 0 when the view direction meets the normal head-on and approaches 1 at grazing
			// angles.
			var s = Sub(new RprFloatValue(1, 1, 1, 1), Abs(Dot3(n, invec)));
			// Weight = fA + s·(fB − fA), with w fixed at 1. With fA 0.2 and fB 0.8, a head-on view
			// weights 0.2 and a grazing view 0.8.
			var e = Add(Mul(s, new RprFloatValue(fB - fA, fB - fA, fB - fA, 1f)), new RprFloatValue(fA, fA, fA, 1f));

			return BlendValue(a, b, e);
		}

		protected RprArithmeticNode Lerp(RprValue a, RprValue b, RprValue t) {
			// Computes (1 − t)·a + t·b; for a 0, b 4 and t 0.25 this gives 1.
			return Add(Mul(Sub(new RprFloatValue(1f), t), a), Mul(t, b));
		}

		protected RprArithmeticNode Wrap(RprValue a, RprValue max) {
			// Computes a − (a − mod(a, max)). For a 5 and max 3: mod 2, inner 3, result 2.
			return Sub(a, Sub(a, Mod(a, max)));
		}

		protected T RegisterNode<T>(T node) where T : RprMaterialNode {
			_nodes.Add(node);
			return node;
		}

		protected RprValue InvertGamma(RprValue value, float gamma = 2.2f) {
			// Example: 0.5 raised to 2.2 is about 0.218.
			return Pow(value, new RprFloatValue(gamma));
		}

		#endregion

		protected RprValue GetColor(ImageData data, Color color, bool invert = false, bool invertImageGamma = true) {
			// Without an image the constant color is returned, and no node is created.
			if(data == null || !data.HasImage) {
				return new RprFloatValue(color);
			}

			RprValue node = ImageTexture(data);

			// The steps run in a fixed order: gamma, multiplier, additive blend clamped to 1,
			// subtractive blend clamped to 0, then the LDR cap. When both blends are on, the
			// subtraction works on the clamped sum.
			if(invertImageGamma && data.InvertGamma){
				node = InvertGamma(node);
			}

			if(data.Multiplier != 1){
				node = Mul(node, new RprFloatValue(data.Multiplier));
			}

			if(data.EnableAddition){
				// Example: color 0.3 plus texel 0.9 gives 1.2, capped to 1.
				node = Min(Add(new RprFloatValue(color), node), RprFloatValue.One);
			}

			if(data.EnableSubtraction){
				node = Max(Sub(new RprFloatValue(color), node), RprFloatValue.Zero);
			}

			if(data.HasLdrImage) {
				node = Min(node, RprFloatValue.White);
			}

			if(!data.EnableModulation){
				// Switching to White makes the final GetColor skip the color multiply, so the
				// texture is not tinted.
				color = Color.White;
			}

			return GetColor(node, color, invert);
		}

		protected RprValue GetModulatedColor(ImageData data, Color color, bool invert = false, bool invertImageGamma = true) {
			// Forces modulation on for the call and then restores the caller's flag; the ImageData
			// is mutated while GetColor runs.
			var isModulating = data == null ? false : data.EnableModulation;

			if(data != null) {
				data.EnableModulation = true;
			}

			var value = GetColor(data, color, invert, invertImageGamma);

			if(data != null) {
				data.EnableModulation = isModulating;
			}

			return value;
		}

		protected RprValue GetColor(RprValue node, Color color, bool invert = false) {
			// White skips the multiply node; invert yields 1 minus the result.
			if(color != Color.White) {
				node = Mul(node, new RprFloatValue(color));
			}

			if(invert) {
				node = Sub(new RprFloatValue(1f), node);
			}
			
			return node;
		}

		protected RprValue GetNormal(ImageData data, bool isNormal) {
			// Returns null, meaning no normal or bump input, when there is no image.
			if(data == null || !data.HasImage) {
				return null;
			}

			RprValue node = ImageTexture(data);

			if(isNormal) {
				// For normal maps, the component-wise max keeps blue at least 0.6.
				node = Max(node, new RprFloatValue(0, 0, 0.6f, 1f));
			}

			if(data.Multiplier < 0) {
				if(isNormal) {
					// Flips the green channel: y becomes (y − 1)·−1 = 1 − y, so 0.2 becomes 0.8.
					// Height maps are inverted as 1 − value instead.
					node = Sub(node, new RprFloatValue(0, 1, 0, 0));
					node = Mul(node, new RprFloatValue(1, -1, 1, 1));
                } else {
					node = Sub(new RprFloatValue(1, 1, 1, 1), node);
				}
			}

			var bump = Bump(node, isNormal);

			if(data.Multiplier != 1) {
				// The scale is the magnitude, so a multiplier of -2 scales by 2; -1 still calls
				// SetBumpScale(1).
				bump.SetBumpScale(Math.Abs(data.Multiplier));
			}

			return bump;
		}

		protected RprValue GetEmissive(RprValue color, float multiplier) {
			// A multiplier of exactly 1 avoids an extra Mul node.
			if(multiplier == 1) {
				return EmissiveShader(color);
			} else {
				var scaled = Mul(color, new RprFloatValue(multiplier));
				return EmissiveShader(scaled);
			}
		}

		protected RprValue GetRoughness(float roughness) {
			// Example: a roughness of 0 becomes System.MinRoughness.
			return new RprFloatValue(Math.Max(roughness, System.MinRoughness));
		}

		protected RprValue AutoUvMap() {
				var n		= InputLookup(MaterialNodeLookup.N);
				var p		= InputLookup(MaterialNodeLookup.P);

				// Each weight is the absolute dot product of the normal with an axis value, so
				// faces facing away are weighted the same as faces facing toward it.
				var weightX = Abs(Dot3(n, RprFloatValue.XAxis));
				var weightY	= Abs(Dot3(n, RprFloatValue.YAxis));
				var weightZ	= Abs(Dot3(n, RprFloatValue.ZAxis));

				var pX		= SelectX(p);
				var pY		= SelectY(p);
				var pZ		= SelectZ(p);

				var XY		= Mul(weightX, pY);
				var XZ		= Mul(weightX, pZ);
				var YX		= Mul(weightY, pX);
				var YZ		= Mul(weightY, pZ);
				var ZX		= Mul(weightZ, pX);
				var ZY		= Mul(weightZ, pY);

				// u = |wX|·pY + |wY|·pX + |wZ|·pX and v = |wX|·pZ + |wY|·pZ + |wZ|·pY, blending
				// three planar projections by the normal.
				RprValue u = Add(Add(XY, YX), ZX);
				RprValue v = Add(Add(XZ, YZ), ZY);
		
				return Combine(u, v);
		}

		/// <summary>
		/// Hides rather than overrides the base Changed, so a call through an RprObject reference
		/// does not reach this code. Each attached shape has MaterialChanged called on it.
		/// </summary>
		protected new void Changed() {
			foreach(var shape in _attachedShapes){
				shape.MaterialChanged();
			}
		}

    }

}
