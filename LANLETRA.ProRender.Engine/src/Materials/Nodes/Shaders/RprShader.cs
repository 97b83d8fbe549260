/*
 * Common base for shader nodes; it hands the system and node type to the material-node base.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprShader : RprMaterialNode
    {
        public RprShader(RprMaterialSystem system, MaterialNodeType type) : base(system, type)
        {
        }
    }
}
