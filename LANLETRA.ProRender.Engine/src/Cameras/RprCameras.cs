/*
 * Owns the orbit camera and the data camera and tracks which of them is active. Switching cameras
 * deactivates the old one, activates the new one, marks the system changed and publishes
 * RprActiveCameraChanged. Change events from cameras are passed on only when they come from the
 * active camera. Apply pushes the active camera's state and returns refresh flags that restart the
 * render and turn interactive mode on or off.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Cameras
{
    public class RprCameras : RprSystem, IEventHandler<RprCameraChanged>
    {
        public RprOrbitCamera OrbitCamera { get; private set; }
        public RprDataCamera DataCamera { get; private set; }
        public RprCamera ActiveCamera { get; private set; }
        
        public RprCameras(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
            OrbitCamera = new RprOrbitCamera(Context, events);
            DataCamera = new RprDataCamera(Context, events);
            // Starts on the orbit camera. ActiveCamera is only ever assigned in ActivateCamera, so
            // it is set from here on.
            ActivateOrbitCamera();
        }

        public override void Dispose()
        {
            OrbitCamera.Dispose();
            DataCamera.Dispose();
            base.Dispose();
        }

        public void SetActiveCameraType(CameraType type)
        {
            // Any type other than DataCamera selects the orbit camera.
            if (type == CameraType.DataCamera)
                ActivateDataCamera();
            else
                ActivateOrbitCamera();
        }

        public void ActivateOrbitCamera()
        {
            ActivateCamera(OrbitCamera);
        }

        public void ActivateDataCamera()
        {
            ActivateCamera(DataCamera);
        }

        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                ActiveCamera.Apply();
                // Example: while the active camera is Moving this returns RestartRender |
                // StartInteractiveMode; once it stops, RestartRender | StopInteractiveMode.
                return RefreshFlags.RestartRender |
                       (ActiveCamera.Moving ? RefreshFlags.StartInteractiveMode : RefreshFlags.StopInteractiveMode);
            }
        }

        void IEventHandler<RprCameraChanged>.Handle(RprCameraChanged message)
        {
            // Changes from the inactive camera are ignored, so adjusting it does not restart the
            // render.
            if (message.Camera != ActiveCamera)
                return;
            Changed();
        }

        private void ActivateCamera(RprCamera camera)
        {
            lock (Lock)
            {
                // Activating the camera that is already active returns early and raises no events.
                if (ActiveCamera == camera)
                    return;

                if (ActiveCamera != null)
                    ActiveCamera.Active = false;
                // Active is set before ActiveCamera is reassigned, so when the camera raises its
                // own change event it does not yet match ActiveCamera in Handle. The explicit
                // Changed call below covers the switch.
                camera.Active = true;
                ActiveCamera = camera;
                Changed();
                Events.Publish(new RprActiveCameraChanged(this));
            }
        }
    }

    public class RprActiveCameraChanged
    {
        public RprCameras Cameras { get; }

        public RprActiveCameraChanged(RprCameras cameras)
        {
            Cameras = cameras;
        }
    }
}
