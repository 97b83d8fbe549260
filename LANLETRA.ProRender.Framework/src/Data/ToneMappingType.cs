/*
 * Short-backed tone mapping kinds 0 to 3, where None is the default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum ToneMappingType : short
    {
        None = 0,
        Reinhard = 1,
        Photolinear = 2,
        Simple = 3
    }
}
