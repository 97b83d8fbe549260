/*
 * A native image exposing width, height and load state, with a call to set its wrap type.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Images
{
    public interface IRprImage : IRprObject
    {
        uint Height { get; }

        bool IsLoaded { get; }

        uint Width { get; }

        void SetWrap(ImageWrapType type);
    }
}
