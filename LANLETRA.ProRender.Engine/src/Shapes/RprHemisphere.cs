/*
 * Builds a dome of the given radius standing on the XZ plane. It has a pole vertex at (0, radius,
 * 0), vSegments rings of hSegments vertices stepping from near the pole down to the equator, and a
 * centre vertex at the origin. The first ring forms a fan with the pole, and each later ring adds
 * two triangles per column against the ring above. The equator ring fans in to the origin vertex,
 * which closes the base as a flat disc. backFacing flips the sign of every normal without changing
 * the triangle order, and prepass is passed into MeshData.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using RadeonProRender = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class RprHemisphere : RprShape
    {
        public RprHemisphere(IRprContext context, IRprMaterials materials, float radius = 1.0f, int hSegments = 10, int vSegments = 10, bool backFacing = false, bool prepass = false, string name = null) : base(context, materials)
        {
            var vertices = new System.Collections.Generic.List<float>();
            var normals  = new System.Collections.Generic.List<float>();
            var indices  = new System.Collections.Generic.List<int>();
            int numFaces = 0;

            // n is the normal sign: 1 for outward normals, -1 when backFacing.
            float n = backFacing ? -1 : 1;

            // top vertex
            AddVector3(vertices, 0.0f, radius, 0.0f);
            AddVector3(normals, 0.0f, n, 0.0f);

            // middle triangle strips
            for (int i = 1; i <= vSegments; ++i)
            {
                // theta runs from pi/(2*vSegments) at i=1 to pi/2 at i=vSegments, so the last ring
                // lies on the equator with y = cos(pi/2)*radius, about zero.
                float theta = ((float)i / vSegments) * (float)System.Math.PI * 0.5f;

                float sinTheta = (float)System.Math.Sin(theta);

                for (int j = 0; j < hSegments; ++j)
                {
                    float phi = ((float)j / hSegments) * 2.0f * (float)System.Math.PI;

                    float x = sinTheta * (float)System.Math.Sin(phi) * radius;
                    float z = sinTheta * (float)System.Math.Cos(phi) * radius;
                    float y = (float)System.Math.Cos(theta) * radius;

                    AddVector3(vertices, x, y, z);

                    // The normal is the radial direction of the position, scaled by n and then
                    // normalized.
                    Vector3 normal = new Vector3(x, y, z);
                    AddVector3(normals, (normal * n).Normalized);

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
                        // The pole is index 0 and ring i starts at (i-1)*hSegments+1. For
                        // hSegments=10, i=2 and j=3, index is 14 and lastRow is 4, the same column
                        // on ring 1.
                        int index = j + (i - 1) * hSegments + 1;
                        int lastRow = index - hSegments;
                        // At the last column the neighbour wraps to the ring's first vertex. For
                        // hSegments=10, i=2 and j=9, index is 20, indexNextCol is 11, lastRow is
                        // 10 and lastRowNextCol is 1.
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
            AddVector3(vertices, 0.0f, 0.0f, 0.0f);
            // The base centre's normal points down along -Y, or up when backFacing.
            AddVector3(normals, 0.0f, -n, 0.0f);

            // The origin vertex was added last, and the equator ring is the hSegments vertices
            // just before it. With 10x10 segments there are 102 vertices, so bottomIndex is 101
            // and the ring starts at 91.
            int bottomIndex = (vertices.Count / 3) - 1;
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
                    // The final base triangle wraps to the ring's first vertex, e.g. 91 in the
                    // 10x10 case.
                    indices.Add(bottomIndex - hSegments);
                }
                numFaces += 1;
            }

            var data = new MeshData(0, 0, null, name, MeshDataType.Quad, null, prepass, vertices.ToArray(),
                normals.ToArray(), null, indices.ToArray(), 0, vertices.Count / 3, numFaces, 0, null, null);

            CreateMesh(data, true);
        }
    }
}
