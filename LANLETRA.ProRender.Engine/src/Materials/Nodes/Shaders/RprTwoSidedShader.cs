/*
 * Two-sided material node that combines two shaders, one for front faces and one for back faces.
 * Each setter wires the given shader into the matching FrontFace or BackFace input through
 * SetInput.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Shaders
{
    public class RprTwoSidedShader : RprShader
    {
        public RprTwoSidedShader(RprMaterialSystem system) : base(system, MaterialNodeType.TWOSIDED)
        {
        }

        public RprTwoSidedShader(RprMaterialSystem system, RprShader frontFace, RprShader backFace) : this(system)
        {
            SetFrontFace(frontFace);
            SetBackFace(backFace);
        }

        public void SetFrontFace(RprShader shader)
        {
            SetInput(FrontFace, shader);
        }

        public void SetBackFace(RprShader shader)
        {
            SetInput(BackFace, shader);
        }
    }
}
