/*
 * Builds an open cylinder mesh whose axis is X: for each segment, two vertices on a circle of the
 * given radius, one at each end. Each segment is joined to the next by two triangles, and the last
 * segment wraps back to the first pair. There are no end caps, and CreateMesh builds the shape
 * from the resulting MeshData.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using RadeonProRender = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprCylinder : RprShape
    {
        public RprCylinder(IRprContext context, IRprMaterials materials, float radius = 1.0f, float length = 1.0f, int segments = 10, string name = null) : base(context, materials)
        {
            var vertices = new System.Collections.Generic.List<float>();
            var normals  = new System.Collections.Generic.List<float>();
            var indices  = new System.Collections.Generic.List<int>();
            int numFaces = 0;

            for (int i = 0; i < segments; ++i)
            {
                // u steps a full turn in equal parts, e.g. segments=4 gives 0, 90, 180 and 270
                // degrees; the seam is closed through indices, not through a duplicate vertex.
                float u = ((float)i / segments) * 2 * (float)System.Math.PI;

                float y = (float)System.Math.Sin(u) * radius;
                float z = (float)System.Math.Cos(u) * radius;

                Vector3 normal = new Vector3(0.0f, z, y).Normalized;

                AddVector3(vertices, -length / 2.0f, z, y);
                AddVector3(vertices, length / 2.0f, z, y);

                AddVector3(normals, normal);
                AddVector3(normals, normal);

                // Segment i owns vertex 2i at -length/2 and 2i+1 at +length/2, so the next pair is
                // 2i+2 and 2i+3.
                int baseIndex = i * 2;

                indices.Add(baseIndex);
                indices.Add(baseIndex + 1);
                

                // The last segment wraps to pair 0/1; with segments=10, i=9 gives triangles
                // (18,19,1) and (18,1,0). With segments=0, the mesh is empty.
                if (i < segments - 1)
                {
                    indices.Add(baseIndex + 3);
                    indices.Add(baseIndex);

                    indices.Add(baseIndex + 3);
                    indices.Add(baseIndex + 2);
                }
                else
                {
                    indices.Add(1);
                    indices.Add(baseIndex);

                    indices.Add(1);
                    indices.Add(0);
                }
                numFaces += 2;
            }

            // Each vertex is three floats, so vertices.Count / 3 is the vertex count; numFaces
            // counts triangles, two per segment.
            var data = new MeshData(0, 0, null, name, MeshDataType.Quad, null, false, vertices.ToArray(),
                normals.ToArray(), null, indices.ToArray(), 0, vertices.Count / 3, numFaces, 0, null, null);

            CreateMesh(data, true);
        }
    }
}
