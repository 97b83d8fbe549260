/*
 * Six mesh data kinds with explicit values 0 to 5, BaseMesh being default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum MeshDataType
    {
        BaseMesh = 0,

        BaseMeshUpdate = 1,

        MeshInstance = 2,

        Unique = 3,

        Light = 4,

        Quad = 5,
    }
}
