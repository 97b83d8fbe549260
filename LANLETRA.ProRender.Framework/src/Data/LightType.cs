/*
 * Eight light kinds with explicit values 0 to 7, Directional being the default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum LightType
    {
        Directional = 0,

        Spot = 1,

        Point = 2,

        Rectangle = 3,

        Disc = 4,

        Cylinder = 5,

        Sphere = 6,

        Ies = 7
    }
}
