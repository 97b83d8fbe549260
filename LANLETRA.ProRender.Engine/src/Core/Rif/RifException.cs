/*
 * Carries a failing Radeon Image Filters status together with two values derived from it when the
 * exception is built: whether the status counts as critical, and a readable name. Both switches
 * map a fixed set of error statuses. Any status they do not list, including any value outside that
 * set, falls to the default branch, which marks it critical and names it "Unknown error".
 */
using System;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public class RifException : Exception
    {
        /// <summary>
        /// The status the exception was built with; both derived properties are computed from it
        /// once in the constructor and are never recomputed.
        /// </summary>
        public Rif.Status Status { get; }
        public bool IsCritical { get; }
        public String ErrorName { get; }

        public RifException(Rif.Status status, String message) : base(message)
        {
            Status = status;

            // Status must be assigned before these two calls, because both helpers switch on the
            // property, and before assignment it still holds the enum's default value.
            IsCritical = IsStatusCritical();
            ErrorName = GetErrorName();
        }

        /// <summary>
        /// Memory exhaustion, an invalid context, an invalid API version and an internal error
        /// return true, as does anything unlisted; the other listed statuses, such as invalid
        /// parameter or IO error, return false.
        /// </summary>
        private bool IsStatusCritical()
        {
            switch (Status)
            {
                case Rif.Status.RIF_ERROR_COMPUTE_API_NOT_SUPPORTED:
                    return false;

                case Rif.Status.RIF_ERROR_OUT_OF_SYSTEM_MEMORY:
                    return true;

                case Rif.Status.RIF_ERROR_OUT_OF_VIDEO_MEMORY:
                    return true;

                case Rif.Status.RIF_ERROR_INVALID_IMAGE:
                    return false;

                case Rif.Status.RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_GL_TEXTURE:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_CL_IMAGE:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_OBJECT:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_PARAMETER:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_TAG:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_CONTEXT:
                    return true;

                case Rif.Status.RIF_ERROR_UNIMPLEMENTED:
                    return false;

                case Rif.Status.RIF_ERROR_INVALID_API_VERSION:
                    return true;

                case Rif.Status.RIF_ERROR_INTERNAL_ERROR:
                    return true;

                case Rif.Status.RIF_ERROR_IO_ERROR:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns a short label for the status, for example "Out of video memory" for
        /// RIF_ERROR_OUT_OF_VIDEO_MEMORY; the label is kept separate from the message passed to the
        /// base Exception.
        /// </summary>
        private string GetErrorName()
        {
            switch (Status)
            {
                case Rif.Status.RIF_ERROR_COMPUTE_API_NOT_SUPPORTED:
                    return "Compute API not supported";

                case Rif.Status.RIF_ERROR_OUT_OF_SYSTEM_MEMORY:
                    return "Out of system memory";

                case Rif.Status.RIF_ERROR_OUT_OF_VIDEO_MEMORY:
                    return "Out of video memory";

                case Rif.Status.RIF_ERROR_INVALID_IMAGE:
                    return "Invalid image";

                case Rif.Status.RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT:
                    return "Unsupported image format";

                case Rif.Status.RIF_ERROR_INVALID_GL_TEXTURE:
                    return "Invalid GL texture";

                case Rif.Status.RIF_ERROR_INVALID_CL_IMAGE:
                    return "Invalid CL image";

                case Rif.Status.RIF_ERROR_INVALID_OBJECT:
                    return "Invalid object";

                case Rif.Status.RIF_ERROR_INVALID_PARAMETER:
                    return "Invalid parameter";

                case Rif.Status.RIF_ERROR_INVALID_TAG:
                    return "Invalid tag";

                case Rif.Status.RIF_ERROR_INVALID_CONTEXT:
                    return "Invalid context";

                case Rif.Status.RIF_ERROR_UNIMPLEMENTED:
                    return "Unimplemented";

                case Rif.Status.RIF_ERROR_INVALID_API_VERSION:
                    return "Invalid API version";

                case Rif.Status.RIF_ERROR_INTERNAL_ERROR:
                    return "Internal error";

                case Rif.Status.RIF_ERROR_IO_ERROR:
                    return "IO error";

                default:
                    return "Unknown error";
            }
        }
    }
}
