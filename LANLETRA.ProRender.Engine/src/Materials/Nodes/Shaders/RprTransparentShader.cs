/*
 * Transparent material node. The second constructor builds the node through the first, then sets
 * its color input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprTransparentShader : RprShader
    {
        public RprTransparentShader(RprMaterialSystem system) : base(system, MaterialNodeType.TRANSPARENT)
        {
        }

        public RprTransparentShader(RprMaterialSystem system, RprValue color) : this(system)
        {
            SetColor(color);
        }
    }
}
