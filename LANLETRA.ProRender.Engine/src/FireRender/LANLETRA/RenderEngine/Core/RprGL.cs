/*
 * Binds the native call that wraps a 2D GL texture as a render framebuffer, and exposes GL sharing
 * identifiers as constants. The public wrapper passes the native status through Check, so a
 * failure surfaces as an RprException instead of a returned code. The exception message names the
 * wrapper that failed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
    // List of bindings for OpenGL interop interface
    // Used for OpenGL interop interface
    public static class RprGL
    {
        private const string dllName = "RadeonProRender64";
        public const string TahoeDll = "Tahoe64.dll";

        public const int RPR_INVALID_GL_SHAREGROUP_REFERENCE_KHR = -1000;

        public const int RPR_GL_CONTEXT_KHR     = 0x2001;
        public const int RPR_EGL_DISPLAY_KHR    = 0x2002;
        public const int RPR_GLX_DISPLAY_KHR    = 0x2003;
        public const int RPR_WGL_HDC_KHR        = 0x2004;
        public const int RPR_CGL_SHAREGROUP_KHR = 0x2005;

        /// <summary>
        /// EntryPoint is taken from nameof of the extern method, so renaming that method also
        /// changes the native symbol that is looked up.
        /// </summary>
        [DllImport(dllName, EntryPoint = nameof(rprContextCreateFramebufferFromGLTexture2D))]
        private static extern int rprContextCreateFramebufferFromGLTexture2D(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_fb);

        private static void Check(int result)
        {
            var status = (Status)result;
            if (status != Status.SUCCESS)
            {
                // Frame 1 is the caller of Check, so for the wrapper below the message reads
                // ContextCreateFramebufferFromGLTexture2D.
                var caller = new StackFrame(1).GetMethod().Name;
                var message = string.Format("Error in {0}.cs, method ({1}) result is {2}", nameof(Rpr), caller, status);
                throw new RprException(status, message);
            }
        }

        /// <summary>
        /// out_fb receives the framebuffer handle from the native call; when the status is not
        /// SUCCESS, Check throws, and the handle should not be relied on.
        /// </summary>
        public static void ContextCreateFramebufferFromGLTexture2D(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_fb)
        {
            Check(rprContextCreateFramebufferFromGLTexture2D(context, target, miplevel, texture, out out_fb));
        }
    }
}
