/*
 * Lists the animation dialog's button states: none, start/cancel, stop and close.
 */
namespace LANLETRA.ProRender.CADKit.UI.AnimationDialog
{
    public enum ButtonStatusType
        {
            None,
            StartCancel,
            Stop,
            Close
        }
}
