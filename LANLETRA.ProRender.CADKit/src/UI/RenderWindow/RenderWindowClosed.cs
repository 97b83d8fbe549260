/*
 * Declares an empty class with no members or data.
 */
namespace LANLETRA.ProRender.CADKit.UI.RenderWindow
{
    public class RenderWindowClosed
    {
    }
}
