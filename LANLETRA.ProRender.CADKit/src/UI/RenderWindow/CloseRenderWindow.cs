/*
 * Declares an empty public class with only a parameterless constructor.
 */
namespace LANLETRA.ProRender.CADKit.UI.RenderWindow
{
    public class CloseRenderWindow
    {
        public CloseRenderWindow() { }
    }
}
