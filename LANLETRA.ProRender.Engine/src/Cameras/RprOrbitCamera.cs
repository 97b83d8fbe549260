/*
 * Places a perspective camera on a sphere around a target point, from elevation, azimuth and
 * distance. Each setter normalises its value (angles wrapped, distance and focal length clamped),
 * skips unchanged values and calls Update. Update recomputes position, up, direction, orientation
 * and field of view under the lock, then signals a change. Pan and LookAt only move the target and
 * adjust the orbit values. Apply pushes the cached position, target, up and focal length to the
 * renderer and rebuilds View and Projection.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using System;
using Matrix = LANLETRA.ProRender.Framework.Maths.Matrix;
using Vector3 = LANLETRA.ProRender.Framework.Maths.Vector3;

namespace LANLETRA.ProRender.Engine.Cameras
{
    public class RprOrbitCamera : RprCamera
    {
        private float _elevation;
        private float _azimuth;
        private float _distance;
        private float _minDistance;
        private float _maxDistance;
        private float _focalLength;

        private Vector3 _target;

        /// <summary>
        /// The bounds that the FocalLength setter clamps to.
        /// </summary>
        private const float MinFocalLength = 1.0f;
        private const float MaxFocalLength = 1000.0f;

        public override CameraType Type => CameraType.OrbitCamera;

        public float Elevation
        {
            get
            { 
                return _elevation;
            }
            set
            {
                // Wrap folds any input into the -180 to 180 range, so repeated relative changes
                // never grow without bound.
                var val = value.Wrap(-180.0f, 180.0f);
                if (val == _elevation)
                {
                    return;
                }

                _elevation = val;
                Update();
            }
        }

        public float Azimuth
        {
            get
            {
                return _azimuth;
            }
            set
            {
                var val = value.Wrap(0.0f, 360.0f);
                if (val == _azimuth)
                {
                    return;
                }

                _azimuth = val;
                Update();
            }
        }

        public float Distance
        {
            get
            {
                return _distance;
            }
            set
            {
                // Distance is clamped between the minimum and the current maximum, so lowering
                // MaxDistance first changes what values are accepted.
                var val = value.Clamp(_minDistance, _maxDistance);
                if (val == _distance)
                {
                    return;
                }

                _distance = val;
                Update();
            }
        }

        public float FocalLength
        {
            get
            {
                return _focalLength;
            }
            set
            {
                var val = value.Clamp(MinFocalLength, MaxFocalLength);
                if (val == _focalLength)
                {
                    return;
                }

                _focalLength = val;
                Update();
            }
        }

        public float MaxDistance
        {
            get
            {
                return _maxDistance;
            }
            set
            {
                // Lowering the maximum pulls the current distance in through the Distance setter,
                // which also runs Update; raising it leaves the distance where it is.
                _maxDistance = value;
                if (Distance > _maxDistance)
                {
                    Distance = _maxDistance;
                }
            }
        }

        public Vector3 Target
        {
            get
            {
                return _target;
            }
            set
            {
                if (_target == value)
                {
                    return;
                }

                // Only the write is locked; Update takes the lock itself, so it is called outside
                // this block.
                lock (_lock)
                {
                    _target = value;
                }
                Update();
            }
        }

        public Vector3 Direction
        {
            get;
            private set;
        }

        public Vector3 Up
        {
            get;
            private set;
        }

        public RprOrbitCamera(IRprContext context, IEventAggregator events) : base(context, events)
        {
            // Defaults put the camera 4 units from the origin at elevation -45 with a focal length
            // of 35; Update is needed so Position and the other derived values exist before first
            // use.
            _azimuth = 0.0f;
            _elevation = -45.0f;
            _distance = 4.0f;
            _maxDistance = 10.0f;
            _minDistance = 0.001f;
            _focalLength = 35.0f;
            _target = Vector3.Zero;
            Update();
        }

        public void Pan(float h, float v)
        {
            lock (_lock)
            {
                // Right and up are built from the view direction and the current Up, so h and v
                // move the target across the view plane. Update then re-derives Position from the
                // new target, so the camera moves with it.
                var forward = _target - Position;

                var right = Vector3.Cross(forward, Up).Normalized;
                var up = Vector3.Cross(right, forward).Normalized;

                _target += right * h;
                _target += up * v;
            }
            Update();
        }

        public void LookAt(BoundingBox bounds, float heightOffset, bool updateDistance, bool updateAngles)
        {
            if (bounds == null)
            {
                // A null box is replaced with a default BoundingBox, so the target becomes that
                // box's centre.
                bounds = new BoundingBox();
            }

            Target = new Vector3(bounds.Center.X, bounds.Center.Y + heightOffset, bounds.Center.Z);

            if (updateDistance)
            {
                // Twice the larger horizontal extent; for example, 3 wide and 5 deep gives 10,
                // then MaxDistance 100 and Distance 10. An empty box falls back to 1. MaxDistance
                // is set first so the Distance clamp uses the new bound.
                var width = Math.Max(bounds.Width, bounds.Depth) * 2.0f;
                if (width <= 0.0f)
                {
                    width = 1.0f;
                }

                MaxDistance = width * 10.0f;
                Distance = width;
            }

            if (updateAngles)
            {
                // Each setter runs Update separately, so LookAt can signal several changes in a
                // row.
                Elevation = -30.0f;
                Azimuth = 45.0f;
            }
        }

        public override void Apply()
        {
            base.Apply();

            lock (_lock)
            {
                ApplyToScene();

                Rpr.CameraLookAt(Ptr, Position.X, Position.Y, Position.Z, _target.X, _target.Y, _target.Z, Up.X, Up.Y, Up.Z);
                Rpr.CameraSetMode(Ptr, Rpr.CameraMode.PERSPECTIVE);
                Rpr.CameraSetFocalLength(Ptr, _focalLength);

                Context.UpdateRayCastEpsilon(Position.Length);

                View = Matrix.LookAt(Direction, Position, Up);
                Projection = Matrix.PerspectiveFov(FoV, AspectRatio, NearZ, FarZ);
            }
        }

        private void Update()
        {
            // Combines the azimuth rotation about Y with the elevation rotation about X; the
            // camera's offset and up both come from this one matrix.
            var rotation = Matrix.RotationByYGenerate(_azimuth) * Matrix.RotationByXGenerate(_elevation);

            lock (_lock)
            {
                // The offset is the rotated (0,0,distance); with both angles at 0 and a distance
                // of 4, Position ends up at target + (0,0,4).
                var d = rotation.TransformPoint(new Vector3(0, 0, _distance));

                Position = d + _target;
                Up = rotation.TransformVector(Vector3.YAxis);
                Direction = -d.Normalized;
                // The Z axis is flipped after inverting the look-at matrix.
                Orientation = Matrix.Scaling(1, 1, -1) * Matrix.LookAt(Direction, d, Up).Inverse();

                // Same formula as the data camera with a fixed sensor height of 24; a focal length
                // of 35 gives 2·atan(24/70) ≈ 0.66 radians.
                FoV = 2.0f * (float)Math.Atan(24.0f / (2.0f * _focalLength));
            }

            // Raised outside the lock after all derived values are consistent.
            Changed();
        }
    }
}
