/*
 * Builds a floor material that blends a transparent shader with a black diffuse shader, weighted
 * per sample by a node graph. The graph turns the incoming view vector and the floor normal into a
 * 0/1 facing mask and scales it by Opacity. The constructor must run before Update, because Update
 * writes into the multiply node the constructor creates.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Floor
{
    public class RprFloorShadowMaterial : RprNodeMaterial
    {
        private Materials.Nodes.RprArithmeticNode _shadowAlpha;
        
        public float Opacity { get; private set; } = 0.5f;

        public RprFloorShadowMaterial(RprMaterialSystem system, FloorData floorData, FloorSceneData floorSceneData) : base (system)
        {
            // get normalized floor normal
            var normal = floorData.Normal.Normalized;

            // create diffuse and transparent shaders
            var diffuse = DiffuseShader(new RprFloatValue(0, 0, 0, 1));
            var transparent = TransparentShader(new RprFloatValue(1, 1, 1, 1));

            // create and connect nodes
            var nd = Dot3(InputLookup(MaterialNodeLookup.INVEC), new RprFloatValue(-normal.X, -normal.Y, -normal.Z));
            var nm = Mul(nd, new RprFloatValue(-1));
            var fl = Floor(nm);
            // Negating, flooring and negating again gives a mask of 1 when nd is in (0,1] (for
            // example nd=0.3 gives nm=-0.3, floor -1, mask 1) and 0 when nd is in (-1,0].
            var facingMask = Mul(fl, new RprFloatValue(-1));
            _shadowAlpha = Mul(facingMask, new RprFloatValue(Opacity));

            // combine results
            SurfaceShader = BlendShader(transparent, diffuse, _shadowAlpha);
        }

        public void Update (FloorSceneData data)
        {
            // No shadow intensity gives 0. Otherwise, any reflection intensity gives 0.5 and none
            // gives 1.
            Opacity = data.ShadowIntensity <= 0 ? 0f : data.ReflectionIntensity > 0 ? 0.5f : 1f;

            // Overwrites the scale factor of the existing node, so the graph is not rebuilt.
            _shadowAlpha.SetColor1(new RprFloatValue(Opacity));
        }
    }
}
