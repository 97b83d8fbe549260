/*
 * Environment kinds numbered 0 to 2, each carrying a Description attribute with its display text.
 */
using System;
using System.ComponentModel;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum EnvironmentType
    {
        [Description("Image-based Lighting")]
        Ibl,

        [Description("Single Color")]
        SingleColor,

        [Description("Undefined")]
        Undefined,
    }
}
