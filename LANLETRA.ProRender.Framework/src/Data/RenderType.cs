/*
 * Lists rendering device choices as fixed uint values, with GPU0 through GPU7 numbered 3 to 10.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum RenderType : uint
    {
        GPU = 0,
        CPU = 1,
        GPU_CPU = 2,
        GPU0 = 3,
        GPU1 = 4,
        GPU2 = 5,
        GPU3 = 6,
        GPU4 = 7,
        GPU5 = 8,
        GPU6 = 9,
        GPU7 = 10
    }
}
