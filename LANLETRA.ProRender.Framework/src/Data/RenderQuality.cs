/*
 * Three quality levels with values 0 to 2, Low being the default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum RenderQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
