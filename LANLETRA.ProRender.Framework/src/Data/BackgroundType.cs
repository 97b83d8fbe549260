/*
 * Background kinds with explicit values 0 to 7, None being the default.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum BackgroundType
    {
        None = 0,

        Color = 1,

        Gradient = 2,

        Image = 3,

        Environment = 4,

        Transparent = 5,

        Keep = 6,

        Wireframe = 7
    }
}
