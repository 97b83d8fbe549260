/*
 * Material whose surface shader is an emissive node carrying a color. Update sets the new color on
 * that same shader instead of building another.
 */
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Lights
{
    public class RprLightMaterial : RprNodeMaterial
    {
        public RprLightMaterial(RprMaterialSystem system, Color color) : base(system)
        {
            SurfaceShader = EmissiveShader(new RprFloatValue(color));
        }

        public void Update(Color color)
        {
            SurfaceShader.SetColor(new RprFloatValue(color));
        }
    }
}
