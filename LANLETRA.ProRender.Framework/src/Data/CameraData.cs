using System;
using LANLETRA.ProRender.Framework.Maths;
using Point2 = LANLETRA.ProRender.Framework.Maths.Point2;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// The CameraData object stores all of the information that a render system will need to create
	/// a camera. This only contains the necessary data - any other settings or interface preferences
	/// for the camera controller, or other widget, may be contained in that component's own data,
	/// i.e. SceneSettingsData.
	/// </summary>
	public class CameraData : IEquatable<CameraData>
	{
		/// <summary>
		/// An f-stop this large gives effectively no depth-of-field blur, so it serves as the
		/// default.
		/// </summary>
		private const float DisableDoFFstop = float.MaxValue;

		private Matrix _transform;
		private Matrix _orientation;

		public CameraMode Mode { get; set; }
		public Vector3 Position { get; set; }
		public Vector3 Target { get; set; }
		public Vector3 UpDirection { get; set; }

		public bool DepthOfFieldEnabled { get; set; }
		public float FocalLength { get; set; }
		public float FocusDistance { get; set; }
		public float FStop { get; set; }

		public float SensorWidth { get; set; }
		public float SensorHeight { get; set; }

		public float Exposure { get; set; }

		/// <summary>
		/// IPD is the distance between the two eyes in a stereo camera.
		/// This does not affect the output when rendering stereo 360 in single camera mode (default).
		/// </summary>
		public float Ipd { get; set; }
		public bool IsStereo => Mode == CameraMode.LatLonStereo;
		public float OrthoWidth { get; set; }
		public float AspectRatio { get; set; }

		/// <summary>
		/// A setting for ProRender's tone-mapping for something that isn't a camera at all.
		/// (but is implemented by the renderer as if it were a camera).
		/// </summary>
		public bool UseTMForPerspective { get; set; }

		public float LensShiftX { get; set; }
		public float LensShiftY { get; set; }

		public float NearZ { get; set; }
		public float FarZ { get; set; }

		public Point2 Resolution { get; set; }
		public Rect2 Tile { get; set; }

		public bool HasTiles
		{
			// True when the tile is smaller than the full resolution on either axis. A zero tile
			// with a nonzero resolution counts as tiled.
			get => Tile.Width < Resolution.X || Tile.Height < Resolution.Y;
		}

		public MotionData Motion { get; set; }

		public Matrix Transform
		{
			get => _transform;
			// Orientation is derived here, and this setter is the only place it is set. It is the
			// transform with its translation cleared.
			set
			{
				_transform = value;
				_orientation = new Matrix( value );
				_orientation.SetTranslation( 0.0f, 0.0f, 0.0f );
			}
		}

		public Matrix Orientation => _orientation;

		/// <summary>
		/// Transform is not set here, so Transform and Orientation keep their field defaults until
		/// assigned.
		/// </summary>
		public CameraData()
		{
			FocalLength = 35;
			FocusDistance = 1;
			FStop = DisableDoFFstop;
			SensorWidth = 36.0f;
			SensorHeight = 24.0f;
			Exposure = 0;

			Ipd = 0;

			LensShiftX = 0;
			LensShiftY = 0;
			NearZ = 0.1f;
			FarZ = 100000.0f;

			Resolution = Point2.Zero;
			Tile = Rect2.Zero;

			UseTMForPerspective = false;
			Motion = MotionData.Zero;
		}

		public CameraData( CameraData other )
		{
			Position = other.Position;
			Target = other.Target;
			UpDirection = other.UpDirection;
			DepthOfFieldEnabled = other.DepthOfFieldEnabled;
			FocalLength = other.FocalLength;
			FocusDistance = other.FocusDistance;
			FStop = other.FStop;
			SensorWidth = other.SensorWidth;
			SensorHeight = other.SensorHeight;
			Exposure = other.Exposure;
			Ipd = other.Ipd;
			OrthoWidth = other.OrthoWidth;
			AspectRatio = other.AspectRatio;
			Mode = other.Mode;
			UseTMForPerspective = other.UseTMForPerspective;
			LensShiftX = other.LensShiftX;
			LensShiftY = other.LensShiftY;
			NearZ = other.NearZ;
			FarZ = other.FarZ;
			Resolution = other.Resolution;
			Tile = other.Tile;
			// Goes through the setter, so the copy gets its own Orientation as well.
			Transform = new Matrix( other.Transform );
			Motion = new MotionData( other.Motion );
		}

		/// <summary>
		/// Creates a copy of the camera data.
		/// </summary>
		public CameraData Copy()
		{
			return new CameraData( this );
		}

		public bool Equals( CameraData other )
		{
			if( other == null )
			{
				return false;
			}

			// This is reference equality, because operator == is not overloaded here.
			if( this == other )
			{
				return true;
			}

			return Position.Equals( other.Position ) &&
				Target.Equals( other.Target ) &&
				UpDirection.Equals( other.UpDirection ) &&
				DepthOfFieldEnabled.Equals( other.DepthOfFieldEnabled ) &&
				FocalLength.Equals( other.FocalLength ) &&
				FocusDistance.Equals( other.FocusDistance ) &&
				FStop.Equals( other.FStop ) &&
				OrthoWidth.Equals( other.OrthoWidth ) &&
				AspectRatio.Equals( other.AspectRatio ) &&
				SensorWidth.Equals( other.SensorWidth ) &&
				SensorHeight.Equals( other.SensorHeight ) &&
				Exposure.Equals( other.Exposure ) &&
				Ipd.Equals( other.Ipd ) &&
				Mode.Equals( other.Mode ) &&
				object.Equals( Transform, other.Transform ) &&
				UseTMForPerspective.Equals( other.UseTMForPerspective ) &&
				LensShiftX.Equals( other.LensShiftX ) &&
				LensShiftY.Equals( other.LensShiftY ) &&
				NearZ.Equals( other.NearZ ) &&
				FarZ.Equals( other.FarZ ) &&
				Resolution.Equals( other.Resolution ) &&
				Tile.Equals( other.Tile ) &&
				Motion.Equals( other.Motion );
		}
	}
}
