/*
 * Builds the quad that the floor shadow and reflection catchers sit on. The constructor works out
 * four corners from the floor origin, normal, width and depth, shifted along the normal, and
 * passes them to an RprQuad that it owns. Subclasses configure that quad, and Dispose and
 * SetTransform forward to it.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using System;
using Vector3 = LANLETRA.ProRender.Framework.Maths.Vector3;

namespace LANLETRA.ProRender.Engine.Floor
{
	/// <summary>
	/// Floor plane quad object. Used as basis for shadow and reflection catchers
	/// </summary>
	public class RprFloorPlane : IDisposable
	{
		protected RprQuad Quad { get; }
		
		public RprFloorPlane(IRprContext context, IRprMaterials materials, FloorData floorData, FloorSceneData floorSceneData, float offset, string name)
		{
			// The plane sits at floorData.Offset minus the caller's offset along the normal. With
			// Offset 0 and Separation 0.01, the shadow sits at -0.01 and the reflection, which
			// passes the doubled separation, at -0.02.
			var offsetCorners = CreateCorners(floorData.Origin, floorData.Normal, floorData.Offset - offset, floorData.Width, floorData.Depth);
			Quad = new RprQuad(context, materials, offsetCorners, floorData.Normal, name);
		}

		public virtual void Dispose()
		{
			Quad.Dispose();
		}
		
		public void SetTransform(Matrix transform)
		{
			Quad.SetTransform(transform);
		}

		private Vector3[] CreateCorners(Vector3 origin, Vector3 normal, float offset, float width, float depth)
		{
			// Axis-aligned normals get fixed in-plane axes. Any other normal takes the X and Y
			// basis of a LookAt matrix built from it.
			Vector3 left, up;
			// Special case when normal is 0,1,0
			if (normal.X == 0f && normal.Y == 1f && normal.Z == 0f)
			{
				left = new Vector3(1, 0, 0);
				up = new Vector3(0, 0, 1);
			} 
			else if (normal.X == 1f && normal.Y == 0f && normal.Z == 0f)
			{
				left = new Vector3(0, -1, 0);
				up = new Vector3(0, 0, 1);
			} 
			else if (normal.X == 0f && normal.Y == 0f && normal.Z == 1f)
			{
				left = new Vector3(1, 0, 0);
				up = new Vector3(0, -1, 0);
			} 
			else
			{
				var m = new Matrix(Matrix.LookAt(normal));
				left = m.XBasis;
				up = m.YBasis;
			}

			var corners = new Vector3[4];
		
			var width2 = width / 2.0f;
			var depth2 = depth / 2.0f;
			origin += normal.Normalized * offset;
			// Corners run (-,-), (+,-), (+,+), (-,+) around the rectangle; for example, width 4
			// and depth 2 give offsets of ±2 along left and ±1 along up.
			corners[0] = origin - (left * width2) - (up * depth2);
			corners[1] = origin + (left * width2) - (up * depth2);
			corners[2] = origin + (left * width2) + (up * depth2);
			corners[3] = origin - (left * width2) + (up * depth2);
		
			return corners;
		}
	}
}
