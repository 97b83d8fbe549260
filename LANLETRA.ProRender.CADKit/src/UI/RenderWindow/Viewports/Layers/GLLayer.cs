/*
 * Defines the base for OpenGL viewport layers, which draw into a rectangle with a camera, free
 * their GL resources and can be hidden, plus an empty invalidation message.
 */
using System.Windows;
using LANLETRA.ProRender.Engine.Cameras;
using SharpGL;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports.Layers
{
    public class GLLayerInvalid
    {
    }

    internal abstract class GLLayer
    {
        protected bool Initialized { get; set; }

        public bool IsVisible { get; private set; } = true;

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
        }

        public abstract void Dispose(OpenGL gl);

        public abstract void Render(OpenGL gl, Int32Rect rect, RprCamera camera);
    }
}
