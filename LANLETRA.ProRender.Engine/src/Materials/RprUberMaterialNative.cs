/*
 * Drives one UBERV2 shader node from a MaterialData record. Each feature group (diffuse,
 * reflection, refraction, coating, emission, subsurface, backscatter, transparency and bump)
 * either writes its shader inputs or sets its weight to zero. SetFromData is the single entry
 * point; it returns early when the data equals the stored Data, so ApplyEmissiveMultiplier clears
 * Data first to force a rebuild. The metallic-paint and thin-film helpers build extra node graphs
 * from bundled textures and write into DiffuseMultiplier or the reflection inputs. Several inputs
 * are only set when the context is not hybrid, and every rebuild reattaches the shader to each
 * attached shape before raising Changed.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using CoreInterface = LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Framework.Utilities;
using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.Materials
{
    /// <summary>
    /// The Uber material as defined by Tahoe
    /// </summary>
    public class RprUberMaterialNative : RprNodeMaterial
    {
        /// <summary>
        /// Ids and relative paths of the bundled textures loaded by the flakes and thin-film
        /// graphs. The paths are resolved with IoUtilities.GetLocalPath when each ImageData is
        /// built.
        /// </summary>
        const string FlakesNormalTextureId = "__prorender_flakes_normal__";
        const string FlakesNormalTexturePath = @"ProRender\textures\flakes_normal.png";

        const string FlakesDensityTextureId = "__prorender_flakes_density__";
        const string FlakesDensityTexturePath = @"ProRender\textures\flakes_density.png";

        const string PerlinNoiseTextureId = "__prorender_perlin_noise__";
        const string PerlinNoiseIdTexturePath = @"ProRender\textures\perlin_noise.png";

        const string ThinFilmGradientTextureId = "__prorender_thin_film_gradient__";
        const string ThinFilmGradientTexturePath = @"ProRender\textures\thin_film_gradient.png";

        /// <summary>
        /// Displacement is applied per shape in SetFromData, so a material whose bump is a
        /// displacement map reports itself as not instance compatible.
        /// </summary>
        public override bool IsInstanceCompatible => !Data.BumpIsDisplacement;

        public RprUberMaterialNative(RprMaterialSystem system, RprImages images, 
            RprValue uvSource = null)
            : base(system, images, uvSource)
        {
            // The UBERV2 node doubles as this material's native handle, so _ptr points at the
            // surface shader.
            SurfaceShader = CreateShader(MaterialNodeType.UBERV2);
            _ptr = SurfaceShader.Ptr;
        }

        private List<Tuple<RprMaterialNode, MaterialInput>> _attachedNodes = new List<Tuple<RprMaterialNode, MaterialInput>>();

        public RprUberMaterialNative(RprMaterialSystem system, RprImages images, MaterialData data,
            RprValue uvSource = null)
            : this(system, images, uvSource)
        {
            SetFromData(data);
        }

        /// <summary>
        /// The data is set again, so that its emission takes the new multiplier.
        /// </summary>
        public override void ApplyEmissiveMultiplier()
        {
            // SetFromData returns early when its argument equals Data. Clearing Data first makes
            // the rebuild happen, so the current System.EmissiveMultiplier is read again.
            var data = Data;
            Data = null;
            SetFromData(data);
        }

        /// <summary>
        /// Order matters here. Diffuse runs first so that metallic paint can overwrite
        /// DiffuseMultiplier. Reflection runs before the flakes, which replace
        /// UBER_REFLECTION_WEIGHT. Thin film runs last because it replaces UBER_REFLECTION_COLOR.
        /// </summary>
        public void SetFromData(MaterialData data)
        {
            // Equal data leaves the shader and shapes untouched, and Changed is not raised.
            if (data.Equals(Data))
                return;

            // Data is stored before building because later steps read Data instead of data: the
            // emission intensity, the displacement image and the thin-film reflection image.
            Data = data;

            // This is computed even when diffuse is off, because metallic paint and
            // reflection-from-diffuse reuse it.
            RprValue diffuseColor = GetColor(data.DiffuseColorImage, data.DiffuseColor);

            if (data.HasDiffuse)
            {
                // The diffuse colour goes through the shared DiffuseMultiplier node. Metallic
                // paint and diffuse-coloured emission reuse that same node.
                DiffuseMultiplier.SetColor0(diffuseColor);
                SetParameter(MaterialInput.UBER_DIFFUSE_COLOR, DiffuseMultiplier);
                SetParameter(MaterialInput.UBER_DIFFUSE_WEIGHT, data.DiffuseWeight);
                // Roughness is passed as its square root, so 0.25 becomes 0.5.
                SetParameter(MaterialInput.UBER_DIFFUSE_ROUGHNESS, (float)Math.Sqrt(data.DiffuseRoughness));
            }
            else
            {
                // With diffuse off, the multiplier colour is reset to one so that a colour left
                // from earlier data does not leak into emission-from-diffuse.
                DiffuseMultiplier.SetColor0(RprFloatValue.One);
                SetParameter(MaterialInput.UBER_DIFFUSE_COLOR, DiffuseMultiplier);
                SetParameter(MaterialInput.UBER_DIFFUSE_WEIGHT, 0);
            }

            if (data.IsMetallicPaint)
            {
                SetMetallicPaintDiffuse(data, diffuseColor);
            }

            if (data.HasReflection)
            {
                // convert from metallic paint coating
                RprValue reflectionColor;

                if (data.ReflectionColorIsDiffuse)
                    reflectionColor = diffuseColor;
                else
                    reflectionColor = GetColor(data.ReflectionColorImage, data.ReflectionColor);

                if (data.IsMetallicPaint)
                {
                    // For metallic paint the reflection colour is scaled by the coating tint.
                    reflectionColor = Mul(reflectionColor, new RprFloatValue(data.CoatingTint));
                }

                RprValue anisotropyRotation = GetColor(data.ReflectionAnisotropyRotationImage, data.ReflectionAnisotropyRotation, false, false);
                // Texture or constant roughness is raised to 0.5 inside the node graph, so 0.36
                // becomes 0.6. This is the same square-root mapping as diffuse, but evaluated per
                // texel.
                RprValue roughness = Pow(GetColor(data.ReflectionRoughnessImage, data.ReflectionRoughness), new RprFloatValue(0.5f));

                SetParameter(MaterialInput.UBER_REFLECTION_COLOR, reflectionColor);
                SetParameter(MaterialInput.UBER_REFLECTION_WEIGHT, data.ReflectionWeight);
                SetParameter(MaterialInput.UBER_REFLECTION_ROUGHNESS, roughness);
                SetParameter(MaterialInput.UBER_REFLECTION_ANISOTROPY, data.ReflectionAnisotropy);
                SetParameter(MaterialInput.UBER_REFLECTION_ANISOTROPY_ROTATION, anisotropyRotation);
                // The mode tells the shader whether to read metalness or IOR, so only the matching
                // input is written below.
                SetParameter(MaterialInput.UBER_REFLECTION_MODE, data.ReflectionIsMetallic ? UberMaterialMode.METALNESS : UberMaterialMode.PBR);

                // only apply metallic or IOR up to the mode
                if (data.ReflectionIsMetallic)
                    SetParameter(MaterialInput.UBER_REFLECTION_METALNESS, data.ReflectionMetalness);
                else
                    SetParameter(MaterialInput.UBER_REFLECTION_IOR, data.ReflectionIor);

            }
            else
            {
                SetParameter(MaterialInput.UBER_REFLECTION_WEIGHT, 0);
            }

            if (data.HasRefraction)
            {
                SetParameter(MaterialInput.UBER_REFRACTION_COLOR, data.RefractionColor);
                SetParameter(MaterialInput.UBER_REFRACTION_WEIGHT, data.RefractionWeight);
                SetParameter(MaterialInput.UBER_REFRACTION_ROUGHNESS, Pow(GetRoughness(data.RefractionRoughness), new RprFloatValue(0.5f)));
                SetParameter(MaterialInput.UBER_REFRACTION_IOR, data.RefractionIor);

                // Thin surface, absorption and caustics inputs are only written off hybrid. On
                // hybrid they keep whatever value they had before.
                if (!this.System.Context.IsHybrid)
                {
                    SetParameter(MaterialInput.UBER_REFRACTION_THIN_SURFACE, (uint)(data.RefractionIsThinSurface ? 1 : 0));
                    SetParameter(MaterialInput.UBER_REFRACTION_ABSORPTION_DISTANCE, data.RefractionAbsoprtionDistance);
                    SetParameter(MaterialInput.UBER_REFRACTION_ABSORPTION_COLOR, data.RefractionAbsoprtionColor);
                    SetParameter(MaterialInput.UBER_REFRACTION_CAUSTICS, (uint)(data.RefractionCaustics ? 1 : 0));

                    // This overrides the IOR written above, so it must come after that earlier
                    // write.
                    if (data.RefractionIsThinSurface)
                    {
                        // for thin surface materials use 1 IOR
                        // from tahoe
                        SetParameter(MaterialInput.UBER_REFRACTION_IOR, 1.0f);
                    }
                }
            }
            else
            {
                SetParameter(MaterialInput.UBER_REFRACTION_WEIGHT, 0);
            }

            if (data.HasCoating)
            {
                SetParameter(MaterialInput.UBER_COATING_COLOR, data.CoatingColor);
                SetParameter(MaterialInput.UBER_COATING_WEIGHT, data.CoatingWeight);
                SetParameter(MaterialInput.UBER_COATING_ROUGHNESS, data.CoatingRoughness);
                SetParameter(MaterialInput.UBER_COATING_MODE, data.CoatingIsMetallic ? UberMaterialMode.METALNESS : UberMaterialMode.PBR);
                SetParameter(MaterialInput.UBER_COATING_METALNESS, data.CoatingMetalness);
                SetParameter(MaterialInput.UBER_COATING_IOR, data.CoatingIor);
            }
            else
            {
                SetParameter(MaterialInput.UBER_COATING_WEIGHT, 0);
            }

            if (data.HasEmission)
            {
                // paint calculations...
                RprValue emissionColor;

                if (data.EmissionColorIsDiffuse)
                {
                    // Using the DiffuseMultiplier node means the metallic-paint colour also
                    // carries into the emission.
                    emissionColor = DiffuseMultiplier;
                }
                else
                {
                    emissionColor = new RprFloatValue(data.EmissionColor);
                }

                // other stuff from Tahoe's calculations
                emissionColor = Mul(emissionColor, new RprFloatValue(Data.EmissionIntensity * System.EmissiveMultiplier));

                RprValue weight = new RprFloatValue(data.EmissionWeight);

                // With transparency, the weight becomes the transparency image scaled by Opacity ×
                // EmissionWeight. For example, opacity 0.5 and weight 0.8 give 0.4. The inversion
                // flag passed here is the opposite of TransparencyIsInverted.
                if (data.HasTransparency)
                {
                    weight = GetModulatedColor(data.TransparencyImage,
                        data.Opacity * data.EmissionWeight, !data.TransparencyIsInverted);
                }

                SetParameter(MaterialInput.UBER_EMISSION_COLOR, emissionColor);
                SetParameter(MaterialInput.UBER_EMISSION_WEIGHT, weight);

                if (!this.System.Context.IsHybrid)
                {
                    SetParameter(MaterialInput.UBER_EMISSION_MODE, data.EmissionIsDoubleSided ? UberMaterialEmissionMode.DOUBLESIDED : UberMaterialEmissionMode.SINGLESIDED);
                }
            }
            else
            {
                SetParameter(MaterialInput.UBER_EMISSION_WEIGHT, 0);
            }

            // On hybrid, subsurface inputs are neither set nor zeroed. The same applies to
            // backscatter below.
            if (!this.System.Context.IsHybrid)
            {
                if (data.HasSss)
                {
                    SetParameter(MaterialInput.UBER_SSS_WEIGHT, data.SssWeight);
                    SetParameter(MaterialInput.UBER_SSS_SCATTER_COLOR, data.SssScatterColor);
                    SetParameter(MaterialInput.UBER_SSS_SCATTER_DISTANCE, data.SssScatterDistance);
                    SetParameter(MaterialInput.UBER_SSS_SCATTER_DIRECTION, data.SssScatterDirection);
                    SetParameter(MaterialInput.UBER_SSS_MULTISCATTER, (uint)(data.SssIsMultiscatter ? 1 : 0));
                }
                else
                {
                    SetParameter(MaterialInput.UBER_SSS_WEIGHT, 0);
                }
            }

            if (!this.System.Context.IsHybrid)
            {
                if (data.HasBackScatter)
                {
                    SetParameter(MaterialInput.UBER_BACKSCATTER_WEIGHT, data.BackScatterWeight);
                    SetParameter(MaterialInput.UBER_BACKSCATTER_COLOR, data.BackScatterColor);
                }
                else
                {
                    SetParameter(MaterialInput.UBER_BACKSCATTER_WEIGHT, 0);
                }
            }

            if (data.HasTransparency)
            {
                // The inversion flag is passed straight to GetColor here. The emission weight
                // above passes the opposite flag.
                RprValue transparency = GetColor(data.TransparencyImage, data.Transparency, data.TransparencyIsInverted);
                SetParameter(MaterialInput.UBER_TRANSPARENCY, transparency);
            }
            else
            {
                // Transparency is set to zero explicitly so that a value from earlier data does
                // not persist.
                SetParameter(MaterialInput.UBER_TRANSPARENCY, new RprFloatValue(0.0f));
            }

            RprValue normal = null;

            // Displacement bumps are not fed to any normal input. The shapes receive them in the
            // loop below.
            if (data.HasBump && data.BumpIsDisplacement)
            {
                // we don't need to handle tis because the functionality for displace is handled by 
                // seting on the shape objects
                RprValue value = GetColor(data.BumpImage, Color.White, false, false);
            }
            else if (data.HasBump)
            {
                // One normal node feeds the diffuse input, the coating input when coating is on,
                // and, off hybrid, the reflection and refraction inputs.
                normal = GetNormal(data.BumpImage, data.BumpIsNormal);

                SetParameter(MaterialInput.UBER_DIFFUSE_NORMAL, normal);

                if (data.HasCoating)
                {
                    SetParameter(MaterialInput.UBER_COATING_NORMAL, normal);
                }

                if (!this.System.Context.IsHybrid)
                {
                    // hybrid doesn't support normals on these
                    SetParameter(MaterialInput.UBER_REFLECTION_NORMAL, normal);
                    SetParameter(MaterialInput.UBER_REFRACTION_NORMAL, normal);
                }

            }
            else if (data.IsMetallicPaint && data.EnableFlakes && !this.System.Context.IsHybrid)
            {
                // the hybrid pro render significantly scales this texture back
                SetMetallicPaintFlakes(data, normal);

                if (!this.System.Context.IsHybrid)
                {
                    SetParameter(MaterialInput.UBER_COATING_NORMAL, new RprClearNodeValue());
                    SetParameter(MaterialInput.UBER_REFRACTION_NORMAL, new RprClearNodeValue());
                }
            }
            else if (!this.System.Context.IsHybrid)  // hybrid doesn't support normals on these
            {
                // With no bump and no flakes, and off hybrid, all four normal inputs get a bump
                // node over a cleared value, replacing any normal set by earlier data. On hybrid
                // nothing is written here.
                RprBumpNode bump = Bump(new RprClearNodeValue(), false);

                SetParameter(MaterialInput.UBER_DIFFUSE_NORMAL, bump);
                SetParameter(MaterialInput.UBER_COATING_NORMAL, bump);
                SetParameter(MaterialInput.UBER_REFLECTION_NORMAL, bump);
                SetParameter(MaterialInput.UBER_REFRACTION_NORMAL, bump);
            }


            // Thin film must follow the reflection block because it replaces
            // UBER_REFLECTION_COLOR.
            if (data.IsThinFilm)
            {
                SetThinFilm(data);
            }

            // set parameters on all the attachedShapes
            foreach (var shape in _attachedShapes)
            {
                // Each attached shape is pointed at the surface shader again after every rebuild.
                CoreInterface.ShapeSetMaterial(shape.Ptr, SurfaceShader.Ptr);

                if (!this.System.Context.IsHybrid)
                {
                    // if this is a displacement map attach it
                    // hybrid doesn't support normals on these
                    if (data.HasBump && data.BumpIsDisplacement)
                    {
                        // The displacement scale runs from 0 to the bump image's Multiplier, and
                        // the image itself is attached as the shape's displacement material.
                        CoreInterface.ShapeSetDisplacementScale(shape.Ptr, 0.0f, Data.BumpImage.Multiplier);
                        shape.SetDisplacementMaterial(this.ImageTexture(Data.BumpImage, false));
                    }
                    // if not set displacement to null
                    else if (!this.System.Context.IsHybrid)
                    {
                        // Otherwise displacement is cleared, so a shape that had it from earlier
                        // data loses it.
                        shape.SetDisplacementMaterial(null);
                    }
                }
            }

            // Changed is raised once, after all inputs and shapes are updated.
            Changed();
        }

        /// <summary>
        /// These overloads wrap raw values before applying them. Floats and colours become
        /// RprFloatValue, enums become RprUintValue and nodes become RprNodeValue.
        /// </summary>
        public void SetParameter(MaterialInput parameter, float value)
        {
            SurfaceShader.SetInput(parameter, new RprFloatValue(value));
        }

        public void SetParameter(MaterialInput parameter, System.Enum value)
        {
            SurfaceShader.SetInput(parameter, new RprUintValue(value));
        }

        public void SetParameter(MaterialInput parameter, Color color)
        {
            SurfaceShader.SetInput(parameter, new RprFloatValue(color));
        }

        public void SetParameter(MaterialInput parameter, RprMaterialNode node)
        {
            SurfaceShader.SetInput(parameter, new RprNodeValue(node));
        }

        public void SetParameter(MaterialInput parameter, RprValue value)
        {
            // A null value is ignored, so the input keeps whatever it held before.
            if (null == value)
                return;

            value.Apply(SurfaceShader, parameter);
        }

        private void SetMetallicPaintDiffuse(MaterialData data, RprValue diffuseColor)
        {
            // For EdgeBias 0.25 the values are edgeColor 0.5, curveColor 1 and factor about 0.22.
            // For EdgeBias 3 they are edgeColor 0, curveColor 0 and factor about 0.77. The factor
            // exceeds 1 above EdgeBias 5.
            float edgeColor = Math.Max(0.0f, 1.0f - (float)Math.Sqrt(data.EdgeBias));
            float curveColor = Math.Min(1.0f, Math.Max(0.0f, 1.0f - Math.Max(0.0f, data.EdgeBias - 1.0f) / 2.0f));
            float edgeColorFactor = (float)Math.Sqrt(data.EdgeBias / 5.0f);

            // Blends from EdgeColor toward black by edgeColorFactor.
            RprValue edgeColorV = Lerp(new RprFloatValue(data.EdgeColor), new RprFloatValue(0), new RprFloatValue(edgeColorFactor));

            RprValue diffuseColorV = Mul(diffuseColor, new RprFloatValue(data.CoatingColor));
            RprValue metallicColorV = null;

            // hybrid doesn't support FresnelBlend
            if (!this.System.Context.IsHybrid)
            {
                // Off hybrid, the diffuse and edge colours are Fresnel-blended. Hybrid falls back
                // to the plain diffuse colour.
                metallicColorV = FresnelBlend(diffuseColor, edgeColorV, edgeColor, curveColor);
            }
            else
            {
                metallicColorV = diffuseColor;
            }

            if (!data.EnableFlakes)
            {
                // Without flakes, the colour is darkened by 1 − min(1, ReflectionWeight / 1.125).
                // A weight of 0.5 gives about 0.56, and any weight of 1.125 or more gives 0.
                metallicColorV = Mul(metallicColorV, 
                    new RprFloatValue(1.0f - Math.Min(1, data.ReflectionWeight / 1.5f / 0.75f)));
            }

            metallicColorV = Mul(metallicColorV, new RprFloatValue(data.CoatingTint));

            // DiffuseMultiplier is already bound to the diffuse colour input, so changing its
            // colour updates the shader.
            DiffuseMultiplier.SetColor0(metallicColorV);
        }

        private void SetMetallicPaintFlakes(MaterialData data, RprValue normal)
        {
            // UV scale is UvDensity divided by flake size, so 10 / 0.5 tiles both textures 20
            // times. A flake size of 0 yields an infinite float scale.
            float density = data.UvDensity / data.MetallicFlakeSize;

            ImageData flakesNormalData = new ImageData()
            {
                Id = FlakesNormalTextureId, 
                Path = IoUtilities.GetLocalPath(FlakesNormalTexturePath),
                UvScale = new Vector2(density, density),
                Multiplier = data.MetallicFlakeAngle * 1.2f, 
                UvTriplanar = true
            };

            ImageData flakesDensityData = new ImageData()
            {
                Id = FlakesDensityTextureId, 
                Path = IoUtilities.GetLocalPath(FlakesDensityTexturePath),
                UvScale = new Vector2(density, density),
                Multiplier = data.ReflectionWeight, 
                UvTriplanar = true
            };

            // The flakes normal texture is scaled by 1.2 × MetallicFlakeAngle, and the density
            // texture by ReflectionWeight. Both are sampled triplanar.
            RprValue flakesNormal = GetNormal(flakesNormalData, true);
            RprValue flakesDensity = GetColor(flakesDensityData, Color.White);

            if (null != normal)
            {
                // When a bump normal is passed in, it is averaged with the flakes normal.
                flakesNormal = Average(normal, flakesNormal);
            }

            SetParameter(MaterialInput.UBER_DIFFUSE_NORMAL, flakesNormal);
            // The density texture replaces the constant reflection weight set earlier in
            // SetFromData.
            SetParameter(MaterialInput.UBER_REFLECTION_WEIGHT, flakesDensity);
        }


        private void SetThinFilm(MaterialData data)
        {


            ImageData perlinNoiseData = new ImageData()
            {
                Id = PerlinNoiseTextureId, 
                Path = IoUtilities.GetLocalPath(PerlinNoiseIdTexturePath)
            };

            ImageData thinFilmGradient = new ImageData()
            {
                Id = ThinFilmGradientTextureId, 
                Path = IoUtilities.GetLocalPath(ThinFilmGradientTexturePath)
            };

            RprValue max = new RprFloatValue(0.8f);
            RprValue multiplier = new RprFloatValue(0.5f);
            RprValue multiplier2 = new RprFloatValue(2.5f);

            RprValue normal = InputLookup(MaterialNodeLookup.N);
            RprValue inVec = InputLookup(MaterialNodeLookup.INVEC);

            // newIOR maps ThinFilmIor 2 to 0 and 6 to 1. For thickness 800 and variation 0.05,
            // gain is 0.05 × Maths.Lerp(4, 1, newIOR) × max(1, 0.5).
            var newIOR = (data.ThinFilmIor - 2.0f) / 4.0f;
            var gain = data.ThinFilmThickness / 16000.0f * Maths.Lerp(4.0f, 1.0f, newIOR) * Math.Max(1.0f, data.ThinFilmThicknessVariation * 10.0f);

            // The view-angle term is the dot product of the incoming vector and the normal, scaled
            // by gain.
            RprValue noise = Mul(Dot3(inVec, normal), new RprFloatValue(gain));
            RprValue savedUv = UvSource;
            // GetColor samples through the current UV source. The perlin texture is therefore read
            // at half-scale auto UVs, and the gradient is then read at the wrapped noise value.
            // The saved source is restored afterwards so that later lookups use the material's own
            // UVs.
            SetUvSource(Mul(AutoUvMap(), multiplier));


            RprValue mulNoise = Mul(GetColor(perlinNoiseData, Color.White), new RprFloatValue(data.ThinFilmThicknessVariation * gain));
            // Adds the view term to the perlin noise scaled by variation × gain, then wraps the
            // sum by 1 to form the gradient lookup coordinate.
            RprValue wrapNoise = Wrap(Add(noise, mulNoise), RprFloatValue.One);

            SetUvSource(wrapNoise);

            RprValue color = GetColor(thinFilmGradient, Color.White);

            // restore
            SetUvSource(savedUv);


            // The Fresnel term at the film IOR is scaled by 2.5 and capped at 0.8.
            RprValue index = Min(Mul(Fresnel(new RprFloatValue(data.ThinFilmIor)), multiplier2), max);

            // from calculations to make 100nm = 0 and 600nm = 1
            index = Mul(index, new RprFloatValue(Maths.Clamp((data.ThinFilmThickness - 500.0f) / 500.0f, 0.0f, 1.0f)));

            // An index of 0 leaves plain white, and larger values move toward the gradient colour.
            color = Lerp(RprFloatValue.White, color, index);

            if(null != Data.ReflectionColorImage)
            {
                // The reflection image is multiplied in only when it has LDR data or an empty
                // path.
                if(null != Data.ReflectionColorImage.ImageLdr || string.IsNullOrEmpty(Data.ReflectionColorImage.Path))
                    color = Mul(color, GetColor(Data.ReflectionColorImage, Color.White));
            }

            // This replaces the reflection colour written in the reflection block.
            SetParameter(MaterialInput.UBER_REFLECTION_COLOR, color);
        }
    }
}
