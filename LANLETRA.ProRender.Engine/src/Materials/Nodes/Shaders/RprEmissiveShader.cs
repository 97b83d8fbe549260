/*
 * Emission material node. The second constructor builds the node through the first, then sets its
 * color input from the given value.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprEmissiveShader : RprShader
    {
        public RprEmissiveShader(RprMaterialSystem system) : base(system, MaterialNodeType.EMISSIVE)
        {
        }

        public RprEmissiveShader(RprMaterialSystem system, RprValue color) : this(system)
        {
            SetColor(color);
        }
    }
}
