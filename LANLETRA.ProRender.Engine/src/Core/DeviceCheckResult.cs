/*
 * Outcome of a device check: an error, or which device kinds were found.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    public enum DeviceCheckResult
    {
        Error,
        HasUncertifiedDevice,
        HasUncertifiedDeviceOnly,
        HasCertifiedDeviceOnly,
    }
}
