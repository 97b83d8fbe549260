/*
 * Refraction material node. The full constructor builds the node through the plain one, then sets
 * its color, normal and Ior inputs.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprRefractionShader : RprShader
    {
        public RprRefractionShader(RprMaterialSystem system) : base(system, MaterialNodeType.REFRACTION)
        {
        }

        public RprRefractionShader(RprMaterialSystem system, RprValue color, RprValue normal, RprValue ior) : this(system)
        {
            SetColor(color);
            SetNormal(normal);
            SetIor(ior);
        }
    }
}
