/*
 * Builds and maintains a native uber material from a MaterialData description, and keeps it linked
 * to the shapes and material nodes that use it. SetFromData is the central path: it writes every
 * lobe (diffuse, reflection, refraction, coating, emission, SSS, back scatter, transparency,
 * normals) as uber parameters, then lets metallic-paint flakes and thin film override some of
 * them. Parameter writes go through SetParameter overloads that wrap plain values into RprValue
 * objects, which apply themselves to this material. Attachment state lives in the base class's
 * shape list and this class's node list. Commit only reaches the native side once something is
 * attached, and the attach calls commit themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Rprx = LANLETRA.ProRender.Engine.Core.Rprx;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Framework.Utilities;

namespace LANLETRA.ProRender.Engine.Materials
{
    public class RprUberMaterial : RprMaterial
    {
        /// <summary>
        /// Each bundled texture pairs a fixed Id with a relative path that is resolved through
        /// IoUtilities.GetLocalPath when an ImageData is built from it.
        /// </summary>
        private const string FlakesNormalTextureId = "__prorender_flakes_normal__";
        private const string FlakesNormalTexturePath = @"ProRender\textures\flakes_normal.png";

        private const string FlakesDensityTextureId = "__prorender_flakes_density__";
        private const string FlakesDensityTexturePath = @"ProRender\textures\flakes_density.png";

        private const string PerlinNoiseTextureId = "__prorender_perlin_noise__";
        private const string PerlinNoiseIdTexturePath = @"ProRender\textures\perlin_noise.png";

        private const string ThinFilmGradientTextureId = "__prorender_thin_film_gradient__";
        private const string ThinFilmGradientTexturePath = @"ProRender\textures\thin_film_gradient.png";

        /// <summary>
        /// Every Rprx call in this class goes through the material system's shared context handle,
        /// not a handle owned by this material.
        /// </summary>
        public IntPtr XPtr => System.XPtr;
        public override bool IsInstanceCompatible => true;

        /// <summary>
        /// Holds one (node, input) pair per link. The same node can appear under several inputs,
        /// but IsAttachedToNode keeps any exact pair from being stored twice.
        /// </summary>
        private List<Tuple<RprMaterialNode, string>> _attachedNodes = new List<Tuple<RprMaterialNode, string>>();

        public RprUberMaterial(RprMaterialSystem system, RprImages images, RprValue uvSource = null) : base(system, images, uvSource)
        {
            // Fills _ptr with the native uber material handle; all later parameter writes and
            // commits go to it.
            Rprx.CreateMaterial(system.XPtr, Rprx.MaterialType.UBER, out _ptr);
        }

        public RprUberMaterial(RprMaterialSystem system, RprImages images, MaterialData data, RprValue uvSource = null) : this(system, images, uvSource)
        {
            // Chains to the other constructor first, so the native handle exists before any
            // parameter is written.
            SetFromData(data);
        }

        public override void Dispose()
        {
            // Nodes and shapes are unlinked before MaterialDelete, so nothing on the native side
            // still references the handle when it is freed.
            DetachFromNodes();
            DetachFromShapes();
            Rprx.MaterialDelete(XPtr, _ptr);
        }

        public override void AttachToShape(RprShape shape)
        {
            base.AttachToShape(shape);
            shape.AttachUberMaterial(this);
            Rprx.ShapeAttachMaterial(XPtr, shape.Ptr, Ptr);
            // The material is committed right after attaching, because Commit skips unattached
            // materials and earlier parameter writes may not have been pushed yet.
            Rprx.MaterialCommit(XPtr, Ptr);
        }

        public override void DetachFromShape(RprShape shape)
        {
            base.DetachFromShape(shape);
            shape.DetachUberMaterial();
            Rprx.ShapeDetachMaterial(XPtr, shape.Ptr, Ptr);
        }

        public override void AttachToMaterialNode(RprMaterialNode node, string input)
        {
            // Attaching the same node and input twice does nothing, so the native attach and list
            // entry happen once per pair.
            if(IsAttachedToNode(node, input))
                return;

            AttachToNode(node, input);
            Rprx.MaterialCommit(XPtr, Ptr);
            _attachedNodes.Add(new Tuple<RprMaterialNode, string>(node, input));
        }

        public override void DetachFromMaterialNode(RprMaterialNode node, string input)
        {
            if(!IsAttachedToNode(node, input))
                return;

            DetachFromNode(node, input);
            Rprx.MaterialCommit(XPtr, Ptr);
            // Removes only the exact pair; links from the same node on other inputs remain.
            _attachedNodes.RemoveAll(t => t.Item1 == node && t.Item2 == input);
        }

        public void DetachFromMaterialNode(RprMaterialNode node)
        {
            // Detaching happens inside the loop, but list removal waits until after it, because
            // removing from a List during foreach throws InvalidOperationException.
            foreach(var tuple in _attachedNodes)
                if(tuple.Item1 == node)
                    DetachFromNode(node, tuple.Item2);

            _attachedNodes.RemoveAll(t => t.Item1 == node);
        }

        public override void SetDiffuseMultiplier(RprValue value)
        {
            base.SetDiffuseMultiplier(value);
            // Commit pushes the new multiplier only when the material is attached to a shape or
            // node.
            Commit();
        }

        /// <summary>
        /// The data is set again, so that its emission takes the new multiplier.
        /// </summary>
        public override void ApplyEmissiveMultiplier()
        {
            // Data is cleared first so the equality check in SetFromData cannot return early. For
            // example, with emission intensity 2, raising System.EmissiveMultiplier from 1 to 1.5
            // rebuilds the emission factor from 2 to 3.
            var data = Data;
            Data = null;
            SetFromData(data);
        }

        public void SetFromData(MaterialData data)
        {
            // Reapplying data equal to the current Data leaves the material untouched and skips
            // Commit and Changed.
            if(data.Equals(Data))
                return;

            Data = data;

            var diffuseColor = GetColor(data.DiffuseColorImage, data.DiffuseColor);

            // Diffuse brightness
            SetParameter(Rprx.UberParameter.DIFFUSE_COLOR, DiffuseMultiplier);
            if(data.HasDiffuse)
            {
                DiffuseMultiplier.SetColor0(diffuseColor);
                SetParameter(Rprx.UberParameter.DIFFUSE_WEIGHT, data.DiffuseWeight);
                SetParameter(Rprx.UberParameter.DIFFUSE_ROUGHNESS, data.DiffuseRoughness);
            }
            else
            {
                DiffuseMultiplier.SetColor0(RprFloatValue.One);
                SetParameter(Rprx.UberParameter.DIFFUSE_WEIGHT, 0f);
            }

            // Diffuse color 
            if(data.IsMetallicPaint)
            {
                // For metallic paint, this replaces the color input just set on DiffuseMultiplier
                // with a Fresnel edge blend.
                SetMetallicPaintDiffuse(data, diffuseColor);
            }

            RprValue normal = null;
            // Reflections
            if(data.HasReflection)
            {
                RprValue reflectionColor;

                if(data.ReflectionColorIsDiffuse)
                    reflectionColor = diffuseColor;
                else
                    reflectionColor = GetColor(data.ReflectionColorImage, data.ReflectionColor);

                // Metallic paint tints reflection by CoatingTint as well, matching the tint
                // applied to its diffuse.
                if(data.IsMetallicPaint)
                    reflectionColor = Mul(reflectionColor, new RprFloatValue(data.CoatingTint));

                // The rotation image is read with invertImageGamma false, unlike the colour inputs
                // around it, which use GetColor's default.
                var anisoDir = GetColor(data.ReflectionAnisotropyRotationImage, data.ReflectionAnisotropyRotation, invertImageGamma: false);
                // Data was set to data at the start of this method, so both refer to the same
                // object here.
                var reflectionRoughness = GetColor(Data.ReflectionRoughnessImage, data.ReflectionRoughness);

                SetParameter(Rprx.UberParameter.REFLECTION_COLOR, reflectionColor);
                SetParameter(Rprx.UberParameter.REFLECTION_WEIGHT, data.ReflectionWeight);
                SetParameter(Rprx.UberParameter.REFLECTION_ROUGHNESS, reflectionRoughness);

                SetParameter(Rprx.UberParameter.REFLECTION_ANISOTROPY, data.ReflectionAnisotropy);
                SetParameter(Rprx.UberParameter.REFLECTION_ANISOTROPY_ROTATION, anisoDir);

                SetParameter(Rprx.UberParameter.REFLECTION_MODE, data.ReflectionIsMetallic
                    ? Rprx.UberMaterialReflectionMode.Metal
                    : Rprx.UberMaterialReflectionMode.Pbr);

                // In metal mode the IOR slot receives the metalness value; only PBR mode gets the
                // real IOR.
                if(data.ReflectionIsMetallic)
                    SetParameter(Rprx.UberParameter.REFLECTION_IOR, data.ReflectionMetalness);
                else
                    SetParameter(Rprx.UberParameter.REFLECTION_IOR, data.ReflectionIor);
            }
            else
            {
                SetParameter(Rprx.UberParameter.REFLECTION_WEIGHT, 0f);
            }

            // Refractions
            if(data.HasRefraction)
            {
                SetParameter(Rprx.UberParameter.REFRACTION_COLOR, data.RefractionColor);
                SetParameter(Rprx.UberParameter.REFRACTION_WEIGHT, data.RefractionWeight);
                SetParameter(Rprx.UberParameter.REFRACTION_ROUGHNESS, GetRoughness(data.RefractionRoughness));
                SetParameter(Rprx.UberParameter.REFRACTION_IOR, data.RefractionIor);
                SetParameter(Rprx.UberParameter.REFRACTION_THIN_SURFACE, data.RefractionIsThinSurface ? Rprx.Boolean.True : Rprx.Boolean.False);
                SetParameter(Rprx.UberParameter.REFRACTION_ABSORPTION_DISTANCE, data.RefractionAbsoprtionDistance);
                SetParameter(Rprx.UberParameter.REFRACTION_ABSORPTION_COLOR, data.RefractionAbsoprtionColor);
                SetParameter(Rprx.UberParameter.REFRACTION_CAUSTICS, data.RefractionCaustics ? Rprx.Boolean.True : Rprx.Boolean.False);
            }
            else
            {
                SetParameter(Rprx.UberParameter.REFRACTION_WEIGHT, 0f);
            }

            // Coatings
            if (data.HasCoating)
            {
                SetParameter(Rprx.UberParameter.COATING_COLOR, data.CoatingColor);
                SetParameter(Rprx.UberParameter.COATING_WEIGHT, data.CoatingWeight);
                SetParameter(Rprx.UberParameter.COATING_ROUGHNESS, data.CoatingRoughness);
                SetParameter(Rprx.UberParameter.COATING_MODE, data.CoatingIsMetallic
                    ? Rprx.UberMaterialCoatingMode.Metal
                    : Rprx.UberMaterialCoatingMode.Pbr);
                SetParameter(Rprx.UberParameter.COATING_METALNESS, data.CoatingMetalness);
                SetParameter(Rprx.UberParameter.COATING_IOR, data.CoatingIor);
            }
            else
            {
                SetParameter(Rprx.UberParameter.COATING_WEIGHT, 0f);
            }

            // Emission
            if(data.HasEmission)
            {
                RprValue emissionColor;
                if(data.EmissionColorIsDiffuse)
                    emissionColor = DiffuseMultiplier;
                else
                    emissionColor = new RprFloatValue(data.EmissionColor);

                // Example: intensity 2 and system multiplier 1.5 scale the emission color by 3.
                emissionColor = Mul(emissionColor, new RprFloatValue(Data.EmissionIntensity * System.EmissiveMultiplier));
                var emissionWeight = (RprValue)new RprFloatValue(data.EmissionWeight);

                // Transparency turns the weight into the transparency image modulated by Opacity
                // times EmissionWeight, for example 0.5 × 0.8 = 0.4. The inversion flag is the
                // opposite of the one used for TRANSPARENCY below, so emission fades where the
                // surface becomes transparent.
                if(data.HasTransparency)
                    emissionWeight = GetModulatedColor(data.TransparencyImage, data.Opacity * data.EmissionWeight, !data.TransparencyIsInverted);

                SetParameter(Rprx.UberParameter.EMISSION_COLOR, emissionColor);
                SetParameter(Rprx.UberParameter.EMISSION_WEIGHT, emissionWeight);
                SetParameter(Rprx.UberParameter.EMISSION_MODE, data.EmissionIsDoubleSided
                    ? Rprx.UberMaterialEmissionMode.DoubleSided
                    : Rprx.UberMaterialEmissionMode.SingleSided);
            }
            else
            {
                SetParameter(Rprx.UberParameter.EMISSION_WEIGHT, 0f);
            }

            // SSS
            if(data.HasSss)
            {
                SetParameter(Rprx.UberParameter.SSS_WEIGHT, data.SssWeight);
                SetParameter(Rprx.UberParameter.SSS_SCATTER_COLOR, data.SssScatterColor);
                SetParameter(Rprx.UberParameter.SSS_SCATTER_DISTANCE, data.SssScatterDistance);
                SetParameter(Rprx.UberParameter.SSS_SCATTER_DIRECTION, data.SssScatterDirection);
                SetParameter(Rprx.UberParameter.SSS_MULTISCATTER, data.SssIsMultiscatter
                    ? Rprx.Boolean.True
                    : Rprx.Boolean.False);
            }
            else
            {
                SetParameter(Rprx.UberParameter.SSS_WEIGHT, 0f);
            }

            // Back scattering
            if (data.HasBackScatter)
            {
                SetParameter(Rprx.UberParameter.BACKSCATTER_WEIGHT, data.BackScatterWeight);
                SetParameter(Rprx.UberParameter.BACKSCATTER_COLOR, data.BackScatterColor);
            }
            else
            {
                SetParameter(Rprx.UberParameter.BACKSCATTER_WEIGHT, 0f);
            }

            // Transparency
            if(data.HasTransparency)
            {
                var transparency = GetColor(data.TransparencyImage, data.Transparency, invert: data.TransparencyIsInverted);
                SetParameter(Rprx.UberParameter.TRANSPARENCY, transparency);
            }
            else
            {
                SetParameter(Rprx.UberParameter.TRANSPARENCY, new RprFloatValue(0f));
            }

            // Normal mapping
            normal = null;
            // The three cases are exclusive. Displacement clears the four normal inputs, a normal
            // or bump map clears displacement, and no bump clears all five, so no node from an
            // earlier SetFromData call stays bound.
            if(data.HasBump && data.BumpIsDisplacement)
            {
                var displacement = GetColor(data.BumpImage, Color.White, invertImageGamma: false);
                SetParameter(Rprx.UberParameter.DIFFUSE_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.REFLECTION_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.REFRACTION_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.COATING_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.DISPLACEMENT, displacement);
            }
            else if(data.HasBump)
            {
                normal = GetNormal(data.BumpImage, data.BumpIsNormal);
                SetParameter(Rprx.UberParameter.DIFFUSE_NORMAL, normal);
                SetParameter(Rprx.UberParameter.REFLECTION_NORMAL, normal);
                SetParameter(Rprx.UberParameter.REFRACTION_NORMAL, normal);
                SetParameter(Rprx.UberParameter.COATING_NORMAL, normal);
                SetParameter(Rprx.UberParameter.DISPLACEMENT, new RprClearNodeValue());
            }
            else
            {
                SetParameter(Rprx.UberParameter.DIFFUSE_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.REFLECTION_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.REFRACTION_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.COATING_NORMAL, new RprClearNodeValue());
                SetParameter(Rprx.UberParameter.DISPLACEMENT, new RprClearNodeValue());
            }

            // This must run after the bump and reflection sections, because it overwrites
            // DIFFUSE_NORMAL, REFLECTION_NORMAL and REFLECTION_WEIGHT set there.
            if(data.IsMetallicPaint && data.EnableFlakes)
            {
                SetMetallicPaintFlakes(data, normal);
            }

            // Thin film overwrites REFLECTION_COLOR, so it has to come after the reflection
            // section.
            if(data.IsThinFilm)
                SetThinFilm(data);

            Commit();
            Changed();
        }

        public void SetParameter(Rprx.UberParameter parameter, float value)
        {
            SetParameter(parameter, new RprFloatValue(value));
        }

        public void SetParameter(Rprx.UberParameter parameter, Enum value)
        {
            SetParameter(parameter, new RprUintValue(value));
        }

        public void SetParameter(Rprx.UberParameter parameter, Color color)
        {
            SetParameter(parameter, new RprFloatValue(color));
        }

        public void SetParameter(Rprx.UberParameter parameter, RprMaterialNode node)
        {
            SetParameter(parameter, new RprNodeValue(node));
        }

        public void SetParameter(Rprx.UberParameter parameter, RprValue value)
        {
            // A null value is skipped, leaving whatever the parameter already held.
            if(value == null)
                return;

            // The value decides how it is written, such as a float, uint, node link or clear, and
            // this material is passed in as the target.
            value.Apply(this, parameter);
        }

        private void SetMetallicPaintDiffuse(MaterialData data, RprValue diffuseColor)
        {
            // Worked values: EdgeBias 0.25 gives falloff1 0.5, falloff2 1 and edgeMix about 0.22.
            // EdgeBias 4 gives falloff1 0, falloff2 max(0, 1 − 3/2) = 0 and edgeMix about 0.89.
            var falloff1 = Math.Max(0f, 1f - (float)Math.Sqrt(data.EdgeBias));
            var falloff2 = Math.Min(1f, Math.Max(0f, 1f - Math.Max(0f, data.EdgeBias - 1f) / 2f));
            var edgeMix = (float)Math.Sqrt(data.EdgeBias / 5f);

            // edgeMix moves the edge colour toward black as EdgeBias grows, for example about 45%
            // at EdgeBias 1.
            RprValue edgeColor = Lerp(new RprFloatValue(data.EdgeColor), new RprFloatValue(0f), new RprFloatValue(edgeMix));

            var aomix = Mul(diffuseColor, new RprFloatValue(data.CoatingColor));
            RprValue reflection = FresnelBlend(diffuseColor, edgeColor, falloff1, falloff2);

            // Without flakes, the paint colour is darkened by reflection weight over 1.125. A
            // weight of 0.9 leaves a factor of 0.2, and any weight of 1.125 or more gives 0.
            if(!data.EnableFlakes)
                reflection = Mul(reflection, new RprFloatValue(1f - Math.Min(1f, data.ReflectionWeight / 1.5f / 0.75f)));

            reflection = Mul(reflection, new RprFloatValue(data.CoatingTint));
            // Replaces the colour that SetFromData just put on DiffuseMultiplier.
            DiffuseMultiplier.SetColor0(reflection);
        }

        private void SetMetallicPaintFlakes(MaterialData data, RprValue normal)
        {
            // Both flake textures tile UvDensity / MetallicFlakeSize times, for example 10 / 0.5 =
            // 20, so smaller flakes repeat more often.
            var uvDensity = data.UvDensity / data.MetallicFlakeSize;

            var flakes = new ImageData
            {
                Id = FlakesNormalTextureId,
                Path = IoUtilities.GetLocalPath(FlakesNormalTexturePath),
                UvScale = new Vector2(uvDensity, uvDensity),
                Multiplier = data.MetallicFlakeAngle * 0.2f,
            };

            var flakeDensity = new ImageData
            {
                Id = FlakesDensityTextureId,
                Path = IoUtilities.GetLocalPath(FlakesDensityTexturePath),
                UvScale = new Vector2(uvDensity, uvDensity),
                Multiplier = data.ReflectionWeight,
            };

            // Flakes are read as a normal map whose strength is MetallicFlakeAngle × 0.2. The
            // density image, scaled by ReflectionWeight, becomes the reflection weight mask.
            var flakesNormal = GetNormal(flakes, true);
            var flakesMask = GetColor(flakeDensity, Color.White);

            // When a bump normal exists, it is averaged with the flake normal, so both keep
            // contributing.
            if(normal != null)
                flakesNormal = Average(normal, flakesNormal);

            SetParameter(Rprx.UberParameter.DIFFUSE_NORMAL, flakesNormal);
            SetParameter(Rprx.UberParameter.REFLECTION_NORMAL, flakesNormal);
            SetParameter(Rprx.UberParameter.REFLECTION_WEIGHT, flakesMask);
        }

        private void SetThinFilm(MaterialData data)
        {
            var thinFilmPerlin = new ImageData
            {
                Id = PerlinNoiseTextureId,
                Path = IoUtilities.GetLocalPath(PerlinNoiseIdTexturePath),
            };

            var thinFilmGradient = new ImageData
            {
                Id = ThinFilmGradientTextureId,
                Path = IoUtilities.GetLocalPath(ThinFilmGradientTexturePath),
            };

            var cap = new RprFloatValue(0.8f);
            var scale = new RprFloatValue(0.5f);
            var maxMix = new RprFloatValue(2.5f);

            var n = InputLookup(Rpr.MaterialNodeLookup.N);
            var invec = InputLookup(Rpr.MaterialNodeLookup.INVEC);
            // With ThinFilmIor 2, tPriorMix is 0 and the factor is 4. Thickness 800 with variation
            // 0.05 gives 800/16000 × 4 × max(1, 0.5) = 0.2.
            var tPriorMix = (data.ThinFilmIor - 2f) / 4f;
            var tScale = data.ThinFilmThickness / 16000f * Maths.Lerp(4f, 1f, tPriorMix) * Math.Max(1f, data.ThinFilmThicknessVariation * 10f);
            // The dot of the incoming vector and the normal changes with viewing angle. Scaled by
            // tScale, it shifts where the gradient is sampled.
            var dot = Dot3(invec, n);
            var scaledDot = Mul(dot, new RprFloatValue(tScale));

            // The UV source is swapped while the two textures are built, and each GetColor uses
            // the source current at that moment. It is restored afterwards so later lookups on
            // this material use the original mapping.
            var oldUv = UvSource;

            SetUvSource(Mul(AutoUvMap(), scale));
            // The perlin texture is sampled at half-scale auto UVs and multiplied by variation ×
            // tScale, which breaks up the film bands.
            var perlinOffset = Mul(GetColor(thinFilmPerlin, Color.White), new RprFloatValue(data.ThinFilmThicknessVariation * tScale));
            
            // The gradient is sampled at the wrapped sum of view term and noise, so the colour
            // cycles as the sum passes each whole number.
            SetUvSource(Wrap(Add(scaledDot, perlinOffset), RprFloatValue.One));
            var filmScale = GetColor(thinFilmGradient, Color.White);

            SetUvSource(oldUv);
            
            // Example: Fresnel 0.2 × 2.5 gives a 0.5 mask. Fresnel 0.4 would give 1.0, which is
            // capped at 0.8.
            var filmMask = Min(Mul(Fresnel(new RprFloatValue(data.ThinFilmIor)), maxMix), cap);
            // Thickness at or below 500 zeroes the mask, 800 gives 0.6, and 1000 or more gives 1.
            filmMask = Mul(filmMask, new RprFloatValue(Maths.Clamp((data.ThinFilmThickness - 500f) / 500f, 0f, 1f)));

            // Where the mask is zero the factor stays white, so the reflection colour is left
            // unchanged.
            filmScale = Lerp(RprFloatValue.White, filmScale, filmMask);

            var reflectionColor = data.ReflectionColorImage;
            if(reflectionColor != null)
            {
                // The reflection image is multiplied in only when it has LDR image data loaded or
                // its path is empty.
                if(reflectionColor.ImageLdr != null || string.IsNullOrEmpty(reflectionColor.Path))
                    filmScale = Mul(filmScale, GetColor(reflectionColor, Color.White));
            }

            // This replaces the REFLECTION_COLOR set in SetFromData, so only the film factor and
            // optional image remain in it.
            SetParameter(Rprx.UberParameter.REFLECTION_COLOR, filmScale);
        }

        private void Commit()
        {
            // While neither shapes nor nodes are attached, the commit is deferred, and
            // AttachToShape or AttachToMaterialNode commits later.
            if(_attachedShapes.Count > 0 || _attachedNodes.Count > 0)
                Rprx.MaterialCommit(XPtr, Ptr);
        }

        private bool IsAttachedToNode(RprMaterialNode node, string input)
        {
            return _attachedNodes.Any(n => n.Item1 == node && n.Item2 == input);
        }

        private void AttachToNode(RprMaterialNode node, string input)
        {
            // The native link is made first, then the node records this material.
            Rprx.MaterialAttachMaterial(XPtr, node.Ptr, input, Ptr);
            node.AttachUberMaterial(this);
        }

        private void DetachFromNode(RprMaterialNode node, string input)
        {
            Rprx.MaterialDetachMaterial(XPtr, node.Ptr, input, Ptr);
            node.DetachUberMaterial(this);
        }

        private void DetachFromNodes()
        {
            // Every stored pair is unlinked natively before the list is cleared in one step, which
            // avoids changing the list during the loop.
            foreach(var tuple in _attachedNodes)
                DetachFromNode(tuple.Item1, tuple.Item2);

            _attachedNodes.Clear();
        }

        private void DetachFromShapes()
        {
            // Uses the shape list kept by the base class. Each shape is unlinked natively and told
            // to drop its uber material before the list is cleared.
            foreach(var shape in _attachedShapes)
            {
                Rprx.ShapeDetachMaterial(XPtr, shape.Ptr, Ptr);
                shape.DetachUberMaterial();
            }

            _attachedShapes.Clear();
        }
    }
}
