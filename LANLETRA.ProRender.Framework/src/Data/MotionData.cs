/*
 * Describes how an object moves over one frame, as a start and an end transform plus the frame
 * length in seconds, and turns that into linear, angular and scale rates for motion vectors.
 * Instances come from explicit matrices, from a flat array of doubles, or from the product of two
 * MotionData. An optional list of fallback end transforms lets GetClampedMotion swap out an end
 * transform whose motion is too large. ProjectorData is a small value type that pairs a projector
 * type with its matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>Transforms to calculate motion vectors between * <seealso cref="Animation Viz frames"/>.</summary>
	/// May contain sub-frame transforms to calulcate more accurate motion.
	public class MotionData : IEquatable<MotionData>
	{
		/// <summary>
		/// Limit on the length of the linear velocity, in translation units per second, before
		/// GetClampedMotion tries a fallback transform.
		/// </summary>
		private const float MaxLinearMotion = 7f;
		/// <summary>
		/// Limit on the absolute angular rate, in the units GetAngluarMotion returns, before
		/// clamping is tried.
		/// </summary>
		private const float MaxAngularMotion = 7f;

		private Matrix _transformA;
		private Matrix _transformB;

		/// <summary>
		/// Stays null unless a constructor or SetClampTransforms fills it, and GetClampedMotion
		/// only clamps when it is non-null.
		/// </summary>
		private List<Matrix> _clampTransforms;

		private float _deltaTime;
		public static MotionData Zero => new MotionData();

		/// <summary>
		/// With a zero frame length, every rate getter returns zero motion, which also keeps them
		/// from dividing by zero.
		/// </summary>
		public bool HasMotion => _deltaTime > 0 && _transformA != _transformB;

		public MotionData()
		{
			_deltaTime = 0;
			_transformA = Matrix.Identity;
			_transformB = Matrix.Identity;
		}
		public MotionData(Matrix transform)
		{
			_deltaTime = 0;
			_transformA = new Matrix(transform);
			_transformB = new Matrix(transform);
		}
		public MotionData(float deltaTime, Matrix transformA, Matrix transformB, List<Matrix> clampTransforms = null)
		{
			_deltaTime = deltaTime;
			_transformA = new Matrix(transformA);
			_transformB = new Matrix(transformB);
			if (clampTransforms != null)
			{
				_clampTransforms = new List<Matrix>();
				foreach (Matrix lClampTransform in clampTransforms)
					_clampTransforms.Add(new Matrix(lClampTransform));
			}
		}
		/// <summary>
		/// Copies the clamp transforms too, because the main constructor makes a new Matrix for
		/// each one.
		/// </summary>
		public MotionData(MotionData other) : this(other._deltaTime, other._transformA, other._transformB, other._clampTransforms) { }
		/// <summary>Decode motion vector data from an array of doubles</summary>
		public MotionData(int count, double[] data)
		{
			// The array is read as two blocks of eleven values, for the start and end transforms,
			// with the frame length at index 11. In each block the translation and angle are
			// negated, the angle is converted to degrees, and the three scale factors are
			// inverted. No clamp transforms are set here.
			_deltaTime = (float)data[11];
			_transformA = new Matrix();
			_transformA.SetRotationAxisAngle(data[4], data[5], data[6], Maths.Maths.ToDegrees(-data[7]));
			_transformA.SetTranslation(-data[1], -data[2], -data[3]);
			_transformA *= Matrix.Scaling(1 / data[8], 1 / data[9], 1 / data[10]);
			_transformB = new Matrix();
			_transformB.SetRotationAxisAngle(data[15], data[16], data[17], Maths.Maths.ToDegrees(-data[18]));
			_transformB.SetTranslation(-data[12], -data[13], -data[14]);
			_transformB *= Matrix.Scaling(1 / data[19], 1 / data[20], 1 / data[21]);
		}

		/// <summary>
		/// Replaces any existing list. For five transforms and startIndex 2, only entries 2 to 4
		/// are kept. If startIndex is at or past the end, the list is empty but not null, so
		/// clamping that is triggered ends straight away in zero motion.
		/// </summary>
		public void SetClampTransforms(Bunkspeed.Common.Base.Types.Matrix34[] transforms, int startIndex)
		{
			_clampTransforms = new List<Matrix>();
			for (int i = startIndex; i < transforms.Length; ++i)
				_clampTransforms.Add(Matrix.FromViz(transforms[i]));
		}

		/// <summary>Delta between two transforms in a frame with a length of <seealso cref="_deltaTime"/> seconds</summary>
		public Vector3 GetLinearMotion(float timeScale = 1.0f)
		{
			if (!HasMotion)
				return Vector3.Zero;
			// Example: translations (0,0,0) and (1,0,0) with a frame length of 0.5 give (2,0,0) at
			// timeScale 1.
			Vector3 lTranslateA = _transformA.GetTranslation();
			Vector3 lTranslateB = _transformB.GetTranslation();
			return new Vector3(lTranslateB.X - lTranslateA.X, lTranslateB.Y - lTranslateA.Y,
				lTranslateB.Z - lTranslateA.Z) / _deltaTime * timeScale;
		}
		public void GetAngluarMotion(out Vector3 axis, out float angle, float timeScale = 1.0f)
		{
			if (!HasMotion)
			{
				axis = Vector3.XAxis;
				angle = 0;
				return;
			}
			// The relative rotation is the start transform times the inverse of the end transform.
			Matrix lDelta = _transformA * _transformB.Inverse();
			Quaternion lQuat = lDelta.ToQuaternion();
			lQuat.ToAxisAngle(out axis, out angle);
			// Wraps angles above pi into the negative range, so a turn of 3pi/2 is reported as
			// -pi/2, the shorter way round.
			if (angle > Math.PI)
				angle -= Maths.Maths.TwoPI;
			angle = -(angle / _deltaTime) * timeScale; //output vectors move backwards
			// A near-zero axis means the rotation cannot be trusted, so identity is returned.
			if (axis.Length < 0.5f)	//Should be a unit vector, use identity rotation
			{
				axis = Vector3.XAxis;
				angle = 0;
			}
		}
		public Vector3 GetScaleMotion(float timeScale = 1.0f)
		{
			if (!HasMotion)
				return Vector3.Zero;
			Matrix lDelta = _transformA * _transformB.Inverse();
			// A delta scale of 0.9 with a frame length of 1 gives 0.1 per second on that axis.
			Vector3 lScale = lDelta.Scale;
			return (Vector3.One - lScale) / _deltaTime * timeScale;
		}
		/// <summary>
		/// Always uses timeScale 1. Each step that exceeds a limit overwrites _transformB with the
		/// next clamp transform, and the change stays on the instance. With two clamp transforms
		/// that both still exceed a limit, depths 0 and 1 swap them in and depth 2 returns zero
		/// motion.
		/// </summary>
		public void GetClampedMotion(out Vector3 linear, out Vector3 axis, out float angle, int clampDepth = 0)
		{
			linear = GetLinearMotion();
			GetAngluarMotion(out axis, out angle);
			// Either limit must be exceeded, and clamping needs clamp transforms, for the fallback
			// transforms to be tried.
			if ((linear.Length > MaxLinearMotion || Math.Abs(angle) > MaxAngularMotion)
											   && _clampTransforms != null)
			{//Clamp output motion to within tolerace, in case we actually jump around in space
				if (clampDepth >= _clampTransforms.Count)
				{
					linear = Vector3.Zero;
					axis = Vector3.XAxis;
					angle = 0;
					return;
				}
				_transformB = _clampTransforms[clampDepth];
				GetClampedMotion(out linear, out axis, out angle, ++clampDepth);
			}
		}
		public static MotionData operator *(MotionData a, MotionData b)
		{
			Matrix transformA = a._transformA * b._transformA;
			Matrix transformB = a._transformB * b._transformB;
			// The longer of the two frame lengths is kept.
			float deltaTime = Math.Max(a._deltaTime, b._deltaTime);
			List<Matrix> clampTrans = null;
			if (a._clampTransforms != null || b._clampTransforms != null)
			{
				clampTrans = new List<Matrix>();
				int prevACount = a._clampTransforms != null ? a._clampTransforms.Count : 0;
				int prevBCount = b._clampTransforms != null ? b._clampTransforms.Count : 0;
				// The shorter list is padded with its operand's start transform. If a has two
				// clamp transforms and b has none, the result holds a.clamp[i] times b._transformA
				// for each i.
				int clampCount = Math.Max(prevACount, prevBCount);
				for (int i = 0; i < clampCount; ++i)
				{
					Matrix transA = a._clampTransforms != null && i < prevACount ? a._clampTransforms[i] : a._transformA;
					Matrix transB = b._clampTransforms != null && i < prevBCount ? b._clampTransforms[i] : b._transformA;
					clampTrans.Add(transA * transB);
				}
			}
			return new MotionData(deltaTime, transformA, transformB, clampTrans);
		}
		public static bool operator ==(MotionData first, MotionData second)
		{
			if ((object)first == null)
				return (object)second == null;
			else
				return first.Equals(second);
		}
		public static bool operator !=(MotionData first, MotionData second)
		{
			return !(first == second);
		}
		public override bool Equals(object obj)
		{
			if (obj is MotionData)
				return Equals((MotionData)obj);

			return base.Equals(obj);
		}
		public bool Equals(MotionData other)
		{
			if (other is null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			// Clamp transforms are left out of equality and out of the hash code.
			return _deltaTime == other._deltaTime && _transformA == other._transformA && _transformB == other._transformB;
		}
		public override int GetHashCode()
		{
			int hash = 47;
			hash = hash * 53 ^ _deltaTime.GetHashCode();
			if (_transformA != null)
				hash = hash * 53 ^ _transformA.GetHashCode();
			if (_transformB != null)
				hash = hash * 53 ^ _transformB.GetHashCode();
			return hash;
		}
	}

	/// <summary>
	/// Value type pairing a projector type code with its matrix. In a default instance the matrix
	/// is null, which Equals and GetHashCode both handle.
	/// </summary>
	public struct ProjectorData : IEquatable<ProjectorData>
	{
		public uint ProjectorType { get; }
		public Matrix ProjectorMatrix { get; }

		public ProjectorData(uint projectorType, Matrix projectorMatrix)
		{
			ProjectorType = projectorType;
			ProjectorMatrix = projectorMatrix;
		}

		public override bool Equals(object obj)
		{
			if (obj is ProjectorData)
				return Equals((ProjectorData)obj);

			return base.Equals(obj);
		}

		public static bool operator ==(ProjectorData first, ProjectorData second)
		{
			return first.Equals(second);
		}
		public static bool operator !=(ProjectorData first, ProjectorData second)
		{
			return !(first == second);
		}
		public bool Equals(ProjectorData other)
		{
			// object.Equals copes with a null matrix on either side.
			return ProjectorType.Equals(other.ProjectorType) &&
				   object.Equals(ProjectorMatrix, other.ProjectorMatrix);
		}
		public override int GetHashCode()
		{
			int hash = 47;
			hash = hash * 53 ^ ProjectorType.GetHashCode();
			if (ProjectorMatrix != null)
				hash = hash * 53 ^ ProjectorMatrix.GetHashCode();
			return hash;
		}

		public override string ToString()
		{
			return $"Projector: Type = {ProjectorType}; Matrix = {ProjectorMatrix}";
		}
	}
}
