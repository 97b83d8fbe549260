/*
 * Context state: either ready or in error.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    public enum RprContextStatus
    {
        Ready,
        Error
    }
}
