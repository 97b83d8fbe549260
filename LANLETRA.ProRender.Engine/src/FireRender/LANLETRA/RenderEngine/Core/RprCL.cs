/*
 * Defines integer identifiers for OpenCL interop objects, and a status check that turns any native
 * result other than SUCCESS into an RprException.
 */
using System.Diagnostics;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Maths;
using RadeonProRender = LANLETRA.ProRender.Engine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
    // List of bindings for OpenCL functions
    // Used for OpenGL interop interface
    public static class RprCL
    {
        private const string dllName = "RadeonProRender64";
        public const string TahoeDll = "Tahoe64.dll";

        public const int RPR_CL_CONTEXT       = 0x3001;
        public const int RPR_CL_DEVICE        = 0x3002;
        public const int RPR_CL_COMMAND_QUEUE = 0x3003;
        public const int RPR_CL_MEM_OBJECT    = 0x4001;

        private static void Check(int result)
        {
            var status = (Status)result;
            if (status != Status.SUCCESS)
            {
                // StackFrame(1) is the frame of the method that called Check, so the message names
                // that binding rather than Check itself.
                var caller = new StackFrame(1).GetMethod().Name;
                var message = $"Error in {nameof(Rpr)}.cs, method ({caller}) result is {status}";
                throw new RprException(status, message);
            }
        }
    }
}
