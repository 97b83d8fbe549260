/*
 * Builds a flat disc as a triangle fan. A centre vertex sits at the origin, and segments rim
 * vertices lie on a circle in the XY plane. One triangle per segment joins the centre to two
 * neighbouring rim vertices, and every vertex gets the same normal as passed in. The second
 * constructor uses -Vector3.ZAxis as that normal.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using RadeonProRender = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprDisc : RprShape
    {
        public RprDisc(IRprContext context, IRprMaterials materials, float radius, int segments, Vector3 normal, string name = null) : base(context, materials)
        {
            var vertices = new System.Collections.Generic.List<float>();
            var normals  = new System.Collections.Generic.List<float>();
            var indices  = new System.Collections.Generic.List<int>();
            int numFaces = 0;

            // The centre is vertex 0, so rim vertex i is stored at index i+1.
            AddVector3(vertices, 0.0f, 0.0f, 0.0f);
            AddVector3(normals, normal);

            for (int i = 0; i < segments; ++i)
            {
                float u = ((float)i / segments) * 2 * (float)System.Math.PI;

                float x = (float)System.Math.Sin(u) * radius;
                float y = (float)System.Math.Cos(u) * radius;
           
                AddVector3(vertices, x, y, 0.0f);
                // The normal is stored exactly as given and is not normalized here.
                AddVector3(normals, normal);

                indices.Add(0);
                indices.Add(i + 1);

                // The last triangle closes the fan back to rim vertex 1; with segments=10, i=9
                // gives (0, 10, 1).
                if (i < segments - 1)
                {
                    indices.Add(i + 2);
                }
                else
                {
                    indices.Add(1);
                }
                numFaces += 1;
            }

            var data = new MeshData(0, 0, null, name, MeshDataType.Quad, null, false, vertices.ToArray(),
                normals.ToArray(), null, indices.ToArray(), 0, vertices.Count / 3, numFaces, 0, null, null);

            CreateMesh(data, true);
        }

        public RprDisc(IRprContext context, IRprMaterials materials, float radius = 1.0f, int segments = 10, string name = null) : this(context, materials, radius, segments, -Vector3.ZAxis, name)
        {
        }
    }
}
