/*
 * Four projection kinds with implicit values 0 to 3, Project being default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum DecalProjectionType
    {
        Project,
        Cylindrical,
        Spherical,
        Uv
    }
}
