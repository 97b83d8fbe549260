/*
 * Creates an off-screen OpenGL context sized to the scene's resolution and tracks its current
 * size. It also holds a frame-ready flag that callers set and read.
 */
using LANLETRA.ProRender.Framework.Data;

using SharpGL;
using SharpGL.Version;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprGLContext
    {
        public RprGLContext(SceneData sceneData)
        {
            GL = new OpenGL();
            Width = (int)sceneData.Resolution.Width;
            Height = (int)sceneData.Resolution.Height;
            // This requests an OpenGL 2.1 context rendering into a framebuffer object, at 32 bits
            // per pixel.
            GL.Create(OpenGLVersion.OpenGL2_1, RenderContextType.FBO, Width, Height, 32, null);
        }

        public OpenGL GL { get; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public bool IsFrameReady { get; private set; }

        public void MakeCurrent()
        {
            GL.MakeCurrent();
        }

        public void MakeNothingCurrent()
        {
            GL.MakeNothingCurrent();
        }

        public void SetFrameReady(bool ready)
        {
            IsFrameReady = ready;
        }

        public void SetSize(int width, int height)
        {
            // An unchanged size returns early, so the context is resized only when a dimension
            // actually changes.
            if (width == Width && height == Height)
            {
                return;
            }

            Width = width;
            Height = height;
            GL.SetDimensions(Width, Height);
        }
    }
}
