/*
 * Immutable value holding one flag, Selecting, set once through the constructor.
 */
namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    public class DecalSelectionStateChanged
    {
        public bool Selecting { get; }

        public DecalSelectionStateChanged(bool selecting)
        {
            Selecting = selecting;
        }
    }
}
