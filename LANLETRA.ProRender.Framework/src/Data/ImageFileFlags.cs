/*
 * Combinable bit flags; HDR is the only bit, None means no flag set.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    [Flags]
    public enum ImageFileFlags
    {
        None = 0,

        HDR = 1,
    }
}
