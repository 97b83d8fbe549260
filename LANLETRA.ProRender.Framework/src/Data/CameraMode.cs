/*
 * Four camera modes with values 0 to 3, Perspective being the default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum CameraMode
    {
        Perspective = 0,

        Orthographic = 1,

        LatLon360 = 2,

        LatLonStereo = 3
    }
}
