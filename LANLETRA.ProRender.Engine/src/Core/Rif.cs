/*
 * Declares the native entry points of the RadeonImageFilters64 library through P/Invoke and wraps
 * most of them in public methods that pass the returned Status to Check, which turns any
 * non-success code into a RadeonImageFilterException. The usual flow has five steps: create a
 * context, create images and filters in it, attach each filter with its input and output image to
 * a command queue, execute the queue, then map an image to read its data. All handles are raw
 * IntPtr values held by the caller. The nested struct and enums cross the interop boundary
 * unchanged, so they must mirror the native declarations.
 */
namespace LANLETRA.ProRender.Engine.Core {
    using System;

    using System.Diagnostics;

    using System.Runtime.InteropServices;

    public static class Rif {
        /// <summary>
        /// The library name has no extension, and the runtime resolves the platform file name on
        /// the first imported call, so a missing library only shows up then, as a
        /// DllNotFoundException.
        /// </summary>
        const string DllName = "RadeonImageFilters64";

        /// <summary>
        /// This value is passed as api_version when a context is created; RifContext's default
        /// constructor uses it.
        /// </summary>
        public const int RIF_API_VERSION = 1;

        /// <summary>
        /// No CharSet is declared on these imports, so string parameters such as cache_path and
        /// filter parameter names are marshaled with the default ANSI conversion.
        /// </summary>
        [DllImport(DllName)]
        static extern Status rifCreateContext(int api_version,
           BackendType backend_api_type, ProcType proctype, uint device_id, string cache_path,
           out IntPtr out_context);

        [DllImport(DllName)]
        static extern Status rifContextCreateCommandQueue(IntPtr context,
            out IntPtr command_queue);

        [DllImport(DllName)]
        static extern Status rifCommandQueueAttachImageFilter(IntPtr command_queue,
            IntPtr image_filter, IntPtr input_image, IntPtr output_image);

        [DllImport(DllName)]
        static extern Status rifContextCreateImageFilter(IntPtr context,
            ImageFilterType type, out IntPtr out_effect);

        [DllImport(DllName)]
        static extern Status rifImageFilterSetParameterImageArray(IntPtr image_filter,
            string name, IntPtr arr, int num);

        [DllImport(DllName)]
        static extern Status rifImageFilterSetParameterFloatArray(IntPtr image_filter,
            string name, IntPtr arr, int num);

        [DllImport(DllName)]
        static extern Status rifImageFilterSetParameter1u(IntPtr image_filter,
             string name, int x);

        [DllImport(DllName)]
        static extern Status rifImageFilterSetParameterImage(IntPtr image_filter,
           string name, IntPtr img);

        [DllImport(DllName)]
        static extern Status rifImageFilterSetParameter1f(IntPtr image_filter,
            string name, float x);

        [DllImport(DllName)]
        static extern Status rifContextCreateImage(IntPtr context,
            ref RifImageDesc image_desc, IntPtr data, out IntPtr out_image);

        /// <summary>
        /// Unlike the other imports, this one is public and has no Check wrapper, so callers get
        /// the raw Status and must test it themselves; the float array is marshaled as a pointer to
        /// its elements.
        /// </summary>
        [DllImport(DllName)]
        public static extern Status rifImageFilterSetParameter16f(IntPtr image_filter,
        string name, float[] val);

        /// <summary>
        /// A non-null delegate passed here must stay referenced from managed code until native code
        /// has called it, because the marshaled function pointer does not keep the delegate alive;
        /// RifCommandQueue passes null and zero pointers.
        /// </summary>
        [DllImport(DllName)]
        static extern Status rifContextExecuteCommandQueue(IntPtr context,
            IntPtr command_queue, Callback executionFinishedCallbackFunction, IntPtr data, IntPtr time);

        /// <summary>
        /// Callers pair each successful map with rifImageUnmap and the same pointer, as
        /// RifImage.Upload and Download do.
        /// </summary>
        [DllImport(DllName)]
        static extern Status rifImageMap(IntPtr image, MapType map_type, out IntPtr data);

        [DllImport(DllName)]
        static extern Status rifImageUnmap(IntPtr image, IntPtr ptr);

        [DllImport(DllName)]
        static extern Status rifCommandQueueDetachImageFilter(IntPtr command_queue,
            IntPtr image_filter);

        [DllImport(DllName)]
        static extern Status rifObjectDelete(IntPtr obj);

        /// <summary>
        /// Each wrapper forwards its arguments unchanged and only adds the Status test, so when
        /// Check throws, the out handle should not be relied on.
        /// </summary>
        public static void CreateContext(int api_version, BackendType backend_api_type, ProcType proctype, uint device_id, string cache_path, out IntPtr out_context) {
            Check(rifCreateContext(api_version, backend_api_type, proctype, device_id, cache_path, out out_context));
        }

        public static void CreateCommandQueue(IntPtr context, out IntPtr command_queue) {
            Check(rifContextCreateCommandQueue(context, out command_queue));
        }

        public static void CommandQueueAttachImageFilter(IntPtr command_queue, IntPtr image_filter, IntPtr input_image, IntPtr output_image) {
            Check(rifCommandQueueAttachImageFilter(command_queue, image_filter, input_image, output_image));
        }

        public static void CreateImageFilter(IntPtr context, ImageFilterType type, out IntPtr out_effect) {
            Check(rifContextCreateImageFilter(context, type, out out_effect));
        }

        public static void ImageFilterSetParameterImageArray(IntPtr image_filter, string name, IntPtr arr, int num) {
            Check(rifImageFilterSetParameterImageArray(image_filter, name, arr, num));
        }

        public static void ImageFilterSetParameterFloatArray(IntPtr image_filter, string name, IntPtr arr, int num) {
            Check(rifImageFilterSetParameterFloatArray(image_filter, name, arr, num));
        }

        public static void ImageFilterSetParameter1u(IntPtr image_filter, string name, int x) {
            Check(rifImageFilterSetParameter1u(image_filter, name, x));
        }

        public static void ImageFilterSetParameterImage(IntPtr image_filter, string name, IntPtr img) {
            Check(rifImageFilterSetParameterImage(image_filter, name, img));
        }

        public static void ImageFilterSetParameter1f(IntPtr image_filter, string name, float x) {
            Check(rifImageFilterSetParameter1f(image_filter, name, x));
        }

        public static void CreateImage(IntPtr context, ref RifImageDesc image_desc, IntPtr data, out IntPtr out_image) {
            Check(rifContextCreateImage(context, ref image_desc, data, out out_image));
        }

        public static void ContextExecuteCommandQueue(IntPtr context, IntPtr command_queue, Callback executionFinishedCallbackFunction, IntPtr data, IntPtr time) {
            Check(rifContextExecuteCommandQueue(context, command_queue, executionFinishedCallbackFunction, data, time));
        }

        public static void ImageMap(IntPtr image, MapType map_type, out IntPtr data) {
            Check(rifImageMap(image, map_type, out data));
        }

        public static void ImageUnmap(IntPtr image, IntPtr ptr) {
            Check(rifImageUnmap(image, ptr));
        }

        public static void CommandQueueDetachImageFilter(IntPtr command_queue, IntPtr image_filter) {
            Check(rifCommandQueueDetachImageFilter(command_queue, image_filter));
        }

        public static void ObjectDelete(IntPtr obj) {
            Check(rifObjectDelete(obj));
        }

        /// <summary>
        /// This is the shared status test for the wrappers here and in RifCL and RifGL, which
        /// import it with using static. It throws instead of returning a flag, so a wrapper that
        /// returns normally has succeeded.
        /// </summary>
        public static void Check(Status result) {
            if ((int)result != (int)Status.RIF_SUCCESS) {
                // Frame 1 is whoever called Check, so for a wrapper failure the message names the
                // wrapper, for example CreateImage. The result prints by member name, such as
                // RIF_ERROR_INVALID_IMAGE, or as a plain number for a code with no member.
                string methodName = new StackFrame(1).GetMethod().Name;
                string msg = String.Format("Error in RadeonImageFilter.cs, method ({0}) result is {1}", methodName, result);
                throw new RadeonImageFilterException(result, msg);
            }
        }

        /// <summary>
        /// This struct is passed by ref to native image creation and uses the sequential layout
        /// that C# structs get by default, so field order and types must match the native
        /// descriptor; the fields are private and only the constructor sets them.
        /// </summary>
        public struct RifImageDesc {
            uint image_width;
            uint image_height;
            uint image_depth;
            uint image_row_pitch;
            uint image_slice_pitch;
            uint num_components;
            ComponentType type;

            /// <summary>
            /// Depth, row pitch and slice pitch go to the native library unchanged; nothing here
            /// checks them against width, height or component count.
            /// </summary>
            public RifImageDesc(uint width, uint height, uint depth, uint row_pitch, uint slice_pitch, uint num_components, ComponentType type) {
                image_width = width;
                image_height = height;
                image_depth = depth;
                image_row_pitch = row_pitch;
                image_slice_pitch = slice_pitch;
                this.num_components = num_components;
                this.type = type;
            }
        }

        /// <summary>
        /// Numbering starts at 1, so default(ComponentType), which is 0, matches no member.
        /// </summary>
        public enum ComponentType : uint {
            RIF_COMPONENT_TYPE_UINT8 = 0x1,
            RIF_COMPONENT_TYPE_FLOAT16 = 0x2,
            RIF_COMPONENT_TYPE_FLOAT32 = 0x3
        }

        public enum BackendType : uint {
            RIF_BACKEND_API_OPENCL = 0x0,
            RIF_BACKEND_API_METAL = 0x1,
            RIF_BACKEND_API_DX11 = 0x2,
            RIF_BACKEND_API_HOST = 0x3
        }

        public enum ProcType : uint {
            RIF_PROCESSOR_GPU = 0x0,
            RIF_PROCESSOR_CPU = 0x1
        }

        /// <summary>
        /// The codes are negative and have gaps (no -4, -5, -7 or -14). Check treats anything other
        /// than zero as failure, including values that have no member here.
        /// </summary>
        public enum Status : int {
            RIF_SUCCESS = 0,
            RIF_ERROR_COMPUTE_API_NOT_SUPPORTED = -1,
            RIF_ERROR_OUT_OF_SYSTEM_MEMORY = -2,
            RIF_ERROR_OUT_OF_VIDEO_MEMORY = -3,
            RIF_ERROR_INVALID_IMAGE = -6,
            RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT = -8,
            RIF_ERROR_INVALID_GL_TEXTURE = -9,
            RIF_ERROR_INVALID_CL_IMAGE = -10,
            RIF_ERROR_INVALID_OBJECT = -11,
            RIF_ERROR_INVALID_PARAMETER = -12,
            RIF_ERROR_INVALID_TAG = -13,
            RIF_ERROR_INVALID_CONTEXT = -15,
            RIF_ERROR_INVALID_QUEUE = -16,
            RIF_ERROR_INVALID_FILTER = -17,
            RIF_ERROR_INVALID_FILTER_ARGUMENT_NAME = -18,
            RIF_ERROR_UNIMPLEMENTED = -19,
            RIF_ERROR_INVALID_API_VERSION = -20,
            RIF_ERROR_INTERNAL_ERROR = -21,
            RIF_ERROR_IO_ERROR = -22,
            RIF_ERROR_INVALID_PARAMETER_TYPE = -23,
            RIF_ERROR_UNSUPPORTED = -24
        };

        /// <summary>
        /// Members are grouped by kind, not ordered by value: MOTION_BLUR is 0x1f and EMBOSS is
        /// 0x20, and no member has 0x19. Each value goes straight to rifContextCreateImageFilter,
        /// so it must equal the native constant.
        /// </summary>
        public enum ImageFilterType : uint {
            RIF_IMAGE_FILTER_NORMALIZATION = 0x1,
            RIF_IMAGE_FILTER_GAMMA_CORRECTION = 0x2,
            RIF_IMAGE_FILTER_RESAMPLE = 0x3,
            RIF_IMAGE_FILTER_GAUSSIAN_BLUR = 0x4,
            RIF_IMAGE_FILTER_MOTION_BLUR = 0x1f,
            RIF_IMAGE_FILTER_COLOR_SPACE = 0x5,
            RIF_IMAGE_FILTER_HUE_SATURATION = 0x6,
            RIF_IMAGE_FILTER_FILMIC_TONEMAP = 0x7,
            RIF_IMAGE_FILTER_REINHARD02_TONEMAP = 0x8,
            RIF_IMAGE_FILTER_EXPONENTIAL_TONEMAP = 0x9,
            RIF_IMAGE_FILTER_LINEAR_TONEMAP = 0xa,
            RIF_IMAGE_FILTER_DRAGO_TONEMAP = 0xb,
            RIF_IMAGE_FILTER_BILATERAL_DENOISE = 0xc,
            RIF_IMAGE_FILTER_LWR_DENOISE = 0xd,
            RIF_IMAGE_FILTER_EAW_DENOISE = 0xe,
            RIF_IMAGE_FILTER_MEDIAN_DENOISE = 0x1e,
            RIF_IMAGE_FILTER_MLAA = 0xf,
            RIF_IMAGE_FILTER_SOBEL = 0x10,
            RIF_IMAGE_FILTER_LAPLACE = 0x11,
            RIF_IMAGE_FILTER_EMBOSS = 0x20,
            RIF_IMAGE_FILTER_WEIGHTED_SUM = 0x12,
            RIF_IMAGE_FILTER_MULT = 0x13,
            RIF_IMAGE_FILTER_SHARPEN = 0x14,
            RIF_IMAGE_FILTER_MOTION_BUFFER = 0x15,
            RIF_IMAGE_FILTER_TEMPORAL_ACCUMULATOR = 0x16,
            RIF_IMAGE_FILTER_SHADOW_CATCHER = 0x17,
            RIF_IMAGE_FILTER_USER_DEFINED = 0x18,
            RIF_IMAGE_FILTER_DILATE_ERODE = 0x1a,
            RIF_IMAGE_FILTER_POSTERIZE = 0x1b,
            RIF_IMAGE_FILTER_SPREAD = 0x1c,
            RIF_IMAGE_FILTER_RGB_NOISE = 0x1d,
            RIF_IMAGE_FILTER_FLIP_VERT = 0x21,
            RIF_IMAGE_FILTER_FLIP_HOR = 0x22,
            RIF_IMAGE_FILTER_ROTATE = 0x23,
        };        
                
        /// <summary>
        /// RifImage.Download maps with READ and Upload maps with WRITE.
        /// </summary>
        public enum MapType : uint
        {
          RIF_IMAGE_MAP_READ = 1,
          RIF_IMAGE_MAP_WRITE = 2
        };
      
        /// <summary>
        /// This is the completion callback type for ContextExecuteCommandQueue; it takes a single
        /// user-data pointer.
        /// </summary>
        public delegate void Callback(IntPtr userData);
    }
}
