/*
 * Wraps a Radeon Image Filter status code in an exception and classifies it. The constructor
 * stores the status first, then derives two read-only values from it: whether the error is
 * critical, and a readable error name. The caller's message is kept separately on the base
 * exception, so ErrorName and Message can differ.
 */
using System;

using static LANLETRA.ProRender.Engine.Core.Rif;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RadeonImageFilterException : Exception
    {
        public RadeonImageFilterException(Status status, string message) : base(message)
        {
            Status = status;

            // Both helpers switch on Status, so this call and the next must stay after the Status
            // assignment; moved earlier, they would see the enum's default value.
            IsCritical = IsStatusCritical();

            ErrorName = GetErrorName();
        }

        public Status Status { get; }

        public bool IsCritical { get; }

        public string ErrorName { get; }

        /// <summary>
        /// Out of system memory, out of video memory, invalid context, invalid API version and
        /// internal error count as critical. The other listed statuses, such as an invalid image or
        /// parameter, count as recoverable.
        /// </summary>
        private bool IsStatusCritical()
        {
            switch (Status)
            {
                case Status.RIF_ERROR_COMPUTE_API_NOT_SUPPORTED:
                    return false;

                case Status.RIF_ERROR_OUT_OF_SYSTEM_MEMORY:
                    return true;

                case Status.RIF_ERROR_OUT_OF_VIDEO_MEMORY:
                    return true;

                case Status.RIF_ERROR_INVALID_IMAGE:
                    return false;

                case Status.RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT:
                    return false;

                case Status.RIF_ERROR_INVALID_GL_TEXTURE:
                    return false;

                case Status.RIF_ERROR_INVALID_CL_IMAGE:
                    return false;

                case Status.RIF_ERROR_INVALID_OBJECT:
                    return false;

                case Status.RIF_ERROR_INVALID_PARAMETER:
                    return false;

                case Status.RIF_ERROR_INVALID_TAG:
                    return false;

                case Status.RIF_ERROR_INVALID_CONTEXT:
                    return true;

                case Status.RIF_ERROR_UNIMPLEMENTED:
                    return false;

                case Status.RIF_ERROR_INVALID_API_VERSION:
                    return true;

                case Status.RIF_ERROR_INTERNAL_ERROR:
                    return true;

                case Status.RIF_ERROR_IO_ERROR:
                    return false;

                // Any status not listed, including codes added later to the enum, is treated as
                // critical.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Maps each listed status to a short English label. The label text does not affect whether
        /// the error is critical.
        /// </summary>
        private string GetErrorName()
        {
            switch (Status)
            {
                case Status.RIF_ERROR_COMPUTE_API_NOT_SUPPORTED:
                    return "Compute API not supported";

                case Status.RIF_ERROR_OUT_OF_SYSTEM_MEMORY:
                    return "Out of system memory";

                case Status.RIF_ERROR_OUT_OF_VIDEO_MEMORY:
                    return "Out of video memory";

                case Status.RIF_ERROR_INVALID_IMAGE:
                    return "Invalid image";

                case Status.RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT:
                    return "Unsupported image format";

                case Status.RIF_ERROR_INVALID_GL_TEXTURE:
                    return "Invalid GL texture";

                case Status.RIF_ERROR_INVALID_CL_IMAGE:
                    return "Invalid CL image";

                case Status.RIF_ERROR_INVALID_OBJECT:
                    return "Invalid object";

                case Status.RIF_ERROR_INVALID_PARAMETER:
                    return "Invalid parameter";

                case Status.RIF_ERROR_INVALID_TAG:
                    return "Invalid tag";

                case Status.RIF_ERROR_INVALID_CONTEXT:
                    return "Invalid context";

                case Status.RIF_ERROR_UNIMPLEMENTED:
                    return "Unimplemented";

                case Status.RIF_ERROR_INVALID_API_VERSION:
                    return "Invalid API version";

                case Status.RIF_ERROR_INTERNAL_ERROR:
                    return "Internal error";

                case Status.RIF_ERROR_IO_ERROR:
                    return "IO error";

                // Unlisted statuses get a generic label rather than the enum member name.
                default:
                    return "Unknown error";
            }
        }
    }
}
