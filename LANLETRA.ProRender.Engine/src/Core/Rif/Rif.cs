using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public static class Rif
    {
        /// <summary>
        /// Every import below binds to this one native library name, so the 64-bit library must be
        /// found on the load path at first call or each wrapper fails with a DllNotFoundException
        /// before Check runs.
        /// </summary>
        private const string DllName = "RadeonImageFilters64";
        public const UInt64 VERSION_MAJOR = 1;
        public const UInt64 VERSION_MINOR = 3;
        public const UInt64 VERSION_REVISION = 1;
        public const UInt64 VERSION_BUILD = 6513892;
        /// <summary>
        /// The packed version puts major in bits 58 and up, minor in bits 50 to 57, revision in
        /// bits 32 to 49 and build in the low 32 bits, so each part must fit its field or it spills
        /// into the next. With 1.3.1 this gives (1 &lt;&lt; 58) | (3 &lt;&lt; 50) | (1 &lt;&lt; 32)
        /// | 6513892.
        /// </summary>
        public const UInt64 RIF_API_VERSION = (VERSION_MAJOR << 58) | (VERSION_MINOR << 50) | (VERSION_REVISION << 32) | VERSION_BUILD; ///< API version number

        /// <summary>
        /// Native boolean values travel as 32-bit unsigned integers, so this enum keeps the same
        /// width as the native type rather than using the managed bool.
        /// </summary>
        public enum Bool : UInt32
        {
            TRUE = 1u, ///< Logical "true"
            FALSE = 0u ///< Logical "false".
        }

        public enum BackendType : UInt32
        {
            RIF_BACKEND_API_OPENCL = 0u,    ///< OpenCL based RIF context.
            RIF_BACKEND_API_METAL = 1u,     ///< Metal based RIF context.
            RIF_BACKEND_API_DX11 = 2u,      ///< DX11 based RIF context.
            RIF_BACKEND_API_HOST = 3u       ///< Host RIF context.
        }

        public enum ProcType : UInt32
        {
            /// <summary>
            /// The GPU value is zero, so it is also the default of this enum and of an
            /// uninitialised field of this type.
            /// </summary>
            RIF_PROCESSOR_GPU = (0 << 0), ///< GPU Processor. If the system does not have GPU, the contest creation will fail.
            RIF_PROCESSOR_CPU = (1 << 0)  ///< CPU Processor.
        }

        public enum ContextInfo : UInt32
        {
            KERNELS_SOURCE_DIR = 0x0001,  ///< The directory where the kernels source files are found
            KERNELS_CACHE_DIR = 0x0002    ///< The directory where all compiled kernels are stored / read from
        }

        /// <summary>
        /// Codes are negative and success is zero, so Check treats any value other than zero as a
        /// failure, including codes this enum does not name.
        /// </summary>
        public enum Status : Int32
        {
            RIF_SUCCESS = 0, ///< No error
            RIF_ERROR_COMPUTE_API_NOT_SUPPORTED = -1, ///< Unsupported API
            RIF_ERROR_OUT_OF_SYSTEM_MEMORY = -2,      ///< Not enough free system memory
            RIF_ERROR_OUT_OF_VIDEO_MEMORY = -3, ///< Not enough free GPU memory
            RIF_ERROR_INVALID_IMAGE = -6,       ///< Internal image is invalid
            RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT = -8,  ///< Unsupported image format
            RIF_ERROR_INVALID_GL_TEXTURE = -9,        ///< Invalid OpenGL texture
            RIF_ERROR_INVALID_CL_IMAGE = -10,   ///< Invalid OpenCL image
            RIF_ERROR_INVALID_OBJECT  = -11,    ///< Invalid object
            RIF_ERROR_INVALID_PARAMETER = -12,  ///< Invalid parameter
            RIF_ERROR_INVALID_TAG = -13, ///< Invalid tag
            // Missing -14 as in RadeonImageFilters.h
            RIF_ERROR_INVALID_CONTEXT = -15,  ///< Invalid context
            RIF_ERROR_INVALID_QUEUE = -16,    ///< Invalid queue
            RIF_ERROR_INVALID_FILTER = -17, ///< Invalid filter
            RIF_ERROR_INVALID_FILTER_ARGUMENT_NAME = -18,   ///< Invalid filter argument name
            RIF_ERROR_UNIMPLEMENTED = -19,    ///< Unsupported error
            RIF_ERROR_INVALID_API_VERSION = -20,    ///< Invalid api version
            RIF_ERROR_INTERNAL_ERROR = -21,     ///< Internal error
            RIF_ERROR_IO_ERROR = -22,           ///< Input / Output error
            RIF_ERROR_INVALID_PARAMETER_TYPE = -23,  ///< Invalid parameter type
            RIF_ERROR_UNSUPPORTED = -24         ///< Unsupported operation
        }

        public enum ComponentType : UInt32
        {
            RIF_COMPONENT_TYPE_UINT8 = 0x1,      ///< 8-bit unsigned integer
            RIF_COMPONENT_TYPE_FLOAT16 = 0x2,    ///< 16-bit floating point type
            RIF_COMPONENT_TYPE_FLOAT32 = 0x3,     ///< 32-bit floating point type
        }

        public enum ImageFilterType : UInt32
        {
            RIF_IMAGE_FILTER_NORMALIZATION = 0x1, ///< Normalize the image so that the maximum pixel component value after the processing is 1.0f.
            RIF_IMAGE_FILTER_GAMMA_CORRECTION = 0x2,      ///< Apply the gamma correction to the image.
            RIF_IMAGE_FILTER_RESAMPLE = 0x3,     ///< Enlarge or shrink the image.
            RIF_IMAGE_FILTER_RESAMPLE_DYNAMIC = 0x24, ///< Enlarge or shrink the image based on dynamic input.
            RIF_IMAGE_FILTER_REMAP_RANGE = 0x28, ///< Linear remap of pixel values from one range to another
            RIF_IMAGE_FILTER_GAUSSIAN_BLUR = 0x4,         ///< Apply the gaussian blur with the configurable radius and sigma.
            RIF_IMAGE_FILTER_MOTION_BLUR = 0x1F,          ///< Apply motion blur effect
            RIF_IMAGE_FILTER_COLOR_SPACE = 0x5,        ///< Convert the image from one color space to another.
            RIF_IMAGE_FILTER_HUE_SATURATION = 0x6,        ///< Apply the hue-saturation controls to the image.
            RIF_IMAGE_FILTER_FILMIC_TONEMAP = 0x7,     ///< Apply the ungraded tonemapping based on the film RRT.
            RIF_IMAGE_FILTER_REINHARD02_TONEMAP = 0x8,    ///< Apply the Reinhard02 Tone Mapping.
            RIF_IMAGE_FILTER_EXPONENTIAL_TONEMAP = 0x9,  ///< Apply the exponential tonemapping.
            RIF_IMAGE_FILTER_LINEAR_TONEMAP = 0xa,       ///< Apply the linear tonemapping.
            RIF_IMAGE_FILTER_DRAGO_TONEMAP = 0xb,         ///< Apply the Drago tonemapping.
            RIF_IMAGE_FILTER_BILATERAL_DENOISE = 0xc,    ///< Apply the bilateral denoiser.
            RIF_IMAGE_FILTER_LWR_DENOISE = 0xd,              ///< Apply the LWR denoiser.
            RIF_IMAGE_FILTER_EAW_DENOISE = 0xe,              ///< Apply the EAW denoiser.
            RIF_IMAGE_FILTER_MEDIAN_DENOISE = 0x1e,               ///< Apply the Median denoiser.
            RIF_IMAGE_FILTER_AI_DENOISE = 0x3e,                   ///< Apply neural denoiser.
            RIF_IMAGE_FILTER_AI_UPSCALE = 0x3F,                   ///< Apply neural upscaler.
            RIF_CUSTOM_AI_MODEL = 0x32,                            ///< Custom AI Model
            RIF_IMAGE_FILTER_OPENIMAGE_DENOISE = 0x4e,            ///< Apply OpenImage Denoiser.
            RIF_IMAGE_FILTER_MLAA = 0xf,                  ///< Apply MLAA.
            RIF_IMAGE_FILTER_SOBEL = 0x10,                 ///< Apply Sobel.
            RIF_IMAGE_FILTER_LAPLACE = 0x11,               ///< Apply Laplace.
            RIF_IMAGE_FILTER_EMBOSS = 0x20,                    ///< Apply Emboss.
            RIF_IMAGE_FILTER_WEIGHTED_SUM = 0x12,         ///< Sum together 3 images with weights applied, (a*alpha) + (b*beta) + (c*gamma).
            RIF_IMAGE_FILTER_MULT = 0x13,                  ///< Multiply color from three images together (a*b*c).
            RIF_IMAGE_FILTER_SCALAR_MULT = 0x31, ///< Multiply color from one image by value
            RIF_IMAGE_FILTER_SHARPEN = 0x14,               ///< Apply Sharpen. 
            RIF_IMAGE_FILTER_MOTION_BUFFER = 0x15,            ///< Apply Motion Buffer.
            RIF_IMAGE_FILTER_TEMPORAL_ACCUMULATOR = 0x16,      ///< Apply Temporal Accumulator.
            RIF_IMAGE_FILTER_SHADOW_CATCHER = 0x17,            ///< Apply Shadow Catcher.
            RIF_IMAGE_FILTER_USER_DEFINED = 0x18,              ///< Apply User Defined.
            RIF_IMAGE_FILTER_DILATE_ERODE = 0x1a,             ///< Apply Dilate Erode.
            RIF_IMAGE_FILTER_POSTERIZE = 0x1b,                 ///< Apply Posterize.
            RIF_IMAGE_FILTER_BLOOM = 0x30,                     ///< Apply Bloom.
            RIF_IMAGE_FILTER_DEPTH_OF_FIELD = 0x33,            ///< Apply DOF
            RIF_IMAGE_FILTER_SPREAD = 0x1c,                    ///< Apply Spread
            RIF_IMAGE_FILTER_RGB_NOISE = 0x1d,                 ///< Apply RGB noise
            RIF_IMAGE_FILTER_FLIP_VERT = 0x21,                 ///< Apply Vertical Flip
            RIF_IMAGE_FILTER_FLIP_HOR = 0x22,                  ///< Apply Horizontal Flip
            RIF_IMAGE_FILTER_ROTATE = 0x23,                    ///< Apply Rotate
            RIF_IMAGE_FILTER_AUTOLINEAR_TONEMAP = 0x25,        ///< Apply Autolinear Tonemapping
            RIF_IMAGE_FILTER_MAXWHITE_TONEMAP = 0x26,          ///< Apply Maxwhite Converter
            RIF_IMAGE_FILTER_PHOTO_LINEAR_TONEMAP = 0x27,      ///< Apply Photolinear Tonemapping
            RIF_IMAGE_FILTER_PHOTO_TONEMAP = 0x29              ///< Apply Photographic Tonemapping
        }

        public enum ImageFilterInfo : UInt32
        {
            TYPE = 0x0, ///< Type of image filter
            PARAMETER_COUNT = 0x1,  ///< Number of parameters for a specific image filter
            DESCRIPTION = 0x2,      ///< Description of image filter type
        }

        public enum ParameterInfo : UInt32
        {
            NAME_STRING = 0x1202, ///< Name of this parameter in string format.
            TYPE = 0x1203,        ///< Type of this parameter.
            DESCRIPTION = 0x1204, ///< (Optional) description of the parameter to be used on GUI for example.
            VALUE = 0x1205        ///< Value of this input parameter.
        }

        public enum ColorSpace : UInt32
        {
            SRGB = 0x1,           ///< sRGB Color Space.
            ADOBE_RGB = 0x2,      ///< Adobe color space.
            REC2020 = 0x3,        ///< REC2020 color space.
            DCIP3 = 0x4           ///< DCI P3 color space.
        }

        public enum ImageInterpolation : UInt32
        {
            NEAREST = 0x0,          ///< Nearest interpollation.
            BILINEAR = 0x1,  ///< Bilinear interpolation.
            BICUBIC = 0x2,   ///< Bicubic interpolation.
            LANCZOS = 0x3,        ///< Lanczos interpolation.
            LANCZOS4 = 0x4,   ///< Lanczos with kernel = 4.
            LANCZOS6 = 0x5,        ///< Lanczos with kernel = 6.
            LANCZOS12 = 0x6,  ///< Lanczos with kernel = 12.
            LANCZOS3 = 0x7,   ///< Lanczos with kernel = 3.

            KAISER = 0x8,   ///< Kaiser interpolation with alpha = 4.
            BLACKMAN = 0x9,  ///< Blackman interpolation with alpha = 0.16f.
            GAUSS = 0xA,  ///< Gaussian with blur hard-coded to 0.5f.
            BOX = 0xB,  ///< Box resampling. In some cases it can be applied on upscales too.
            TENT = 0xC,  ///< Tent resampling. 
            BELL = 0xD,  ///< Bell interpolation.
            BSPLINE = 0xE,  ///< BSpline interpolation.
            QUADRATIC_INTERP = 0xF,   ///< BSpline approximation of QuadraticInterp window function.
            QUADRATIC_APPROX = 0x10,  ///< BSpline approximation of QuadraticApprox window function.
            QUADRATIC_MIX = 0x11,  ///< BSpline approximation of QuadraticMix window function.
            MITCHELL = 0x12,      ///< Mitchell interpolation with B=C=1/3;
            CATMULL = 0x13  ///< Catmull with B=0, C=0.5;
        }

        public enum DofKernelSize : UInt32
        {
            SMALL = 0x0, ///< Small kernel size.
            MEDIUM = 0x1, ///< Medium kernel size.
            LARGE = 0x2, ///< Large kernel size.
            VERY_LARGE = 0x3 ///< Very large kernel size.
        }

        public enum AiUpscaleMode : UInt32
        {
            GOOD_2X = 0x1, ///< GOOD upscaling 
            BEST_2X = 0x2, ///< BEST upscaling
            FAST_2X = 0x3 ///< FAST upscaling
        }



        public enum MapType : UInt32
        {
            RIF_IMAGE_MAP_READ = (1 << 0), ///< Image will be mapped for reading.
            RIF_IMAGE_MAP_WRITE = (1 << 1),     ///< Image will be mapped for writing.
        }



        public delegate void Callback(IntPtr userData);



        /// <summary>
        /// Field order and types must match the native image descriptor exactly, since the struct
        /// is passed by reference to native code with default sequential layout. Reordering or
        /// adding fields would corrupt the description the library reads.
        /// </summary>
        public struct RifImageDesc
        {
            /// <summary>
            /// Depth, row pitch and slice pitch are stored exactly as given; nothing here checks
            /// them against width, height or component count.
            /// </summary>
            public RifImageDesc(UInt32 width, UInt32 height, UInt32 depth, UInt32 row_pitch, UInt32 slice_pitch, UInt32 num_components, ComponentType type)
            {
                image_width = width;
                image_height = height;
                image_depth = depth;
                image_row_pitch = row_pitch;
                image_slice_pitch = slice_pitch;
                this.num_components = num_components;
                this.type = type;
            }

            UInt32 image_width;
            UInt32 image_height;
            UInt32 image_depth;
            UInt32 image_row_pitch;
            UInt32 image_slice_pitch;
            UInt32 num_components;
            /// <summary>
            /// The component type is a 32-bit enum, so it keeps the same size as the native field
            /// that follows the component count.
            /// </summary>
            ComponentType type;
        };



        #region RIF functions

        /// <summary>
        /// A null cache path is passed on to native code as a null pointer; RifContext relies on
        /// this to create a context with no kernel cache directory.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifCreateContext")]
        private static extern Status rifCreateContext(
            UInt64 api_version,
            BackendType backend_api_type,
            ProcType proctype,
            UInt32 device_id,
            string cache_path,
            out IntPtr out_context);

        [DllImport(DllName, EntryPoint = "rifContextCreateCommandQueue")]
        private static extern Status rifContextCreateCommandQueue(IntPtr context, out IntPtr command_queue);

        [DllImport(DllName, EntryPoint = "rifCommandQueueAttachImageFilter")]
        private static extern Status rifCommandQueueAttachImageFilter(IntPtr command_queue, IntPtr image_filter, IntPtr input_image, IntPtr output_image);

        [DllImport(DllName, EntryPoint = "rifContextCreateImageFilter")]
        private static extern Status rifContextCreateImageFilter(IntPtr context, ImageFilterType type, out IntPtr out_effect);

        /// <summary>
        /// The array pointer and count go to native code unchecked, so the caller must keep the
        /// memory pinned or unmanaged and must pass a count that matches it.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameterImageArray")]
        private static extern Status rifImageFilterSetParameterImageArray(IntPtr image_filter, string name, IntPtr arr, int num);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameterFloatArray")]
        private static extern Status rifImageFilterSetParameterFloatArray(IntPtr image_filter, string name, IntPtr arr, int num);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter1u")]
        private static extern Status rifImageFilterSetParameter1u(IntPtr image_filter, string name, int x);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameterString")]
        private static extern Status rifImageFilterSetParameterString(IntPtr image_filter, string name, string val);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameterImage")]
        private static extern Status rifImageFilterSetParameterImage(IntPtr image_filter, string name, IntPtr img);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter1f")]
        private static extern Status rifImageFilterSetParameter1f(IntPtr image_filter, string name, float x);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter2f")]
        private static extern Status rifImageFilterSetParameter2f(IntPtr image_filter, string name, float x, float y);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter3f")]
        private static extern Status rifImageFilterSetParameter3f(IntPtr image_filter, string name, float x, float y, float z);

        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter4f")]
        private static extern Status rifImageFilterSetParameter4f(IntPtr image_filter, string name, float x, float y, float z, float w);

        [DllImport(DllName, EntryPoint = "rifContextCreateImage")]
        private static extern Status rifContextCreateImage(IntPtr context, ref RifImageDesc image_desc, IntPtr data, out IntPtr out_image);

        /// <summary>
        /// Unlike its siblings this import is public and returns a raw Status, so a call to it made
        /// directly skips Check and never throws.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifImageFilterSetParameter16f")]
        public static extern Status rifImageFilterSetParameter16f(IntPtr image_filter, string name, float[] val);

        /// <summary>
        /// The callback delegate is marshalled as a function pointer. If native code calls it after
        /// this call returns, the caller must keep the delegate reachable, or the collector may
        /// free it first.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifContextExecuteCommandQueue")]
        private static extern Status rifContextExecuteCommandQueue(IntPtr context, IntPtr command_queue, Callback executionFinishedCallbackFunction, IntPtr data, IntPtr time);

        /// <summary>
        /// Mapping hands back a native pointer to the image data. Each successful map should be
        /// matched by ImageUnmap with the same pointer before the image is used or deleted.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifImageMap")]
        private static extern Status rifImageMap(IntPtr image, MapType map_type, out IntPtr data);

        [DllImport(DllName, EntryPoint = "rifImageUnmap")]
        private static extern Status rifImageUnmap(IntPtr image, IntPtr ptr);

        [DllImport(DllName, EntryPoint = "rifCommandQueueDetachImageFilter")]
        private static extern Status rifCommandQueueDetachImageFilter(IntPtr command_queue, IntPtr image_filter);

        [DllImport(DllName, EntryPoint = "rifObjectDelete")]
        private static extern Status rifObjectDelete(IntPtr obj);

        /// <summary>
        /// Passing a zero kernels_dir pointer is the usual way to ask only for the size in size_ret
        /// before allocating a buffer.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifGetKernelsDir")]
        private static extern Status rifGetKernelsDir(IntPtr context, IntPtr kernels_dir, out long size_ret);

        [DllImport(DllName, EntryPoint = "rifSetKernelsDir")]
        private static extern Status rifSetKernelsDir(IntPtr context, string kernels_dir);

        [DllImport(DllName, EntryPoint = "rifFlushQueue")]
        private static extern Status rifFlushQueue(IntPtr command_queue);

        [DllImport(DllName, EntryPoint = "rifSyncronizeQueue")]
        private static extern Status rifSyncronizeQueue(IntPtr command_queue);

        /// <summary>
        /// The returned string is marshalled from a native pointer and then freed by the
        /// marshaller, so this assumes the native side allocated it in a way the marshaller can
        /// release.
        /// </summary>
        [DllImport(DllName, EntryPoint = "rifGetErrorCodeDescription")]
        private static extern string rifGetErrorCodeDescription(int error);

        [DllImport(DllName, EntryPoint = "rifGetErrorCodeString")]
        private static extern string rifGetErrorCodeString(int error);

        #endregion

        /// <summary>
        /// Every wrapper below follows the same pattern: it forwards the arguments unchanged and
        /// turns any status other than success into a RifException through Check. The out handle is
        /// left as the native side set it even when an exception is thrown.
        /// </summary>
        public static void CreateContext(UInt64 api_version, BackendType backend_api_type, ProcType proctype, UInt32 device_id, string cache_path, out IntPtr out_context)
        {
            Check(rifCreateContext(api_version, backend_api_type, proctype, device_id, cache_path, out out_context));
        }

        public static void CreateCommandQueue(IntPtr context, out IntPtr command_queue)
        {
            Check(rifContextCreateCommandQueue(context, out command_queue));
        }

        public static void CommandQueueAttachImageFilter(IntPtr command_queue, IntPtr image_filter, IntPtr input_image, IntPtr output_image)
        {
            Check(rifCommandQueueAttachImageFilter(command_queue, image_filter, input_image, output_image));
        }

        public static void CreateImageFilter(IntPtr context, ImageFilterType type, out IntPtr out_effect)
        {
            Check(rifContextCreateImageFilter(context, type, out out_effect));
        }

        public static void ImageFilterSetParameterImageArray(IntPtr image_filter, string name, IntPtr arr, int num)
        {
            Check(rifImageFilterSetParameterImageArray(image_filter, name, arr, num));
        }

        public static void ImageFilterSetParameterFloatArray(IntPtr image_filter, string name, IntPtr arr, int num)
        {
            Check(rifImageFilterSetParameterFloatArray(image_filter, name, arr, num));
        }
        public static void ImageFilterSetParameter1u(IntPtr image_filter, string name, int x)
        {
            Check(rifImageFilterSetParameter1u(image_filter, name, x));
        }

        public static void ImageFilterSetParameterString(IntPtr image_filter, string name, string val)
        {
            Check(rifImageFilterSetParameterString(image_filter, name, val));
        }

        public static void ImageFilterSetParameterImage(IntPtr image_filter, string name, IntPtr img)
        {
            Check(rifImageFilterSetParameterImage(image_filter, name, img));
        }

        public static void ImageFilterSetParameter1f(IntPtr image_filter, string name, float x)
        {
            Check(rifImageFilterSetParameter1f(image_filter, name, x));
        }

        public static void ImageFilterSetParameter2f(IntPtr image_filter, string name, float x, float y)
        {
            Check(rifImageFilterSetParameter2f(image_filter, name, x, y));
        }

        public static void ImageFilterSetParameter3f(IntPtr image_filter, string name, float x, float y, float z)
        {
            Check(rifImageFilterSetParameter3f(image_filter, name, x, y, z));
        }

        public static void ImageFilterSetParameter4f(IntPtr image_filter, string name, float x, float y, float z, float w)
        {
            Check(rifImageFilterSetParameter4f(image_filter, name, x, y, z, w));
        }

        public static void CreateImage(IntPtr context, ref RifImageDesc image_desc, IntPtr data, out IntPtr out_image)
        {
            Check(rifContextCreateImage(context, ref image_desc, data, out out_image));
        }

        public static void ContextExecuteCommandQueue(IntPtr context, IntPtr command_queue, Callback executionFinishedCallbackFunction, IntPtr data, IntPtr time)
        {
            Check(rifContextExecuteCommandQueue(context, command_queue, executionFinishedCallbackFunction, data, time));
        }

        public static void ImageMap(IntPtr image, MapType map_type, out IntPtr data)
        {
            Check(rifImageMap(image, map_type, out data));
        }

        public static void ImageUnmap(IntPtr image, IntPtr ptr)
        {
            Check(rifImageUnmap(image, ptr));
        }

        public static void CommandQueueDetachImageFilter(IntPtr command_queue, IntPtr image_filter)
        {
            Check(rifCommandQueueDetachImageFilter(command_queue, image_filter));
        }

        public static void ObjectDelete(IntPtr obj)
        {
            Check(rifObjectDelete(obj));
        }

        public static void GetKernelsDir(IntPtr context, IntPtr kernels_dir, out long size_ret)
        {
            Check(rifGetKernelsDir(context, kernels_dir, out size_ret));
        }

        public static void SetKernelsDir(IntPtr context, string kernels_dir)
        {
            Check(rifSetKernelsDir(context, kernels_dir));
        }

        public static void FlushQueue(IntPtr command_queue)
        {
            Check(rifFlushQueue(command_queue));
        }

        public static void SyncronizeQueue(IntPtr command_queue)
        {
            Check(rifSyncronizeQueue(command_queue));
        }

        /// <summary>
        /// The stack frame one level up is the calling wrapper, so the message names the public
        /// method such as CreateContext rather than Check. Inlining or calling Check from elsewhere
        /// changes the reported name.
        /// </summary>
        public static void Check(Status result)
        {
            if (result != Status.RIF_SUCCESS)
            {
                // Building the StackFrame is fairly costly, so it is done only on the failure
                // path.
                string currentMethod = new StackFrame(1).GetMethod().Name;
                var err = string.Format("Error in RadeonImageFilter.cs, method ({0}) result is {1}", currentMethod, result);
                throw new RifException(result, err);
            }
        }
    }
}
