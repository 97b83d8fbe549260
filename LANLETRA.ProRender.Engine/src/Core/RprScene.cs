/*
 * Wraps a native ProRender scene. Creating it also makes it the context's current scene, and
 * SetActive makes it current again later. Shapes and lights are attached and detached through the
 * native scene, and null wrappers or wrappers without a native handle are ignored. SetCamera
 * remembers the last camera pointer it set, so repeated calls with the same camera skip the native
 * call.
 */
using LANLETRA.ProRender.Engine.Lights;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Engine.Cameras;
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprScene : RprObject, IRprScene
    {
        protected IRprContext Context { get; }

        private IntPtr _activeCameraPtr = IntPtr.Zero;


        public RprScene(RprContext context)
        {
            Context = context;

            // The scene is created into the inherited _ptr, so RprObject.Dispose is what deletes
            // it.
            Rpr.ContextCreateScene(context.Ptr, out _ptr);
            Rpr.ContextSetScene(context.Ptr, _ptr);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public void SetActive()
        {
            Rpr.ContextSetScene(Context.Ptr, _ptr);
        }

        public void AttachShape(RprShape shape)
        {
            if(shape == null || shape.Ptr == IntPtr.Zero)
            {
                return;
            }

            Rpr.SceneAttachShape(Ptr, shape.Ptr);
        }

        public void DetachShape(RprShape shape)
        {
            if(shape == null || shape.Ptr == IntPtr.Zero)
            {
                return;
            }

            Rpr.SceneDetachShape(Ptr, shape.Ptr);
        }

        public void AttachLight(RprLight light)
        {
            if(light == null || light.Ptr == IntPtr.Zero)
            {
                return;
            }

            Rpr.SceneAttachLight(Ptr, light.Ptr);
        }

        public void DetachLight(RprLight light)
        {
            if(light == null || light.Ptr == IntPtr.Zero)
            {
                return;
            }

            Rpr.SceneDetachLight(Ptr, light.Ptr);
        }

        public void SetCamera(RprCamera camera)
        {
            // Compares native pointers, so a different wrapper around the same handle also counts
            // as already set.
            if(_activeCameraPtr == camera.Ptr)
            {
                return;
            }

            Rpr.SceneSetCamera(Ptr, camera.Ptr);

            _activeCameraPtr = camera.Ptr;
        }
    }
}
