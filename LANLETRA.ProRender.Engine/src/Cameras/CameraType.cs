/*
 * Lists two camera types, OrbitCamera and DataCamera.
 */
namespace LANLETRA.ProRender.Engine.Cameras
{
    public enum CameraType
    {
        OrbitCamera,
        DataCamera
    }
}
