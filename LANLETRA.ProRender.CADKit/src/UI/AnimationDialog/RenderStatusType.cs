/*
 * Lists the animation dialog's render phases, from initializing through shader cache generation to
 * rendering.
 */
namespace LANLETRA.ProRender.CADKit.UI.AnimationDialog
{
    public enum RenderStatusType
        {
            None,
            Initializing,
            GeneratingShaderCache,
            Rendering
        }
}
