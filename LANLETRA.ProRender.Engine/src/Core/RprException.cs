/*
 * An exception that carries a ProRender status code. The constructor classifies the status once,
 * as critical or not, and gives it a readable name. The renderer's thread catches it and turns
 * ErrorName and IsCritical into a RenderError event, while the base Message keeps the caller's
 * detailed text. Render also reads Status directly, so that it can treat ERROR_ABORTED as a
 * cancelled iteration rather than a failure.
 */
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprException : Exception
    {
        public Rpr.Status Status { get; }

        /// <summary>
        /// Decides whether the resulting RenderError advises the user to save their work and
        /// restart.
        /// </summary>
        public bool IsCritical { get; }

        public string ErrorName { get; }

        /// <summary>
        /// Status must be assigned before the two lookups below, because both switch on it.
        /// </summary>
        public RprException(Rpr.Status status, string message) :
            base(message)
        {
            Status = status;
            IsCritical = IsStatusCritical();
            ErrorName = GetErrorName();
        }


        /// <summary>
        /// Only these statuses count as critical: out of system memory, out of video memory,
        /// invalid context, invalid API version, internal error, and any status not listed in this
        /// switch. All other listed statuses are treated as recoverable. ERROR_ABORTED is not
        /// listed, so it falls to the default and would count as critical, but Render intercepts it
        /// before it can reach the error event.
        /// </summary>
        private bool IsStatusCritical()
        {
            switch (Status)
            {
                case Rpr.Status.ERROR_COMPUTE_API_NOT_SUPPORTED: return false;
                case Rpr.Status.ERROR_OUT_OF_SYSTEM_MEMORY: return true;
                case Rpr.Status.ERROR_OUT_OF_VIDEO_MEMORY: return true;
                case Rpr.Status.ERROR_INVALID_LIGHTPATH_EXPR: return false;
                case Rpr.Status.ERROR_INVALID_IMAGE: return false;
                case Rpr.Status.ERROR_INVALID_AA_METHOD: return false;
                case Rpr.Status.ERROR_UNSUPPORTED_IMAGE_FORMAT: return false;
                case Rpr.Status.ERROR_INVALID_GL_TEXTURE: return false;
                case Rpr.Status.ERROR_INVALID_CL_IMAGE: return false;
                case Rpr.Status.ERROR_INVALID_OBJECT: return false;
                case Rpr.Status.ERROR_INVALID_PARAMETER: return false;
                case Rpr.Status.ERROR_INVALID_TAG: return false;
                case Rpr.Status.ERROR_INVALID_LIGHT: return false;
                case Rpr.Status.ERROR_INVALID_CONTEXT: return true;
                case Rpr.Status.ERROR_UNIMPLEMENTED: return false;
                case Rpr.Status.ERROR_INVALID_API_VERSION: return true;
                case Rpr.Status.ERROR_INTERNAL_ERROR: return true;
                case Rpr.Status.ERROR_IO_ERROR: return false;
                case Rpr.Status.ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE: return false;
                case Rpr.Status.ERROR_MATERIAL_STACK_OVERFLOW: return false;
                default: return true;
            }
        }

        /// <summary>
        /// Maps each status to the short label that RenderError shows after its header. Unlisted
        /// statuses get "Unknown error", which pairs with the critical default in IsStatusCritical.
        /// </summary>
        private string GetErrorName()
        {
            switch (Status)
            {
                case Rpr.Status.ERROR_COMPUTE_API_NOT_SUPPORTED: return "Compute API not supported";
                case Rpr.Status.ERROR_OUT_OF_SYSTEM_MEMORY: return "Out of system memory";
                case Rpr.Status.ERROR_OUT_OF_VIDEO_MEMORY: return "Out of video memory";
                case Rpr.Status.ERROR_INVALID_LIGHTPATH_EXPR: return "Invalid light path expression";
                case Rpr.Status.ERROR_INVALID_IMAGE: return "Invalid image";
                case Rpr.Status.ERROR_INVALID_AA_METHOD: return "Invalid AA method";
                case Rpr.Status.ERROR_UNSUPPORTED_IMAGE_FORMAT: return "Unsupported image format";
                case Rpr.Status.ERROR_INVALID_GL_TEXTURE: return "Invalid GL texture";
                case Rpr.Status.ERROR_INVALID_CL_IMAGE: return "Invalid CL image";
                case Rpr.Status.ERROR_INVALID_OBJECT: return "Invalid object";
                case Rpr.Status.ERROR_INVALID_PARAMETER: return "Invalid parameter";
                case Rpr.Status.ERROR_INVALID_TAG: return "Invalid tag";
                case Rpr.Status.ERROR_INVALID_LIGHT: return "Invalid light";
                case Rpr.Status.ERROR_INVALID_CONTEXT: return "Invalid context";
                case Rpr.Status.ERROR_UNIMPLEMENTED: return "Unimplemented";
                case Rpr.Status.ERROR_INVALID_API_VERSION: return "Invalid API version";
                case Rpr.Status.ERROR_INTERNAL_ERROR: return "Internal error";
                case Rpr.Status.ERROR_IO_ERROR: return "IO error";
                case Rpr.Status.ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE: return "Unsupported shader parameter type";
                case Rpr.Status.ERROR_MATERIAL_STACK_OVERFLOW: return "Material stack overflow";
                default: return "Unknown error";
            }
        }
    }
}
