/*
 * An immutable four-float value that is written to a node input or an uber parameter in one native
 * call. The constructors choose the w component differently: the explicit form defaults w to 1,
 * while a scalar, a double or a Vector3 gets w 0, and a Color keeps its alpha. Each static
 * property returns a new instance.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using static LANLETRA.ProRender.Engine.Core.Rprx;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Materials.Nodes.Values {
	public class RprFloatValue : RprValue {

		private float X { get; }
		private float Y { get; }
		private float Z { get; }
		private float W { get; }

		public RprFloatValue(float x, float y, float z, float w = 1f) {
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		/// <summary>
		/// Broadcasts v with w set to 0, so new RprFloatValue(0.5f) is (0.5, 0.5, 0.5, 0).
		/// </summary>
		public RprFloatValue(float v) : this(v, v, v, 0f) {
		}

		public RprFloatValue(double v) : this((float)v) {
		}

		public RprFloatValue(Color color) : this(color.r, color.g, color.b, color.a) {
		}

		public RprFloatValue(Vector3 v) : this(v.X, v.Y, v.Z, 0f) {
		}

		/// <summary>
		/// (0, 0, 0, 0).
		/// </summary>
		public static RprFloatValue Zero {
			get {
				return new RprFloatValue(0f);
			}
		}

		public static RprFloatValue One {
			get {
				return new RprFloatValue(1f, 1f, 1f, 1f);
			}
		}

		public static RprFloatValue XAxis {
			get {
				return new RprFloatValue(1f, 0f, 0f, 0f);
			}
		}

		public static RprFloatValue YAxis {
			get {
				return new RprFloatValue(0f, 1f, 0f, 0f);
			}
		}

		public static RprFloatValue ZAxis {
			get {
				return new RprFloatValue(0f, 0f, 1f, 0f);
			}
		}

		public static RprFloatValue Black {
			get {
				return new RprFloatValue(Color.Black);
			}
		}

		public static RprFloatValue White {
			get {
				return new RprFloatValue(Color.White);
			}
		}

		public override void Apply(RprMaterialNode target, string input) {
			Rpr.MaterialNodeSetInputF(target.Ptr, input, X, Y, Z, W);
		}

		public override void Apply(RprUberMaterial target, UberParameter parameter) {
			Rprx.MaterialSetParameterF(target.XPtr, target.Ptr, parameter, X, Y, Z, W);
		}

		/// <summary>
		/// True only if all four components equal v. (1, 1, 1, 0) does not equal 1.
		/// </summary>
		public bool Equals(float v) {
			return X == v && Y == v && Z == v && W == v;
		}
	}
}
