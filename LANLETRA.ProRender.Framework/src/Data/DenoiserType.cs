/*
 * Short-backed denoiser kinds from 0 to 3, where None is the default.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum DenoiserType : short
    {
        None = 0,
        Bilateral = 1,
        EAW = 2,
        AI = 3
    }
}
