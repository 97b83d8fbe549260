/*
 * Builds a decal as a shader graph layered over another material. Image textures are sampled
 * through a projected or UV-based coordinate chain and feed a diffuse shader, which can be blended
 * with emission and reflection, and a final blend is weighted by the decal opacity times its alpha
 * or mask. The constructor wires every node once. Update then refills the inputs from DecalData,
 * and returns early when the data, mapping and input material match the previous call. It runs the
 * UV, surface, mask, bump and emission helpers, then attaches the input material as color0 of the
 * final blend and any separate decal material as color1.
 */
using System;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Materials.Decals
{
    public class RprDecalMaterial : RprNodeMaterial
    {
        /// <summary>
        /// Source of the optional separate decal material resolved in UpdateDecalMaterial.
        /// </summary>
        private IRprMaterials _materials;

        /// <summary>
        /// Last values applied by Update, compared on the next call to skip rebuilding the graph.
        /// </summary>
        private DecalData _decalData;
        private DecalMapping _decalMapping;

        /// <summary>
        /// Set false at the start of each rebuilding Update and true only when the graph is
        /// complete. The new data is stored before the early returns, so repeating the same failing
        /// call returns false and leaves this false.
        /// </summary>
        public bool IsValid { get; private set; }

        // This is the material that underlies this decal material
        private RprMaterial _inputMaterial;

        // This is the material applied to the decal surface (optional)
        private RprMaterial _decalMaterial;

        // Shader nodes for decal materials
        private RprInputLookupNode _uvSource;
        /// <summary>
        /// Coordinate chain: the projection output (or transformed mesh UVs in Uv mode) is
        /// multiplied in _uvScale and then offset in _uvOffset, and all three textures sample the
        /// offset result.
        /// </summary>
        private RprUvProceduralNode _uvProject;
        private RprArithmeticNode _uvScale;
        private RprArithmeticNode _uvOffset;
        private RprImageTextureNode _colorTexture;
        private RprImageTextureNode _maskTexture;
        private RprImageTextureNode _bumpTexture;

        private RprDiffuseShader _diffuse;
        private RprBumpNode _normalMap;
        private RprBumpNode _bumpMap;

        /// <summary>
        /// Color texture converted from gamma 2.2 to linear, also handed to a separate decal
        /// material as its diffuse multiplier.
        /// </summary>
        private RprValue _linearColor;
        private RprArithmeticNode _colorAlpha;

        private RprArithmeticNode _maskAlpha;
        private RprArithmeticNode _maskColor;
        private RprArithmeticNode _invertMaskColor;
        private RprArithmeticNode _invertMaskAlpha;

        /// <summary>
        /// Mask-derived alpha chosen in UpdateMask; _opacity multiplies the decal's Opacity by
        /// either this or the color alpha and drives the final blend.
        /// </summary>
        private RprArithmeticNode _combinedAlpha;
        private RprArithmeticNode _maskedColor;
        private RprArithmeticNode _opacity;

        private RprArithmeticNode _emissiveColor;
        private RprEmissiveShader _emissive;
        private RprBlendShader _blendEmissive;

        private RprMicrofacetReflectionShader _reflection;
        private RprMaterialNode _fresnelSchlick;
        private RprBlendShader _blendReflection;

        /// <summary>
        /// Final blend: color0 is the input material, color1 the decal shader or separate decal
        /// material, and the weight is _opacity.
        /// </summary>
        private RprBlendShader _blendFinal;

        /// <summary>
        /// Initializes a new instance of the <see cref="RprDecalMaterial"/> class.
        /// </summary>
        /// <param name="system">
        /// The <see cref="RprMaterialSystem"/> the material belongs to.
        /// </param>
        /// <param name="materials">
        /// The materials used to look up the optional decal material.
        /// </param>
        /// <param name="images">
        /// The images used for the decal textures.
        /// </param>
        public RprDecalMaterial(RprMaterialSystem system, IRprMaterials materials, RprImages images)
            : base(system, images, null)
        {
            _materials = materials;

            // Lookup nodes
            _uvProject = UvProcedural(MaterialNodeUvType.PROJECT);
            _uvSource = InputLookup(MaterialNodeLookup.UV);
            // Null operands are filled later in UpdateUvProjection: the scale goes into _uvScale's
            // color0 and the offset into _uvOffset's color0.
            _uvScale = Mul(null, _uvProject);
            _uvOffset = Add(null, _uvScale);
            // All three textures share the same transformed coordinates, so color, mask and bump
            // stay aligned.
            _colorTexture = ImageTexture(_uvOffset);
            _maskTexture = ImageTexture(_uvOffset);
            _bumpTexture = ImageTexture(_uvOffset);

            // Color filtering
            _linearColor = InvertGamma(_colorTexture, 2.2f);

            // Normal map bump node
            _normalMap = Bump(_bumpTexture, true);
            _bumpMap = Bump(_bumpTexture, false);

            // Alpha channel of the color image, used as opacity when no mask is loaded.
            _colorAlpha = SelectW(_colorTexture);

            // Add to the color when we have a mask, dim when we do not to make it easier to work with
            _maskAlpha = SelectW(_maskTexture);
            // A color mask uses its brightest channel, so a pixel (0.2, 0.7, 0.1) gives 0.7 and
            // its inverted form gives 0.3.
            _maskColor = Max(Max(SelectX(_maskTexture), SelectY(_maskTexture)), SelectZ(_maskTexture));
            _invertMaskColor = Sub(new RprFloatValue(1.0f, 1.0f, 1.0f, 1.0f), _maskColor);
            _invertMaskAlpha = Sub(new RprFloatValue(1.0f, 1.0f, 1.0f, 1.0f), _maskAlpha);

            // Combined alpha value, with and without a mask
            _combinedAlpha = Mul(new RprFloatValue(1.0f, 1.0f, 1.0f, 1.0f), null);
            // Both operands are set later: the decal Opacity in UpdateSurfaceProperties and the
            // alpha source in UpdateMask.
            _opacity = Mul(null, null);

            // Mask component
            _maskedColor = Mul(_linearColor, _combinedAlpha);

            // Diffuse shader
            _diffuse = DiffuseShader(_linearColor, null);

            // Emission shader and blend
            _emissiveColor = Mul(_maskedColor, null);
            _emissive = EmissiveShader(_emissiveColor);
            _blendEmissive = BlendShader(_diffuse, _emissive, null);

            // Reflection shader and blend
            _reflection = MicrofacetReflectionShader();
            _fresnelSchlick = FresnelSchlick(null);
            // Fresnel weight blends the decal's base shader toward reflection; Update later
            // rewires color0 to the emissive blend when emission is on, and the reflectance comes
            // from UpdateSurfaceProperties.
            _blendReflection = BlendShader(_diffuse, _reflection, _fresnelSchlick);

            // All three inputs are set in Update.
            _blendFinal = BlendShader(null, null, null);

            SurfaceShader = _blendFinal;
        }

        public bool Update(DecalData data, RprMaterial inputMaterial, DecalMapping mapping)
        {
            // Same render data, same mapping and the same input material instance means nothing to
            // rebuild; returning false tells callers no update happened.
            if (data.RenderEquals(_decalData) && mapping.Equals(_decalMapping) && inputMaterial == _inputMaterial)
            {
                return false;
            }

            // State is stored before validation, so an early return below leaves IsValid false for
            // this data.
            IsValid = false;
            _decalData = data;
            _decalMapping = mapping;
            _inputMaterial = inputMaterial;

            // What do we actually have to work with?
            bool hasColor = data.ColorImage != null && data.ColorImage.HasImage;
            bool hasMask = data.MaskImage != null && data.MaskImage.HasImage;
            bool hasBump = false;

            // If we do not have any image data, and do not have a decal material, we can't render
            if (!hasColor && data.Material == null)
            {
                return true;
            }

            // Set up the basic maps and give up if we can't load the images
            ImageWrapType wrapType = data.Repeat ? ImageWrapType.REPEAT : ImageWrapType.CLAMP_TO_BORDER;

            // Without a color image a 1x1 white repeating image is used, giving the decal material
            // a white diffuse multiplier.
            RprImage colorImage = !hasColor
                ? Images.GetImage(1, 1, Color.White, ImageWrapType.REPEAT)
                : Images.GetImage(data.ColorImage, wrapType, true);

            // An image that is not loaded ends the update with IsValid false, while still
            // reporting a change.
            if (!colorImage.IsLoaded)
            {
                return true;
            }

            _colorTexture.SetInputImage(colorImage);

            if (hasMask)
            {
                // Repeat wins; otherwise an inverted mask clamps to its edge texels, while a
                // non-inverted one clamps to the border like the color image.
                ImageWrapType maskWrapType = data.Repeat
                    ? ImageWrapType.REPEAT
                    : data.InvertMask
                        ? ImageWrapType.CLAMP_TO_EDGE
                        : ImageWrapType.CLAMP_TO_BORDER;

                RprImage maskImage = Images.GetImage(data.MaskImage, maskWrapType, true);

                // A mask that fails to load is dropped, so UpdateMask falls back to the color
                // alpha.
                if (maskImage != null && maskImage.IsLoaded)
                {
                    // Solid masks use nearest filtering so their hard edges are not blurred.
                    maskImage.SetFilter(data.HasSolidMask ? ImageFilterType.NEAREST : ImageFilterType.LINEAR);
                    _maskTexture.SetInputImage(maskImage);
                }
                else
                {
                    hasMask = false;
                }
            }

            if (hasBump)
            {
                RprImage bumpImage = null;

                if (bumpImage != null && bumpImage.IsLoaded)
                {
                    _bumpTexture.SetInputImage(bumpImage);
                }
                else
                {
                    hasBump = false;
                }
            }

            // The hasMask passed on reflects the load result above, not just the presence of mask
            // data.
            UpdateUvProjection(data, mapping);
            UpdateSurfaceProperties(data);
            UpdateMask(data, hasMask);
            UpdateBump(data, hasBump);

            // This is the material using the decal image
            RprMaterialNode decalShader = _diffuse;

            // Apply emission, only multiplying the emission channel of the decal by the opacity.
            // In case the decal material has emission in addition to the decal.
            if (UpdateEmissive(data))
            {
                decalShader = _blendEmissive;
            }

            // Apply reflectivity, only multiplying the reflections of the decal by the decals opacity.
            // Do this last due to blend shader ordering
            _blendReflection.SetColor0(decalShader);

            // Reflection is blended in only for positive reflectivity; otherwise the diffuse or
            // emissive shader is used directly.
            RprMaterialNode decalMaterial = data.Reflectivity > 0.0
                ? _blendReflection
                : decalShader;

            // Set before UpdateDecalMaterial so that color1 holds the generated decal shader
            // whenever no separate decal material is attached over it.
            _blendFinal.SetColor1(decalMaterial);
            _blendFinal.SetWeight(_opacity);
            // Plugs the underlying material into color0, so at an _opacity of 0 the input material
            // shows and at 1 the decal does.
            _inputMaterial.AttachToMaterialNode(_blendFinal, "color0");

            UpdateDecalMaterial(data, decalMaterial);

            // Displacement and volume pass through unchanged from the input material.
            SetDisplacementNode(_inputMaterial.DisplacementNode);
            SetVolumeShader(_inputMaterial.VolumeShader);

            IsValid = true;
            return true;
        }

        /// <summary>
        /// Attaches the separate decal material, if any, to color1 of the final blend, tinting its
        /// diffuse with the decal's linear color and sampling it with the decal's coordinates.
        /// </summary>
        private void UpdateDecalMaterial(DecalData data, RprMaterialNode decalShader)
        {
            // Clear it if it isn't set anymore.
            if (_decalMaterial != null)
            {
                // On removal or a change to a different material, the old material's multiplier is
                // cleared and it is detached, then color1 is pointed back at the generated decal
                // shader.
                if (data.Material == null || _decalMaterial.Id != data.Material.Id)
                {
                    _decalMaterial.SetDiffuseMultiplier(null);
                    _decalMaterial.DetachFromMaterialNode(_blendFinal, "color1");
                    _decalMaterial = null;
                    _blendFinal.SetColor1(decalShader);
                }
            }

            // Set the material if we have one
            if (data.Material != null)
            {
                // Runs on every rebuild, including when the Id is unchanged.
                _decalMaterial = _materials.GetMaterial(data.Material, _uvOffset);
                _decalMaterial.SetDiffuseMultiplier(_linearColor);
                _decalMaterial.AttachToMaterialNode(_blendFinal, "color1");
            }
        }

        /// <summary>
        /// In Uv mode the mesh UVs go through the 2x2 part of UvTransform plus its translation,
        /// with scale 1 and offset 0. Otherwise the procedural projection is placed at the
        /// mapping's position and axes, and its output is scaled by the inverse decal size and
        /// offset to the centre.
        /// </summary>
        private void UpdateUvProjection(DecalData data, DecalMapping mapping)
        {
            // Projection method
            if (data.ProjectionType == DecalProjectionType.Uv)
            {
                // UV transformation
                Matrix matrix = data.UvTransform;
                Vector3 offset = matrix.GetTranslation();

                RprArithmeticNode uv0 = SelectX(_uvSource);
                RprArithmeticNode uv1 = SelectY(_uvSource);
                // u' = u*XBasis.X + v*XBasis.Y and v' = u*YBasis.X + v*YBasis.Y; for example
                // XBasis (0,1) and YBasis (-1,0) turn (u,v) into (v,-u).
                RprArithmeticNode uvU = Add(Mul(uv0, new RprFloatValue(matrix.XBasis.X)), Mul(uv1, new RprFloatValue(matrix.XBasis.Y)));
                RprArithmeticNode uvV = Add(Mul(uv0, new RprFloatValue(matrix.YBasis.X)), Mul(uv1, new RprFloatValue(matrix.YBasis.Y)));

                RprArithmeticNode uvTransformed = Add(Combine(uvU, uvV), new RprFloatValue(offset.X, offset.Y, 0.0f, 0.0f));

                _uvScale.SetColor1(uvTransformed);
                _uvScale.SetColor0(1.0f, 1.0f, 1.0f, 1.0f);
                _uvOffset.SetColor0(0.0f, 0.0f, 0.0f, 0.0f);
            }
            else
            {
                // The UV project node
                _uvScale.SetColor1(_uvProject);

                // UV Transform
                RprValue projectionType = GetUvProjectionType(data);
                Vector3 position = mapping.Position;
                Vector3 normal = mapping.Normal;
                Vector3 tangent = mapping.Tangent;
                // Threshold is Depth*BaseSize floored at 0.000001, so a zero or negative depth
                // still yields a positive value.
                float threshold = (float)Math.Max(data.Depth * data.BaseSize, 0.000001);

                _uvProject.SetUvType(projectionType);
                _uvProject.SetOrigin(new RprFloatValue(position.X, position.Y, position.Z, 1.0f));
                // Normal becomes the projection's Z axis and tangent its X axis; these are
                // directions, hence w = 0, while the origin uses w = 1.
                _uvProject.SetZAxis(new RprFloatValue(normal.X, normal.Y, normal.Z, 0.0f));
                _uvProject.SetXAxis(new RprFloatValue(tangent.X, tangent.Y, tangent.Z, 0.0f));
                _uvProject.SetThreshold(new RprFloatValue(threshold, threshold, threshold, 1.0f));

                // Apply UV transformations to the project texture
                float x = (float)(1.0 / (data.Width * data.Scale));
                float y = (float)(1.0 / (data.Height * data.Scale));

                // Mirroring negates the scale; the offset below compensates so the image covers
                // the same span reversed.
                if (data.MirrorX)
                {
                    x = -x;
                }

                if (data.MirrorY)
                {
                    y = -y;
                }

                // The offset re-centres the image and shifts it by mapping.Offset. With Width 2,
                // Scale 1 and zero offset, x = 0.5 and u = 0.25, so a coordinate p maps to 0.5p +
                // 0.25. Mirrored, x = -0.5 and u = 0.75, giving -0.5p + 0.75 over the same span.
                float u = x * -0.5f + 0.5f - mapping.Offset.X * x;
                float v = y * -0.5f + 0.5f - mapping.Offset.Y * y;

                _uvScale.SetColor0(x, y, 1.0f, 1.0f);
                _uvOffset.SetColor0(u, v, 0.0f, 0.0f);
            }
        }

        /// <summary>
        /// Maps the decal projection type to the node's UV type; Uv and any unlisted type fall back
        /// to PROJECT.
        /// </summary>
        private RprValue GetUvProjectionType(DecalData data)
        {
            switch (data.ProjectionType)
            {
                case DecalProjectionType.Project:
                    return new RprUintValue(MaterialNodeUvType.PROJECT);

                case DecalProjectionType.Cylindrical:
                    return new RprUintValue(MaterialNodeUvType.CYLINDICAL);

                case DecalProjectionType.Spherical:
                    return new RprUintValue(MaterialNodeUvType.SPHERICAL);
            }

            return new RprUintValue(MaterialNodeUvType.PROJECT);
        }

        /// <summary>
        /// Copies opacity, roughness and reflectivity, narrowed from double to float, into the
        /// opacity multiplier, the reflection shader and the Fresnel node.
        /// </summary>
        private void UpdateSurfaceProperties(DecalData data)
        {
            // Surface properties
            float opacity = (float)data.Opacity;
            float roughness = (float)data.Roughness;
            float reflectivity = (float)data.Reflectivity;

            _opacity.SetColor0(opacity, opacity, opacity, 1.0f);
            _reflection.SetRoughness(roughness);
            _fresnelSchlick.SetReflectance(reflectivity);
        }

        /// <summary>
        /// Picks one alpha source for both the final blend weight and the emissive color. When a
        /// mask loaded it is one of four variants (alpha or brightest channel, optionally 1 minus
        /// it); otherwise it is the color image's alpha.
        /// </summary>
        private void UpdateMask(DecalData data, bool hasMask)
        {
            if (hasMask)
            {
                if (data.UseMaskAlpha)
                {
                    if (data.InvertMask)
                    {
                        _combinedAlpha.SetColor1(_invertMaskAlpha);
                    }
                    else
                    {
                        _combinedAlpha.SetColor1(_maskAlpha);
                    }
                }
                else
                {
                    if (data.InvertMask)
                    {
                        _combinedAlpha.SetColor1(_invertMaskColor);
                    }
                    else
                    {
                        _combinedAlpha.SetColor1(_maskColor);
                    }
                }

                _opacity.SetColor1(_combinedAlpha);
                _maskedColor.SetColor1(_combinedAlpha);
            }
            else
            {
                _opacity.SetColor1(_colorAlpha);
                _maskedColor.SetColor1(_colorAlpha);
            }
        }

        /// <summary>
        /// Chooses the normal input of the diffuse and reflection shaders from the bump flags, and
        /// clears it on both when hasBump is false.
        /// </summary>
        private void UpdateBump(DecalData data, bool hasBump)
        {
            if (hasBump)
            {
                float scale = (float)data.BumpScale;

                if (data.BumpIsNormal)
                {
                    _normalMap.SetColor(_bumpTexture);
                    _normalMap.SetBumpScale(scale);
                    _diffuse.SetNormal(_normalMap);
                    _reflection.SetNormal(_normalMap);
                }
                else
                {
                    _bumpMap.SetColor(_bumpTexture);
                    _bumpMap.SetBumpScale(scale);
                    _diffuse.SetNormal(_bumpMap);
                    _reflection.SetNormal(_bumpMap);
                }
            }
            else
            {
                _diffuse.SetNormal(new RprClearNodeValue());
                _reflection.SetNormal(new RprClearNodeValue());
            }
        }

        /// <summary>
        /// Returns false when Emissive*Opacity is not positive, which leaves the plain diffuse
        /// shader in use.
        /// </summary>
        private bool UpdateEmissive(DecalData data)
        {
            float emission = (float)(data.Emissive * data.Opacity);

            if (emission <= 0.0f)
            {
                return false;
            }

            // Emissive color is the masked linear color times the emission strength.
            _emissiveColor.SetColor1(emission, emission, emission, 1.0f);

            // Blend weight rises linearly to at most 0.5: an emission of 0.4 gives 0.2, and
            // anything from 1 upward gives 0.5.
            float blend = LANLETRA.ProRender.Framework.Maths.Maths.Lerp(0.0f, 0.5f, LANLETRA.ProRender.Framework.Maths.Maths.Clamp(emission, 0.0f, 1.0f));
            _blendEmissive.SetWeight(blend);

            return true;
        }
    }
}
