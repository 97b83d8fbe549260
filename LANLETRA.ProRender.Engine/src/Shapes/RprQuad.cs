/*
 * Builds a flat, four-cornered mesh made of two triangles. Two constructors give a unit square
 * centered at the origin in the XY plane, with a caller-chosen normal or -Z by default, and a
 * third takes arbitrary corners. All of them reach Create, which flattens the corners and the
 * single normal into per-vertex arrays and passes them to the base class's CreateMesh.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprQuad : RprShape
    {
        public RprQuad(IRprContext context, IRprMaterials materials, Vector3 normal, string name = null) : base(context, materials)
        {
            var corners = new[]
            {
                new Vector3(-0.5f, -0.5f, 0),
                new Vector3( 0.5f, -0.5f, 0),
                new Vector3( 0.5f,  0.5f, 0),
                new Vector3(-0.5f,  0.5f, 0)
            };

            Create(context, materials, corners, normal, name);
        }

        public RprQuad(IRprContext context, IRprMaterials materials, string name = null) : this(context, materials, -Vector3.ZAxis, name)
        {
        }

        public RprQuad(IRprContext context, IRprMaterials materials, Vector3[] corners, Vector3 normal, string name = null) : base(context, materials)
        {
            Create(context, materials, corners, normal, name);
        }

        private void Create(IRprContext context, IRprMaterials materials, Vector3[] corners, Vector3 normal, string name)
        {
            // Anything other than exactly four corners, including null, throws before any mesh is
            // created.
            if (corners == null || corners.Length != 4)
            {
                throw new ArgumentException("A quad requires exactly 4 corners");
            }

            var posValues = new float[4 * 3];
            var normalValues = new float[4 * 3];
            // UVs map the corners, in order, to the unit square counter-clockwise from bottom-left.
            var uvValues = new float[] { 0, 0, 1, 0, 1, 1, 0, 1 };
            var indices = new int[6];

            for (int i = 0; i < 4; ++i)
            {
                Array.Copy(corners[i].GetValues(), 0, posValues, i * 3, 3);
                // The same normal is copied to every corner, so the quad is shaded flat.
                Array.Copy(normal.GetValues(), 0, normalValues, i * 3, 3);
            }

            // The triangles are (0,1,2) and (2,3,0), which split the quad along the diagonal from
            // corner 0 to corner 2.
            indices[0] = 0;
            indices[1] = 1;
            indices[2] = 2;
            indices[3] = 2;
            indices[4] = 3;
            indices[5] = 0;

            // The trailing 4 and 2 match the corner count and the two triangles.
            var data = new MeshData(0, 0, null, name, MeshDataType.Quad, null, false,
                                    posValues, 
                                    normalValues,
                                    uvValues,
                                    indices,
                                    0, 4, 2);

            CreateMesh(data);
        }
    }
}
