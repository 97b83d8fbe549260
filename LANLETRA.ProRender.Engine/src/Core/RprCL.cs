/*
 * Named integer constants, so callers use a name instead of a raw value.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    public static class RprCL
    {
        public const int CONTEXT = 0x3001;
        public const int DEVICE = 0x3002;
        public const int COMMAND_QUEUE = 0x3003;
        public const int MEM_OBJECT = 0x4001;
    }
}
