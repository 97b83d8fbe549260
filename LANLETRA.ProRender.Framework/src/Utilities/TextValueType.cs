/*
 * Text value kinds numbered 0 to 7, None being 0 and the default.
 */
using System;

namespace LANLETRA.ProRender.Framework.Utilities
{
    public enum TextValueType
    {
        None = 0,
        String = 1,
        StringPath = 2,
        Float = 3,
        Float4 = 4,
        Int = 5,
        Bool = 6,
        Color = 7,
    }
}
