/*
 * Builds a layered surface shader from MaterialData and binds it to each shape attached to the
 * material. SetFromData picks a diffuse or microfacet refraction base and layers a microfacet
 * reflection over it through a Fresnel-weighted blend. When transparency is positive, it also
 * blends in a transparent shader.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using System;

namespace LANLETRA.ProRender.Engine.Materials
{
    public class RprStandardMaterial : RprNodeMaterial
    {
        public RprStandardMaterial(RprMaterialSystem system, RprImages images, RprValue uvSource = null)
            : base(system, images, uvSource)
        {

        }

        /// <summary>
        /// Chains to the other constructor first, so base setup finishes before SetFromData builds
        /// nodes.
        /// </summary>
        public RprStandardMaterial(RprMaterialSystem system, RprImages images, MaterialData data, RprValue uvSource = null)
            : this(system, images, uvSource)
        {
            SetFromData(data);
        }

        public void SetFromData(MaterialData data)
        {
            // Unchanged data returns early, rebuilding no nodes and re-binding no shapes.
            if (data.Equals(Data))
            {
                return;
            }

            Data = data;

            RprValue diffuseColor = GetColor(data.DiffuseColorImage, data.DiffuseColor, false, true);
            RprValue bumpNormal = GetNormal(data.BumpImage, data.BumpIsNormal);

            RprShader diffuseLayer;

            // A weight of zero or below picks the diffuse base, and any positive weight picks
            // refraction. The weight only chooses the layer and is never used as a blend amount.
            if (data.RefractionWeight <= 0f)
            {
                diffuseLayer = DiffuseShader(diffuseColor, bumpNormal);
            }
            else
            {
                RprValue refractionColor = new RprFloatValue(data.RefractionColor);
                RprValue refractionIor = new RprFloatValue(data.RefractionIor);
                RprValue refractionRoughness = GetRoughness(data.RefractionRoughness);

                diffuseLayer = MicrofacetRefractionShader(refractionColor, bumpNormal, refractionIor, refractionRoughness);
            }

            RprValue reflectionColor = new RprFloatValue(data.ReflectionColor);
            RprValue reflectionIor = new RprFloatValue(data.ReflectionIor);
            RprValue reflectionRoughness = new RprFloatValue(data.ReflectionRoughness);

            RprShader reflectionLayer = MicrofacetReflectionShader(reflectionColor, bumpNormal, reflectionIor, reflectionRoughness);

            // The reflection IOR value feeds both the reflection shader and this Fresnel blend
            // amount.
            RprValue shaderBlendAmount = new RprNodeValue(Fresnel(reflectionIor));

            RprBlendShader finalShader = BlendShader(diffuseLayer, reflectionLayer, shaderBlendAmount);

            // For example, a transparency of 0.25 blends the layered shader with a transparent one
            // at 0.25.
            if (data.Transparency > 0f)
            {
                finalShader = BlendShader(finalShader, TransparentShader(null), new RprFloatValue(data.Transparency));
            }

            SurfaceShader = finalShader;

            // Attached shapes still point at the old shader, so each one is re-bound.
            foreach (RprShape shape in _attachedShapes)
            {
                Rpr.ShapeSetMaterial(shape.Ptr, SurfaceShader.Ptr);
            }
        }
    }
}
