/*
 * Defines a toon closure shader node. Its full constructor sets color, normal and roughness
 * through the shader base, and sets the diffuse ramp as a named material input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public sealed class RprToonClosureShader : RprShader
    {
        public RprToonClosureShader(RprMaterialSystem system) : base(system, MaterialNodeType.TOON_CLOSURE)
        {
        }

        /// <summary>
        /// Calls the single-argument constructor first, so the node exists before its inputs are
        /// set.
        /// </summary>
        public RprToonClosureShader(RprMaterialSystem system,
            RprValue color,
            RprValue diffuseRamp,
            RprValue normal,
            RprValue roughness) : this(system)
        {
            SetColor(color);
            SetNormal(normal);
            SetRoughness(roughness);
            SetInput(MaterialInput.DIFFUSE_RAMP, diffuseRamp);
        }
    }
}
