/*
 * Stores output image size and DPI, starting at 800 x 600, a HeightScale of 1 and 96 DPI, with
 * copy and value-equality helpers.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
	public class ResolutionData : IEquatable<ResolutionData>
	{
		public uint Width;
		public uint Height;
		public int HeightScale;
		public bool AspectRatioLock;
		public int DPI;

		public ResolutionData()
		{
			Width = 800;
			Height = 600;
			HeightScale = 1;
			DPI = 96;
		}

		public ResolutionData(ResolutionData other)
		{
			Set(other);
		}

		public void Set(ResolutionData other)
		{
			Width = other.Width;
			Height = other.Height;
			HeightScale = other.HeightScale;
			AspectRatioLock = other.AspectRatioLock;
			DPI = other.DPI;
		}

		public ResolutionData Copy()
		{
			return new ResolutionData(this);
		}

		public bool Equals(ResolutionData other)
		{
			// ResolutionData does not overload ==, so this null check compares references. All
			// five fields must match for the instances to be equal.
			return other != null &&
			       Width.Equals(other.Width) &&
			       Height.Equals(other.Height) &&
			       HeightScale.Equals(other.HeightScale) &&
			       AspectRatioLock.Equals(other.AspectRatioLock) &&
			       DPI.Equals(other.DPI);
		}
	}
}
