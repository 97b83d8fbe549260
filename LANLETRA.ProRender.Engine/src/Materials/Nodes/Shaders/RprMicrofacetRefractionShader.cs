/*
 * Microfacet refraction material node. The full constructor builds the node through the plain one,
 * then sets the color, normal, Ior and roughness inputs in that order.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprMicrofacetRefractionShader : RprShader
    {
        public RprMicrofacetRefractionShader(RprMaterialSystem system) : base(system, MaterialNodeType.MICROFACET_REFRACTION)
        {
        }

        public RprMicrofacetRefractionShader(RprMaterialSystem system, RprValue color, RprValue normal, RprValue ior, RprValue roughness) : this(system)
        {
            SetColor(color);
            SetNormal(normal);
            SetIor(ior);
            SetRoughness(roughness);
        }
    }
}
