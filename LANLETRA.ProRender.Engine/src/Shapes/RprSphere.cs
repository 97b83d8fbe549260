/*
 * Builds a UV sphere mesh of the given radius centred on the origin: a top pole, vSegments−1 rings
 * of hSegments vertices each, and a bottom pole. Positions and normals are pushed as flat x,y,z
 * float triples through AddVector3, while triangle indices are collected alongside them. The top
 * pole joins the first ring by a fan, each pair of neighbouring rings is joined by two triangles
 * per quad, and the last ring joins the bottom pole by another fan. The lists then go into a
 * MeshData that CreateMesh turns into the shape.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using RadeonProRender = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprSphere : RprShape
    {
        public RprSphere(IRprContext context, IRprMaterials materials, float radius = 1.0f, int hSegments = 20, int vSegments = 10, bool backFacing = false, bool prepass = false, string name = null) : base(context, materials)
        {
            var vertices = new System.Collections.Generic.List<float>();
            var normals  = new System.Collections.Generic.List<float>();
            var indices  = new System.Collections.Generic.List<int>();
            int numFaces = 0;

            // n is +1 or −1 and multiplies every normal, so backFacing reverses them while the
            // triangle winding stays the same.
            float n = backFacing ? -1 : 1;

            // top vertex
            AddVector3(vertices, 0.0f, radius, 0.0f);
            AddVector3(normals, 0.0f, n, 0.0f);

            // middle triangle strips
            for (int i = 1; i < vSegments; ++i)
            {
                // theta spans 0 to π over the full sphere; e.g. vSegments 10 puts ring 5 on the
                // equator.
                float theta = ((float)i / vSegments) * (float)System.Math.PI;

                float sinTheta = (float)System.Math.Sin(theta);

                for (int j = 0; j < hSegments; ++j)
                {
                    float phi = ((float)j / hSegments) * 2.0f * (float)System.Math.PI;

                    // sinTheta scales the ring's radius so rings shrink toward the poles, and y
                    // depends only on theta, so each ring sits at one height; e.g. phi 0 gives x 0
                    // and z sinTheta·radius.
                    float x = sinTheta * (float)System.Math.Sin(phi) * radius;
                    float z = sinTheta * (float)System.Math.Cos(phi) * radius;
                    float y = (float)System.Math.Cos(theta) * radius;

                    AddVector3(vertices, x, y, z);

                    // The position is already the direction out from the centre, so normalizing it
                    // gives the unit normal.
                    Vector3 normal = new Vector3(x, y, z);
                    AddVector3(normals, (normal * n).Normalized);

                    // Ring 1 has no ring above it, so each column forms one triangle with the top
                    // pole at vertex 0; e.g. with hSegments 20, j 19 closes the fan as 0, 20, 1.
                    if (i == 1)
                    {
                        indices.Add(0);
                        indices.Add(j + 1);

                        if (j < hSegments - 1)
                        {
                            indices.Add(j + 2);
                        }
                        else
                        {
                            indices.Add(1);
                        }
                        numFaces++;
                    }
                    else
                    {
                        // Vertex 0 is the top pole, so ring i column j is at 1 + (i−1)·hSegments +
                        // j.
                        int index = j + (i - 1) * hSegments + 1;
                        int lastRow = index - hSegments;
                        // In the last column the next-column index wraps back to the start of the
                        // same ring.
                        int lastRowNextCol = (j < hSegments - 1) ? lastRow + 1 : lastRow - (hSegments - 1);
                        int indexNextCol = (j < hSegments - 1) ? index + 1 : index - (hSegments - 1);

                        indices.Add(lastRow);
                        indices.Add(index);
                        indices.Add(lastRowNextCol);

                        indices.Add(lastRowNextCol);
                        indices.Add(index);
                        indices.Add(indexNextCol);

                        numFaces += 2;
                    }
                }
            }

            // bottom vertex
            AddVector3(vertices, 0.0f, -radius, 0.0f);
            AddVector3(normals, 0.0f, -n, 0.0f);

            // bottomIndex is 1 + (vSegments−1)·hSegments, the bottom pole just added after the
            // last ring.
            int bottomIndex = (vertices.Count / 3) - 1;
            // The bottom fan mirrors the top one, with lastRow walking the last ring from its
            // first vertex.
            for (int i = 0; i < hSegments; ++i)
            {
                int lastRow = bottomIndex - hSegments + i;

                indices.Add(lastRow);
                indices.Add(bottomIndex);
                if (i < hSegments - 1)
                {
                    indices.Add(lastRow + 1);
                }
                else
                {
                    // The last fan triangle wraps back to the first vertex of the last ring.
                    indices.Add(bottomIndex - hSegments);
                }
                // Face count totals hSegments·(1 + 2·(vSegments−2) + 1); the defaults give 20·18 =
                // 360.
                numFaces += 1;
            }

            // Each vertex is three floats, so vertices.Count / 3 is the vertex count; the defaults
            // give 1 + 9·20 + 1 = 182.
            var data = new MeshData(0, 0, null, name, MeshDataType.Quad, null, prepass, vertices.ToArray(),
                normals.ToArray(), null, indices.ToArray(), 0, vertices.Count / 3, numFaces, 0, null, null);

            CreateMesh(data, true);
        }
    }
}
