/*
 * Mesh quality levels 0 to 3 with Description display text; Scene, value 0 and the default, is
 * shown as using the platform setting.
 */
using System.ComponentModel;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum MeshQuality
    {
        [Description("Use Platform Setting")]
        Scene = 0,
        [Description("Low")]
        Low = 1,
        [Description("Medium")]
        Medium = 2,
        [Description("High")]
        High = 3,
    }
}
