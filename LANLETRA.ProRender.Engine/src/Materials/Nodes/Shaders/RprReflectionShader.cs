/*
 * Reflection material node. The two-value constructor builds the node through the plain one, then
 * sets its color and normal inputs.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprReflectionShader : RprShader
    {
        public RprReflectionShader(RprMaterialSystem system) : base(system, MaterialNodeType.REFLECTION)
        {
        }
        
        public RprReflectionShader(RprMaterialSystem system, RprValue color, RprValue normal) : this(system)
        {
            SetColor(color);
            SetNormal(normal);
        }
    }
}
