/*
 * Drives a renderer camera from CameraData snapshots that arrive either through SetData or through
 * CameraDataChanged events, which the constructor subscribes to. SetData keeps the snapshot,
 * derives position, orientation, aspect ratio and field of view under the shared lock, and signals
 * a change. Apply later pushes lens, motion, sensor and mode settings to the renderer and rebuilds
 * the View and Projection matrices. A second renderer camera handle is kept for orthographic mode,
 * and Ptr picks between it and the base handle by the current mode, so the Rpr calls in Apply
 * target the handle that matches the data.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using System;
using LANLETRA.ProRender.Framework.Maths;
using Matrix = LANLETRA.ProRender.Framework.Maths.Matrix;
using LANLETRA.ProRender.Framework;

namespace LANLETRA.ProRender.Engine.Cameras
{
    public class RprDataCamera : RprCamera, IEventHandler<CameraDataChanged>
    {
        /// <summary>
        /// Fixed sensor height used only by GetSensorSize; SetData computes the field of view from
        /// the data's own SensorHeight instead.
        /// </summary>
        private const float SensorHeight = 24.0f;

        /// <summary>
        /// Orthographic camera handle, created in the constructor and deleted in Dispose.
        /// </summary>
        private IntPtr _orthoPtr;
        /// <summary>
        /// Null until the first SetData; HasData and the null-tolerant getters below depend on
        /// this.
        /// </summary>
        private CameraData _data;

        public override CameraType Type => CameraType.DataCamera;

        public override IntPtr Ptr
        {
            get
            {
                // Reads _data.Mode without a null check, so this needs data to have been set.
                return _data.Mode == CameraMode.Orthographic
                    ? _orthoPtr
                    : base.Ptr;
            }
        }

        public float RequestedAspectRatio
        {
            get
            {
                // -1 signals that no data has arrived yet.
                return _data?.AspectRatio ?? -1;
            }
        }

        public bool HasData => _data != null;

        /// <summary>
        /// Gets whether the camera is in stereo mode or not.
        /// </summary>
        public bool IsStereo
        {
            get
            {
                return _data?.IsStereo ?? false;
            }
        }

        /// <summary>
        /// The focal length of the data; 0 before any data has arrived.
        /// </summary>
        public float FocalLength => _data?.FocalLength ?? 0f;

        /// <summary>
        /// Every mode except orthographic is rendered with a perspective projection (see Apply).
        /// </summary>
        public bool IsPerspective => _data != null && _data.Mode != CameraMode.Orthographic;

        public RprDataCamera(IRprContext context, IEventAggregator events) : base(context, events)
        {
            // The orthographic handle is created up front so Ptr can switch to it whenever the
            // data's mode becomes orthographic.
            Rpr.ContextCreateCamera(context.Ptr, out _orthoPtr);
            Events.Subscribe(this);
        }

        public override void Dispose()
        {
            // The base camera is released first, then event delivery stops, then the orthographic
            // handle is deleted.
            base.Dispose();
            Events.Unsubscribe(this);
            Rpr.ObjectDelete(ref _orthoPtr);
        }

        public void SetData(CameraData data)
        {
            lock (_lock)
            {
                // A snapshot equal to the current one returns early, so no change is signalled and
                // no re-apply is triggered.
                if (data.Equals(_data))
                {
                    return;
                }

                _data = data;
                Position = data.Position;
                Orientation = data.Orientation;
                AspectRatio = data.AspectRatio;
                // FoV = 2·atan(h / 2f) in radians; for example, a sensor height of 24 and a focal
                // length of 12 give 2·atan(1) = π/2. A focal length of 0 divides to infinity, and
                // the result is π.
                FoV = 2.0f * (float)Math.Atan(_data.SensorHeight / (2.0f * _data.FocalLength));

                Changed();
            }
        }

        public override void Apply()
        {
            // Apply does nothing until data exists, because every setting below reads _data.
            if (!HasData)
            {
                return;
            }

            base.Apply();

            lock (_lock)
            {
                ApplyToScene();

                Rpr.CameraSetFocusDistance(Ptr, _data.FocusDistance);
                Rpr.CameraSetFocalLength(Ptr, _data.FocalLength);
                Rpr.CameraSetFStop(Ptr, _data.FStop);
                Rpr.CameraSetExposure(Ptr, _data.Exposure);
                Rpr.CameraSetIPD(Ptr, _data.Ipd);

                // The sensor is shrunk to the tile's share of the full image, so each tile renders
                // only its slice of the frame.
                var sensorSize = GetSensorSize();
                Rpr.CameraSetSensorSize(Ptr, sensorSize.X, sensorSize.Y);

                var shift = GetLensShift();
                Rpr.CameraSetLensShift(Ptr, shift.X, shift.Y);

                Rpr.CameraSetNearPlane(Ptr, _data.NearZ);
                Rpr.CameraSetFarPlane(Ptr, _data.FarZ);

                // Linear and angular motion are both sampled with the argument 1.0.
                var linear = _data.Motion.GetLinearMotion(1.0f);
                Rpr.CameraSetLinearMotion(Ptr, linear.X, linear.Y, linear.Z);

                _data.Motion.GetAngluarMotion(out Vector3 axis, out float angle, 1.0f);
                Rpr.CameraSetAngularMotion(Ptr, axis.X, axis.Y, axis.Z, angle);

                View = Matrix.LookAt(_data.Target, _data.Position, _data.UpDirection);

                if (_data.Mode == CameraMode.Orthographic)
                {
                    // The orthographic width is scaled by the tile's share of the resolution, and
                    // the height follows the tile's shape; for example, an OrthoWidth of 10 with a
                    // 480×270 tile of a 1920-wide image gives 2.5 × 1.40625.
                    var width = _data.OrthoWidth * ((float)_data.Tile.Width / (float)_data.Resolution.X);
                    var height = width * ((float)_data.Tile.Height / (float)_data.Tile.Width);

                    Rpr.CameraSetMode(Ptr, Rpr.CameraMode.ORTHOGRAPHIC);
                    Rpr.CameraSetTransform(Ptr, true, _data.Transform);

                    Rpr.CameraSetOrthoWidth(Ptr, width);
                    Rpr.CameraSetOrthoHeight(Ptr, height);

                    // Symmetric box around the view centre, with a fixed depth range of -100 to
                    // 100.
                    Projection = Matrix.Orthographic(height / 2, -width / 2, -height / 2, width / 2, -100.0f, 100.0f);

                    // Orthographic mode uses a fixed ray-cast epsilon, while the perspective
                    // branch derives it from the camera's distance to the origin.
                    Context.SetRayCastEpsilon(0.01f);
                }
                else
                {
                    Rpr.CameraSetMode(Ptr, GetMode());

                    Projection = Matrix.PerspectiveFov(FoV, AspectRatio, _data.NearZ, _data.FarZ);

                    // When set, the data's full transform places the camera instead of position,
                    // target and up.
                    if (_data.UseTMForPerspective)
                    {
                        Rpr.CameraSetTransform(Ptr, true, _data.Transform);
                    }
                    else
                    {
                        Rpr.CameraLookAt(
                            Ptr,
                            _data.Position.X, _data.Position.Y, _data.Position.Z,
                            _data.Target.X, _data.Target.Y, _data.Target.Z,
                            _data.UpDirection.X, _data.UpDirection.Y, _data.UpDirection.Z);

                        Projection = Matrix.PerspectiveFov(FoV, AspectRatio, _data.NearZ, _data.FarZ);
                    }

                    Context.UpdateRayCastEpsilon(Position.Length);
                }
            }
        }

        void IEventHandler<CameraDataChanged>.Handle(CameraDataChanged message)
        {
            SetData(message.Data);
        }

        private Rpr.CameraMode GetMode()
        {
            // Modes not listed here fall back to perspective.
            switch (_data.Mode)
            {
                case CameraMode.Perspective: return Rpr.CameraMode.PERSPECTIVE;
                case CameraMode.Orthographic: return Rpr.CameraMode.ORTHOGRAPHIC;
                case CameraMode.LatLon360: return Rpr.CameraMode.LATITUDE_LONGITUDE_360;
                case CameraMode.LatLonStereo: return Rpr.CameraMode.LATITUDE_LONGITUDE_STEREO;
                default: return Rpr.CameraMode.PERSPECTIVE;
            }
        }

        /// <summary>
        /// Example: a sensor height of 24 and an aspect of 1.5 give a width of 36; a tile of half
        /// the width and full height then yields 18 × 24.
        /// </summary>
        private Vector2 GetSensorSize()
        {
            var height = SensorHeight;
            var width = height * AspectRatio;

            var scaleHorizontal = (float)_data.Tile.Width / (float)_data.Resolution.X;
            var scaleVertical = (float)_data.Tile.Height / (float)_data.Resolution.Y;

            return new Vector2(width * scaleHorizontal, height * scaleVertical);
        }

        /// <summary>
        /// Returns the tile centre's offset from the image centre, measured in tile sizes. Example:
        /// at 1000×1000, a 500×500 tile at (500,0) has its centre at (750,250), which gives
        /// ((0.75−0.5)·2, (0.25−0.5)·2) = (0.5, −0.5). A full-frame tile gives (0,0).
        /// </summary>
        private Vector2 GetLensShift()
        {
            var x = _data.Tile.Min.X + _data.Tile.Width / 2.0f;
            var y = _data.Tile.Min.Y + _data.Tile.Height / 2.0f;

            var horzScale = (float)_data.Resolution.X / (float)_data.Tile.Width;
            var vertScale = (float)_data.Resolution.Y / (float)_data.Tile.Height;

            x = (x / _data.Resolution.X - 0.5f) * horzScale;
            y = (y / _data.Resolution.Y - 0.5f) * vertScale;

            return new Vector2(x, y);
        }
    }
}
