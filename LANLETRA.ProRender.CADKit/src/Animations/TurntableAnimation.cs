/*
 * Runs a turntable animation by orbiting the camera around the active model. Initialize records
 * the active camera type and the orbit camera's settings, then aims the orbit camera at the
 * model's bounds using the turntable height, elevation, distance and focal length, and makes it
 * the active camera. Each frame, UpdateCamera sets the azimuth from the overall animation
 * progress. Dispose writes the recorded values back and clears the environment rotation offset.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Render;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Engine.Cameras;

namespace LANLETRA.ProRender.CADKit.Animations
{
    internal class TurntableAnimation : Animation
    {
        #region Private Fields

        /// <summary>
        /// These six fields are filled in Initialize and written back in Dispose; until Initialize
        /// runs they hold default values.
        /// </summary>
        private CameraType _existingCameraType;
        private float _existingElevation;
        private float _existingAzimuth;
        private float _existingDistance;
        private float _existingFocalLength;
        private Vector3 _existingTarget;

        #endregion

        #region Private Properties

        private RprCameras Cameras => Renderer.Systems.Cameras;
        private RprOrbitCamera Camera => Cameras.OrbitCamera;
        private Engine.Background.RprBackground Background => Renderer.Systems.Background;

        #endregion


        #region Construction

        public TurntableAnimation(RprRenderer renderer, FrameBuffer frameBuffer, IDataService data, IEventAggregator 
            events) : base(renderer, frameBuffer, data, events)
        {
        }

        #endregion

        #region Public Methods
        
        public override void Dispose()
        {
            Cameras.SetActiveCameraType(_existingCameraType);
            Camera.Azimuth = _existingAzimuth;
            Camera.Elevation = _existingElevation;
            Camera.Distance = _existingDistance;
            Camera.FocalLength = _existingFocalLength;
            Camera.Target = _existingTarget;
            // The offset is reset to zero in every turntable mode, because RotateModel mode leaves
            // it at the last azimuth.
            Background.SetEnvironmentRotationOffset(0f);

            base.Dispose();
        }

        #endregion

        #region Protected Methods
        
        protected override void Initialize()
        {
            _existingCameraType = Cameras.ActiveCamera.Type;
            _existingAzimuth = Camera.Azimuth;
            _existingElevation = Camera.Elevation;
            _existingDistance = Camera.Distance;
            _existingFocalLength = Camera.FocalLength;
            _existingTarget = Camera.Target;
            // When there is no active model data, an empty BoundingBox is used in place of null.
            BoundingBox bounds = Data.IntermediateData.ActiveModelData?.Bounds ?? new BoundingBox();
            Camera.LookAt(bounds, (float)Model.TurntableHeight, false, false);
            // The elevation setting is stored with its sign flipped.
            Camera.Elevation = -(float)Model.TurntableElevation;
            Camera.Distance = (float)Model.TurntableDistance;
            Camera.FocalLength = (float)Model.TurntableFocalLength;

            Cameras.SetActiveCameraType(CameraType.OrbitCamera);

            // Initialize camera at start
            UpdateCamera();
        }

        protected override float GetDuration()
        {
            return (float)Model.TurntableDuration;
        }

        protected override void NextFrame()
        {
            UpdateCamera();
        }

        #endregion

        #region Private Methods
        
        private void UpdateCamera()
        {
            float startAngle = (float)Model.TurntableStartAngle;
            float endAngle = (float)Model.TurntableEndAngle;
            // Linear interpolation over the whole duration: with a start of 0, an end of 360 and
            // TotalProgress of 0.25, the azimuth is 90.
            float azimuth = Maths.Lerp(startAngle, endAngle, TotalProgress);
            Camera.Azimuth = azimuth;

            // In RotateModel mode the environment is turned by the same azimuth as the camera; in
            // other modes the offset is not touched here.
            if (Model.TurntableType == TurntableType.RotateModel)
            {
                Background.SetEnvironmentRotationOffset(azimuth);
            }
        }

        #endregion

    }
}
