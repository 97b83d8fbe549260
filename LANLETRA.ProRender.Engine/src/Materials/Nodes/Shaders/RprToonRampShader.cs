/*
 * Builds a TOON_RAMP shader node. The full constructor routes colour, normal and roughness through
 * the RprShader setters and binds the ramp by its DIFFUSE_RAMP input key.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    /// <summary>
    /// A standard toon shader
    /// </summary>
    public sealed class RprToonRampShader : RprShader
    {
        public RprToonRampShader(RprMaterialSystem system) : base(system, MaterialNodeType.TOON_RAMP)
        {

        }

        public RprToonRampShader(RprMaterialSystem system, RprValue color, RprValue diffuseRamp, RprValue normal, RprValue roughness)
            : this(system)
        {
            SetColor(color);
            SetNormal(normal);
            SetRoughness(roughness);
            // The diffuse ramp has no dedicated setter on the base shader, so it is bound through
            // the generic SetInput.
            SetInput(MaterialInput.DIFFUSE_RAMP, diffuseRamp);
        }
    }
}
