/*
 * Declares a shader node of the UBERV2 type that adds no inputs beyond its base.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprUberShader : RprShader
    {
        public RprUberShader(RprMaterialSystem system)
            : base(system, MaterialNodeType.UBERV2)
        {
        }
    }
}
