/*
 * Values run in order from 0x0: GPU, CPU, GPU_CPU, then GPU0 to GPU15. GPUn has the value 3 + n,
 * so GPU5 is 0x8.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    public enum RenderDeviceType : uint
    {   
        GPU = 0x0,
        CPU = 0x1,
        GPU_CPU = 0x2,
        GPU0 = 0x3,
        GPU1 = 0x4,
        GPU2 = 0x5,
        GPU3 = 0x6,
        GPU4 = 0x7,
        GPU5 = 0x8,
        GPU6 = 0x9,
        GPU7 = 0xA,
        GPU8 = 0xB,
        GPU9 = 0xC,
        GPU10 = 0xD,
        GPU11 = 0xE,
        GPU12 = 0xF,
        GPU13 = 0x10,
        GPU14 = 0x11,
        GPU15 = 0x12,
    }
}
