/*
 * Wraps a native ProRender camera and turns its state changes into RprCameraChanged events. The
 * constructor creates the native camera on the given context. Apply reads the near and far planes
 * back from it, and derived cameras extend Apply. ApplyToScene attaches the camera to the main
 * scene and, when there is one, the prepass scene. Active, Moving and the aspect ratio publish
 * only when their value really changes, and Changed does not publish again while an event from
 * this camera is still being delivered.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Cameras
{
    public abstract class RprCamera : RprObject
    {
        /// <summary>
        /// Set only while Publish runs inside Changed, so a change raised from a handler during
        /// that call does not publish a second event.
        /// </summary>
        private bool _active;
        private bool _moving;
        private bool _changing;
        
        public abstract CameraType Type { get; }
        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) 
                    return;
                _active = value;
                // Only the switch to active raises a change: false to true publishes, true to
                // false stays silent.
                if (_active)
                    Changed();
            }
        }

        public bool Moving
        {
            get => _moving;
            set
            {
                if (_moving == value) 
                    return;

                _moving = value;
                // Unlike Active, both directions publish, because the interactive mode is chosen
                // from Moving when the change is applied.
                Changed();
            }
        }

        public float NearZ { get; private set; }
        public float FarZ { get; private set; }
        public float AspectRatio { get; protected set; }
        public float FoV { get; protected set; }
        public Matrix View { get; protected set; }
        public Matrix Projection { get; protected set; }
        public Matrix Orientation { get; protected set; }
        public Vector3 Position { get; protected set; }
        /// <summary>
        /// A camera counts as usable only once a derived class has assigned both the View and the
        /// Projection matrix.
        /// </summary>
        public bool IsValid => View != null && Projection != null;
        
        protected IEventAggregator Events { get; }
        protected IRprContext Context { get; private set; }
        protected object _lock = new object();
        
        public RprCamera(IRprContext context, IEventAggregator events)
        {
            Context = context;
            Events = events;
            // The native handle is written straight into the inherited pointer field, so the
            // camera exists on the context before any parameter is read.
            Rpr.ContextCreateCamera(context.Ptr, out _ptr);
        }
        
        public void SetAspectRatio(float aspectRatio)
        {
            // Exact float comparison: assigning the same ratio again does not publish a change.
            if (AspectRatio == aspectRatio) return;
            AspectRatio = aspectRatio;
            Changed();
        }

        public virtual void Apply()
        {
            // Near and far are not set from managed code here; they are read back from the native
            // camera on each Apply.
            NearZ = GetFloatParameter(CameraInfo.NEAR_PLANE);
            FarZ = GetFloatParameter(Core.Rpr.CameraInfo.FAR_PLANE);
        }

        protected void Changed()
        {
            // Guards against re-entry: if Changed is reached again while Publish below is still
            // running, the nested call returns without publishing.
            if (_changing)
                return;
            
            _changing = true;
            Events.Publish(new RprCameraChanged(this));
            _changing = false;
        }

        protected unsafe float GetFloatParameter(CameraInfo parameter)
        {
            var buffer = new float[1];
            fixed (float* p = &buffer[0])
            {
                // Pins the one-element buffer so the native call can write a single float into it.
                Rpr.CameraGetInfo(Ptr, parameter, 8, (IntPtr)p, out var size);
            }

            return buffer[0];
        }

        protected void ApplyToScene()
        {
            Context.Scene.SetCamera(this);
            // The null-conditional call skips the prepass scene when the context has none.
            Context.PrepassScene?.SetCamera(this);
        }
    }

    public class RprCameraChanged
    {
        public RprCamera Camera { get; }

        internal RprCameraChanged(RprCamera camera)
        {
            Camera = camera;
        }
    }
}
