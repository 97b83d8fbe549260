// Stand-in for the native renderer API ("RPR") that the Engine calls as the static class Rpr.
// Written from the Engine's and the CADKit's calls, not from any published product: a plain
// in-process object store (RprStandIn.cs) behind handles; parameters are stored and read back by
// the matching Get/Info calls, ContextRender fills the attached AOV frame buffers plainly (no ray
// tracing), and failures throw the Engine's RprException with the status the callers check.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Engine.Core
{
    public static class Rpr
    {
        // ---------------------------------------------------------------- enums

        public enum Status
        {
            SUCCESS = 0,
            ERROR_COMPUTE_API_NOT_SUPPORTED = -1,
            ERROR_OUT_OF_SYSTEM_MEMORY = -2,
            ERROR_OUT_OF_VIDEO_MEMORY = -3,
            ERROR_INVALID_LIGHTPATH_EXPR = -4,
            ERROR_INVALID_IMAGE = -5,
            ERROR_INVALID_AA_METHOD = -6,
            ERROR_UNSUPPORTED_IMAGE_FORMAT = -7,
            ERROR_INVALID_GL_TEXTURE = -8,
            ERROR_INVALID_CL_IMAGE = -9,
            ERROR_INVALID_OBJECT = -10,
            ERROR_INVALID_PARAMETER = -11,
            ERROR_INVALID_TAG = -12,
            ERROR_INVALID_LIGHT = -13,
            ERROR_INVALID_CONTEXT = -14,
            ERROR_UNIMPLEMENTED = -15,
            ERROR_INVALID_API_VERSION = -16,
            ERROR_INTERNAL_ERROR = -17,
            ERROR_IO_ERROR = -18,
            ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE = -19,
            ERROR_MATERIAL_STACK_OVERFLOW = -20,
            ERROR_UNSUPPORTED = -21,
            ERROR_ABORTED = -22
        }

        /// <summary>Device bits; ENABLE_DEFAULT (0) means "no device configured".</summary>
        [Flags]
        public enum CreationFlags : uint
        {
            ENABLE_DEFAULT = 0,
            ENABLE_GPU0 = 1u << 0,
            ENABLE_GPU1 = 1u << 1,
            ENABLE_GPU2 = 1u << 2,
            ENABLE_GPU3 = 1u << 3,
            ENABLE_GPU4 = 1u << 4,
            ENABLE_GPU5 = 1u << 5,
            ENABLE_GPU6 = 1u << 6,
            ENABLE_GPU7 = 1u << 7,
            ENABLE_GPU8 = 1u << 8,
            ENABLE_GPU9 = 1u << 9,
            ENABLE_GPU10 = 1u << 10,
            ENABLE_GPU11 = 1u << 11,
            ENABLE_GPU12 = 1u << 12,
            ENABLE_GPU13 = 1u << 13,
            ENABLE_GPU14 = 1u << 14,
            ENABLE_GPU15 = 1u << 15,
            ENABLE_CPU = 1u << 16
        }

        public enum ContextInfo
        {
            PARAMETER_COUNT = 1,
            GPU0_NAME, GPU1_NAME, GPU2_NAME, GPU3_NAME, GPU4_NAME, GPU5_NAME, GPU6_NAME, GPU7_NAME,
            GPU8_NAME, GPU9_NAME, GPU10_NAME, GPU11_NAME, GPU12_NAME, GPU13_NAME, GPU14_NAME, GPU15_NAME,
            // The repository writes these keys as 0x3001..0x3003 (Core/RprCL.cs).
            CL_CONTEXT = 0x3001,
            CL_DEVICE = 0x3002,
            CL_COMMAND_QUEUE = 0x3003
        }

        public enum Parameter { NAME_STRING = 1, TYPE, VALUE }

        /// <summary>NODE, IMAGE and BUFFER are the types of material-node inputs set by handle.</summary>
        public enum ParameterType : uint { FLOAT = 1, FLOAT2, FLOAT3, FLOAT4, STRING, UINT, NODE, IMAGE, BUFFER }

        public enum CameraInfo { NEAR_PLANE = 1, FAR_PLANE }

        public enum CameraMode { PERSPECTIVE = 1, ORTHOGRAPHIC, LATITUDE_LONGITUDE_360, LATITUDE_LONGITUDE_STEREO }

        public enum Aov
        {
            NONE = 0,
            COLOR,
            OPACITY,
            GEOMETRIC_NORMAL,
            SHADING_NORMAL,
            DEPTH,
            OBJECT_GROUP_ID,
            SHADOW_CATCHER,
            BACKGROUND,
            DIFFUSE_ALBEDO,
            REFLECTION_CATCHER
        }

        public enum FrameBuffer
        {
            DATA = 1,
            DESC,
            FORMAT,
            // The repository writes this key as 0x4001 (Core/RprCL.cs).
            CL_MEM_OBJECT = 0x4001
        }

        public enum Mesh { POLYGON_COUNT = 1, VERTEX_ARRAY, NORMAL_ARRAY, UV_ARRAY, VERTEX_INDEX_ARRAY }

        public enum ShapeInfo
        {
            TRANSFORM = 1,
            VISIBILITY_PRIMARY_ONLY_FLAG,
            VISIBILITY_SHADOW,
            VISIBILITY_REFLECTION,
            VISIBILITY_REFRACTION,
            VISIBILITY_TRANSPARENT,
            VISIBILITY_DIFFUSE,
            VISIBILITY_GLOSSY_REFLECTION,
            VISIBILITY_GLOSSY_REFRACTION,
            VISIBILITY_LIGHT
        }

        public enum CompositeType { ARITHMETIC = 1, LERP_VALUE, NORMALIZE, GAMMA_CORRECTION, FRAMEBUFFER, CONSTANT }

        public enum PostEffectType { TONE_MAP = 1, WHITE_BALANCE, SIMPLE_TONEMAP, NORMALIZATION, GAMMA_CORRECTION, BLOOM }

        public enum ColorSpace : uint { SRGB = 1, ADOBE_RGB, REC2020, DCIP3 }

        public enum MaterialNodeType
        {
            DIFFUSE = 1,
            MICROFACET,
            REFLECTION,
            REFRACTION,
            MICROFACET_REFRACTION,
            TRANSPARENT,
            EMISSIVE,
            BLEND,
            ARITHMETIC,
            FRESNEL,
            NORMAL_MAP,
            IMAGE_TEXTURE,
            INPUT_LOOKUP,
            BLEND_VALUE,
            PASSTHROUGH,
            FRESNEL_SCHLICK,
            BUMP_MAP,
            TWOSIDED,
            UV_PROCEDURAL,
            UV_TRIPLANAR,
            BUFFER_SAMPLER,
            UBERV2,
            TOON_CLOSURE,
            TOON_RAMP
        }

        public enum MaterialNodeOp : uint
        {
            ADD = 1, SUB, MUL, DIV, SELECT_X, SELECT_Y, SELECT_Z, SELECT_W, COMBINE, DOT3, LENGTH3,
            NORMALIZE3, POW, AVERAGE, MIN, MAX, FLOOR, MOD, ABS, SHUFFLE_YZWX, SHUFFLE_ZWXY,
            SHUFFLE_WXYZ, MAT_MUL, GREATER
        }

        public enum MaterialNodeLookup : uint { UV = 1, N, P, INVEC }

        public enum MaterialNodeUvType : uint { CYLINDICAL = 1, SPHERICAL, PROJECT }

        public enum MaterialNodeInfo { TYPE = 1, INPUT_COUNT }

        public enum MaterialNodeInput { NAME_STRING = 1, VALUE, TYPE }

        public enum ImageWrapType : uint { REPEAT = 1, CLAMP_TO_EDGE, CLAMP_TO_BORDER }

        public enum ImageFilterType : uint { NEAREST = 1, LINEAR }

        /// <summary>Float32 is 3: RprFrameBuffer creates RGBA float buffers as {NumComponents = 4, Type = 3}.</summary>
        public enum ImageComponentType : uint { UInt8 = 1, Float32 = 3 }

        /// <summary>What ImageGetInfo reads back: an ImageFormat, an ImageDesc, the pixel bytes, the wrap or the filter.</summary>
        public enum ImageInfo { FORMAT = 1, DESC, DATA, WRAP, FILTER }

        public enum EnvironmentOverride : uint { Background = 1, Reflection }

        public enum MaterialInput
        {
            UV = 1,
            DATA,
            DIFFUSE_RAMP,
            UBER_DIFFUSE_COLOR, UBER_DIFFUSE_WEIGHT, UBER_DIFFUSE_ROUGHNESS, UBER_DIFFUSE_NORMAL,
            UBER_REFLECTION_COLOR, UBER_REFLECTION_WEIGHT, UBER_REFLECTION_ROUGHNESS, UBER_REFLECTION_ANISOTROPY,
            UBER_REFLECTION_ANISOTROPY_ROTATION, UBER_REFLECTION_MODE, UBER_REFLECTION_IOR, UBER_REFLECTION_METALNESS,
            UBER_REFLECTION_NORMAL,
            UBER_REFRACTION_COLOR, UBER_REFRACTION_WEIGHT, UBER_REFRACTION_ROUGHNESS, UBER_REFRACTION_IOR,
            UBER_REFRACTION_NORMAL, UBER_REFRACTION_THIN_SURFACE, UBER_REFRACTION_ABSORPTION_COLOR,
            UBER_REFRACTION_ABSORPTION_DISTANCE, UBER_REFRACTION_CAUSTICS,
            UBER_COATING_COLOR, UBER_COATING_WEIGHT, UBER_COATING_ROUGHNESS, UBER_COATING_MODE, UBER_COATING_IOR,
            UBER_COATING_METALNESS, UBER_COATING_NORMAL,
            UBER_EMISSION_COLOR, UBER_EMISSION_WEIGHT, UBER_EMISSION_MODE,
            UBER_TRANSPARENCY,
            UBER_SSS_WEIGHT, UBER_SSS_SCATTER_COLOR, UBER_SSS_SCATTER_DISTANCE, UBER_SSS_SCATTER_DIRECTION,
            UBER_SSS_MULTISCATTER,
            UBER_BACKSCATTER_WEIGHT, UBER_BACKSCATTER_COLOR
        }

        /// <summary>RprUberMaterialNative casts 1 and 2 to these.</summary>
        public enum UberMaterialMode { PBR = 1, METALNESS = 2 }

        public enum UberMaterialEmissionMode { SINGLESIDED = 1, DOUBLESIDED = 2 }

        public enum RPR_BUFFER_ELEMENT_TYPE : uint { FLOAT32 = 1 }

        // ---------------------------------------------------------------- structs

        [StructLayout(LayoutKind.Sequential)]
        public struct ImageDesc
        {
            public uint Width;
            public uint Height;
            public uint Depth;
            public uint RowPitch;
            public uint SlicePitch;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ImageFormat
        {
            public uint NumComponents;
            public uint Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FrameBufferDesc
        {
            public uint FbWidth;
            public uint FbHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FramebufferFormat
        {
            public uint NumComponents;
            public uint Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BufferDesc
        {
            public uint NbElement;
            public uint ElementType;
            public uint ElementChannelSize;
        }

        // ---------------------------------------------------------------- status

        /// <summary>Throws an RprException for any status but SUCCESS (used on native return values).</summary>
        public static void Check(int status)
        {
            var s = (Status)status;
            if (s != Status.SUCCESS)
            {
                throw new RprException(s, $"Rpr call failed, result is {s}");
            }
        }

        // ---------------------------------------------------------------- plugins and contexts

        /// <summary>Registers a plugin path and returns its id (the same path gives the same id); -1 for no path.</summary>
        public static int RegisterPlugin(string dllPath)
        {
            // Only the path string is recorded here. The file is never opened or loaded, so a path
            // to a missing library still gets an id. The native call returns -1 when it cannot
            // load the plugin.
            if (string.IsNullOrWhiteSpace(dllPath))
            {
                return -1;
            }

            lock (Sync)
            {
                if (!Plugins.TryGetValue(dllPath, out int id))
                {
                    id = Plugins.Count;
                    Plugins.Add(dllPath, id);
                }

                return id;
            }
        }

        /// <summary>
        /// GPU slots beyond the stand-in's devices (see RprStandIn.GpuNames) give ERROR_UNSUPPORTED;
        /// a flag set without any device, or with unknown bits, gives ERROR_INVALID_PARAMETER.
        /// </summary>
        public static void CreateContext(int apiVersion, int[] pluginIds, int pluginCount, CreationFlags flags, IntPtr props, string cachePath, out IntPtr context)
        {
            // The apiVersion and props arguments are never read, so a mismatching API version does
            // not give ERROR_INVALID_API_VERSION as the native call does. The cachePath is only
            // stored on the context.
            context = IntPtr.Zero;
            lock (Sync)
            {
                if (pluginIds == null || pluginCount < 1 || pluginCount > pluginIds.Length)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CreateContext), "no plugin given");
                var ids = pluginIds.Take(pluginCount).ToArray();
                if (ids.Any(id => !Plugins.ContainsValue(id)))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CreateContext), "plugin id not registered");

                uint bits = (uint)flags;
                if ((bits & ~AllDeviceBits) != 0 || bits == 0)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CreateContext), $"creation flags 0x{bits:X}");

                var gpuNames = GpuNames;
                for (int slot = 0; slot < 16; slot++)
                {
                    if ((bits & (1u << slot)) != 0 && slot >= gpuNames.Count)
                        throw Fail(Status.ERROR_UNSUPPORTED, nameof(CreateContext), $"no GPU in slot {slot}");
                }

                var ctx = new ContextObject { Flags = flags, PluginIds = ids, CachePath = cachePath };
                if ((bits & GpuBits) != 0)
                {
                    ctx.ClContext = Add(new ClObject());
                    ctx.ClDevice = Add(new ClObject());
                    ctx.ClQueue = Add(new ClObject());
                }

                context = Add(ctx);
            }
        }

        public static void ContextSetActivePlugin(IntPtr context, int pluginId)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextSetActivePlugin));
                if (!ctx.PluginIds.Contains(pluginId))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextSetActivePlugin), $"plugin {pluginId} not in the context");
                ctx.ActivePlugin = pluginId;
            }
        }

        /// <summary>
        /// GPUn_NAME: ANSI name of the device in slot n, or "No device found"; CL_*: a pointer-size
        /// handle (zero for a context without GPU); PARAMETER_COUNT: a long.
        /// </summary>
        public static void ContextGetInfo(IntPtr context, ContextInfo info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextGetInfo));
                if (info >= ContextInfo.GPU0_NAME && info <= ContextInfo.GPU15_NAME)
                {
                    int slot = info - ContextInfo.GPU0_NAME;
                    var names = GpuNames;
                    value = AnsiBytes(slot < names.Count ? names[slot] : "No device found");
                }
                else
                {
                    switch (info)
                    {
                        case ContextInfo.PARAMETER_COUNT: value = BitConverter.GetBytes((long)ctx.Parameters.Items.Count); break;
                        case ContextInfo.CL_CONTEXT: value = PointerBytes(ctx.ClContext); break;
                        case ContextInfo.CL_DEVICE: value = PointerBytes(ctx.ClDevice); break;
                        case ContextInfo.CL_COMMAND_QUEUE: value = PointerBytes(ctx.ClQueue); break;
                        default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextGetInfo), $"info {info}");
                    }
                }
            }

            Output(value, size, data, out sizeRet, nameof(ContextGetInfo));
        }

        /// <summary>Reads back the parameters set on a context (or the global ones for IntPtr.Zero), in the order first set.</summary>
        public static void ContextGetParameterInfo(IntPtr context, int paramIndex, Parameter info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var table = ParametersOf(context, nameof(ContextGetParameterInfo));
                if (paramIndex < 0 || paramIndex >= table.Items.Count)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextGetParameterInfo), $"parameter index {paramIndex}");
                var p = table.Items[paramIndex];
                switch (info)
                {
                    case Parameter.NAME_STRING: value = AnsiBytes(p.Name); break;
                    case Parameter.TYPE: value = BitConverter.GetBytes((uint)p.Type); break;
                    case Parameter.VALUE: value = ValueBytes(p.Type, p.Value); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextGetParameterInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(ContextGetParameterInfo));
        }

        public static void ContextSetParameter1u(IntPtr context, string name, uint v) =>
            SetParameter(context, name, ParameterType.UINT, v, nameof(ContextSetParameter1u));

        public static void ContextSetParameter1f(IntPtr context, string name, float v) =>
            SetParameter(context, name, ParameterType.FLOAT, v, nameof(ContextSetParameter1f));

        public static void ContextSetParameter4f(IntPtr context, string name, float x, float y, float z, float w) =>
            SetParameter(context, name, ParameterType.FLOAT4, new[] { x, y, z, w }, nameof(ContextSetParameter4f));

        public static void ContextSetParameterString(IntPtr context, string name, string v)
        {
            if (v == null)
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextSetParameterString), "null value");
            SetParameter(context, name, ParameterType.STRING, v, nameof(ContextSetParameterString));
        }

        /// <summary>Fills the AOV frame buffers set on the context; throws ERROR_ABORTED when ContextAbortRender stops it.</summary>
        public static void ContextRender(IntPtr context)
        {
            ContextObject ctx;
            lock (Sync)
            {
                ctx = Get<ContextObject>(context, nameof(ContextRender));
            }

            Render(ctx);
        }

        /// <summary>Stops a render in progress on another thread; does nothing when none runs.</summary>
        public static void ContextAbortRender(IntPtr context)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextAbortRender));
                if (ctx.Rendering)
                {
                    ctx.AbortRequested = true;
                }
            }
        }

        public static void ContextCreateScene(IntPtr context, out IntPtr scene)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextCreateScene));
                scene = Add(new SceneObject { Context = ctx });
            }
        }

        public static void ContextSetScene(IntPtr context, IntPtr scene)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextSetScene));
                ctx.Scene = GetOrNull<SceneObject>(scene, nameof(ContextSetScene));
            }
        }

        /// <summary>Sets (or with IntPtr.Zero removes) the frame buffer that receives an AOV.</summary>
        public static void ContextSetAOV(IntPtr context, Aov aov, IntPtr frameBuffer)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextSetAOV));
                if (aov == Aov.NONE || !Enum.IsDefined(typeof(Aov), aov))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextSetAOV), $"aov {aov}");
                var fb = GetOrNull<FrameBufferObject>(frameBuffer, nameof(ContextSetAOV));
                if (fb == null)
                    ctx.Aovs.Remove(aov);
                else
                    ctx.Aovs[aov] = fb;
            }
        }

        /// <summary>
        /// Copies src into dst, dividing each pixel by its sample count (w) where that is above
        /// zero; unless normalizeOnly, an attached GAMMA_CORRECTION effect then applies "displaygamma".
        /// </summary>
        public static void ContextResolveFrameBuffer(IntPtr context, IntPtr src, IntPtr dst, bool normalizeOnly)
        {
            FrameBufferObject s, d;
            float gamma = 1.0f;
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextResolveFrameBuffer));
                s = Get<FrameBufferObject>(src, nameof(ContextResolveFrameBuffer));
                d = Get<FrameBufferObject>(dst, nameof(ContextResolveFrameBuffer));
                if (s.Width != d.Width || s.Height != d.Height)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextResolveFrameBuffer), "frame buffer sizes differ");
                // Of the attached post effects, only GAMMA_CORRECTION changes pixels here, through
                // the context's "displaygamma" value. Effects of other types stay attached but are
                // not applied, whereas the native resolve applies the attached post effects.
                if (!normalizeOnly && ctx.PostEffects.Any(e => e.Type == PostEffectType.GAMMA_CORRECTION))
                    gamma = ctx.Parameters.GetFloat("displaygamma", 1.0f);
            }

            Resolve(s, d, gamma);
        }

        /// <summary>Deletes the object behind the handle and zeroes the handle; IntPtr.Zero is ignored.</summary>
        public static void ObjectDelete(ref IntPtr obj)
        {
            if (obj == IntPtr.Zero)
            {
                return;
            }

            Delete(obj, nameof(ObjectDelete));
            obj = IntPtr.Zero;
        }

        // ---------------------------------------------------------------- scenes

        public static void SceneAttachShape(IntPtr scene, IntPtr shape)
        {
            lock (Sync)
            {
                var sc = Get<SceneObject>(scene, nameof(SceneAttachShape));
                var sh = Get<ShapeObject>(shape, nameof(SceneAttachShape));
                if (!sc.Shapes.Contains(sh)) sc.Shapes.Add(sh);
            }
        }

        public static void SceneDetachShape(IntPtr scene, IntPtr shape)
        {
            lock (Sync)
            {
                var sc = Get<SceneObject>(scene, nameof(SceneDetachShape));
                sc.Shapes.Remove(Get<ShapeObject>(shape, nameof(SceneDetachShape)));
            }
        }

        public static void SceneAttachLight(IntPtr scene, IntPtr light)
        {
            lock (Sync)
            {
                var sc = Get<SceneObject>(scene, nameof(SceneAttachLight));
                var l = Get<LightObject>(light, nameof(SceneAttachLight));
                if (!sc.Lights.Contains(l)) sc.Lights.Add(l);
            }
        }

        public static void SceneDetachLight(IntPtr scene, IntPtr light)
        {
            lock (Sync)
            {
                var sc = Get<SceneObject>(scene, nameof(SceneDetachLight));
                sc.Lights.Remove(Get<LightObject>(light, nameof(SceneDetachLight)));
            }
        }

        public static void SceneSetCamera(IntPtr scene, IntPtr camera)
        {
            lock (Sync)
            {
                Get<SceneObject>(scene, nameof(SceneSetCamera)).Camera = GetOrNull<CameraObject>(camera, nameof(SceneSetCamera));
            }
        }

        public static void SceneGetBackgroundImage(IntPtr scene, out IntPtr image)
        {
            lock (Sync)
            {
                var img = Get<SceneObject>(scene, nameof(SceneGetBackgroundImage)).BackgroundImage;
                image = img != null && !img.Deleted ? img.Handle : IntPtr.Zero;
            }
        }

        public static void SceneSetBackgroundImage(IntPtr scene, IntPtr image)
        {
            lock (Sync)
            {
                Get<SceneObject>(scene, nameof(SceneSetBackgroundImage)).BackgroundImage = GetOrNull<ImageObject>(image, nameof(SceneSetBackgroundImage));
            }
        }

        /// <summary>overrideKind is an EnvironmentOverride; the light must be an environment light, or IntPtr.Zero to clear.</summary>
        public static void SceneSetEnvironmentOverride(IntPtr scene, uint overrideKind, IntPtr light)
        {
            lock (Sync)
            {
                var sc = Get<SceneObject>(scene, nameof(SceneSetEnvironmentOverride));
                var kind = (EnvironmentOverride)overrideKind;
                if (!Enum.IsDefined(typeof(EnvironmentOverride), kind))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(SceneSetEnvironmentOverride), $"override {overrideKind}");
                var l = GetOrNull<LightObject>(light, nameof(SceneSetEnvironmentOverride));
                if (l == null)
                {
                    sc.EnvironmentOverrides.Remove(kind);
                    return;
                }

                RequireLight(l, LightKind.Environment, nameof(SceneSetEnvironmentOverride));
                sc.EnvironmentOverrides[kind] = l;
            }
        }

        // ---------------------------------------------------------------- cameras

        public static void ContextCreateCamera(IntPtr context, out IntPtr camera)
        {
            lock (Sync)
            {
                camera = Add(new CameraObject { Context = Get<ContextObject>(context, nameof(ContextCreateCamera)) });
            }
        }

        /// <summary>NEAR_PLANE / FAR_PLANE: one float.</summary>
        public static void CameraGetInfo(IntPtr camera, CameraInfo info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var cam = Get<CameraObject>(camera, nameof(CameraGetInfo));
                switch (info)
                {
                    case CameraInfo.NEAR_PLANE: value = BitConverter.GetBytes(cam.NearPlane); break;
                    case CameraInfo.FAR_PLANE: value = BitConverter.GetBytes(cam.FarPlane); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CameraGetInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(CameraGetInfo));
        }

        public static void CameraLookAt(IntPtr camera, float posX, float posY, float posZ, float atX, float atY, float atZ, float upX, float upY, float upZ) =>
            WithCamera(camera, c => c.LookAt = new[] { posX, posY, posZ, atX, atY, atZ, upX, upY, upZ }, nameof(CameraLookAt));

        public static void CameraSetMode(IntPtr camera, CameraMode mode)
        {
            if (!Enum.IsDefined(typeof(CameraMode), mode))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CameraSetMode), $"mode {mode}");
            WithCamera(camera, c => c.Mode = mode, nameof(CameraSetMode));
        }

        /// <summary>Takes the 16 floats of a 4x4 matrix (Framework Matrix converts to float[]).</summary>
        public static void CameraSetTransform(IntPtr camera, bool transpose, float[] transform)
        {
            var m = Matrix16(transform, transpose, nameof(CameraSetTransform));
            WithCamera(camera, c => c.Transform = m, nameof(CameraSetTransform));
        }

        public static void CameraSetFocalLength(IntPtr camera, float v) => WithCamera(camera, c => c.FocalLength = v, nameof(CameraSetFocalLength));
        public static void CameraSetFocusDistance(IntPtr camera, float v) => WithCamera(camera, c => c.FocusDistance = v, nameof(CameraSetFocusDistance));
        public static void CameraSetFStop(IntPtr camera, float v) => WithCamera(camera, c => c.FStop = v, nameof(CameraSetFStop));
        public static void CameraSetExposure(IntPtr camera, float v) => WithCamera(camera, c => c.Exposure = v, nameof(CameraSetExposure));
        public static void CameraSetIPD(IntPtr camera, float v) => WithCamera(camera, c => c.Ipd = v, nameof(CameraSetIPD));
        public static void CameraSetNearPlane(IntPtr camera, float v) => WithCamera(camera, c => c.NearPlane = v, nameof(CameraSetNearPlane));
        public static void CameraSetFarPlane(IntPtr camera, float v) => WithCamera(camera, c => c.FarPlane = v, nameof(CameraSetFarPlane));
        public static void CameraSetOrthoWidth(IntPtr camera, float v) => WithCamera(camera, c => c.OrthoWidth = v, nameof(CameraSetOrthoWidth));
        public static void CameraSetOrthoHeight(IntPtr camera, float v) => WithCamera(camera, c => c.OrthoHeight = v, nameof(CameraSetOrthoHeight));
        public static void CameraSetSensorSize(IntPtr camera, float w, float h) => WithCamera(camera, c => c.SensorSize = new[] { w, h }, nameof(CameraSetSensorSize));
        public static void CameraSetLensShift(IntPtr camera, float x, float y) => WithCamera(camera, c => c.LensShift = new[] { x, y }, nameof(CameraSetLensShift));
        public static void CameraSetLinearMotion(IntPtr camera, float x, float y, float z) => WithCamera(camera, c => c.LinearMotion = new[] { x, y, z }, nameof(CameraSetLinearMotion));
        public static void CameraSetAngularMotion(IntPtr camera, float x, float y, float z, float angle) => WithCamera(camera, c => c.AngularMotion = new[] { x, y, z, angle }, nameof(CameraSetAngularMotion));

        // ---------------------------------------------------------------- lights

        public static void ContextCreatePointLight(IntPtr context, out IntPtr light) => light = CreateLight(context, LightKind.Point, nameof(ContextCreatePointLight));
        public static void ContextCreateSpotLight(IntPtr context, out IntPtr light) => light = CreateLight(context, LightKind.Spot, nameof(ContextCreateSpotLight));
        public static void ContextCreateDirectionalLight(IntPtr context, out IntPtr light) => light = CreateLight(context, LightKind.Directional, nameof(ContextCreateDirectionalLight));
        public static void ContextCreateIESLight(IntPtr context, out IntPtr light) => light = CreateLight(context, LightKind.Ies, nameof(ContextCreateIESLight));
        public static void ContextCreateEnvironmentLight(IntPtr context, out IntPtr light) => light = CreateLight(context, LightKind.Environment, nameof(ContextCreateEnvironmentLight));

        /// <summary>Takes the 16 floats of a 4x4 matrix (Framework Matrix converts to float[]).</summary>
        public static void LightSetTransform(IntPtr light, bool transpose, float[] transform)
        {
            var m = Matrix16(transform, transpose, nameof(LightSetTransform));
            WithLight(light, null, l => l.Transform = m, nameof(LightSetTransform));
        }

        public static void PointLightSetRadiantPower3f(IntPtr light, float r, float g, float b) =>
            WithLight(light, LightKind.Point, l => l.RadiantPower = new[] { r, g, b }, nameof(PointLightSetRadiantPower3f));

        public static void SpotLightSetRadiantPower3f(IntPtr light, float r, float g, float b) =>
            WithLight(light, LightKind.Spot, l => l.RadiantPower = new[] { r, g, b }, nameof(SpotLightSetRadiantPower3f));

        public static void DirectionalLightSetRadiantPower3f(IntPtr light, float r, float g, float b) =>
            WithLight(light, LightKind.Directional, l => l.RadiantPower = new[] { r, g, b }, nameof(DirectionalLightSetRadiantPower3f));

        public static void IESLightSetRadiantPower3f(IntPtr light, float r, float g, float b) =>
            WithLight(light, LightKind.Ies, l => l.RadiantPower = new[] { r, g, b }, nameof(IESLightSetRadiantPower3f));

        public static void SpotLightSetConeShape(IntPtr light, float inner, float outer) =>
            WithLight(light, LightKind.Spot, l => l.Cone = new[] { inner, outer }, nameof(SpotLightSetConeShape));

        public static void IESLightSetImageFromIESdata(IntPtr light, string iesData, int nx, int ny)
        {
            if (string.IsNullOrEmpty(iesData) || nx <= 0 || ny <= 0)
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(IESLightSetImageFromIESdata), "empty IES data or size");
            // The IES text and size are only stored. The text is never parsed, so malformed IES
            // data is accepted here, where the native call reads the photometric data from it.
            WithLight(light, LightKind.Ies, l => { l.IesData = iesData; l.IesSize = new[] { nx, ny }; }, nameof(IESLightSetImageFromIESdata));
        }

        public static void EnvironmentLightSetImage(IntPtr light, IntPtr image)
        {
            lock (Sync)
            {
                var l = Get<LightObject>(light, nameof(EnvironmentLightSetImage));
                RequireLight(l, LightKind.Environment, nameof(EnvironmentLightSetImage));
                l.Image = GetOrNull<ImageObject>(image, nameof(EnvironmentLightSetImage));
            }
        }

        public static void EnvironmentLightSetIntensityScale(IntPtr light, float scale) =>
            WithLight(light, LightKind.Environment, l => l.IntensityScale = scale, nameof(EnvironmentLightSetIntensityScale));

        // ---------------------------------------------------------------- images

        /// <summary>Keeps a copy of the pixels handed in (UInt8 or Float32, 1-4 components); zero data gives a black image.</summary>
        public static void ContextCreateImage(IntPtr context, ImageFormat format, ImageDesc desc, IntPtr data, out IntPtr image)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateImage));
                image = Add(ImageObject.FromData(format, desc, data, nameof(ContextCreateImage)));
            }
        }

        /// <summary>
        /// Records the path of an existing file and its size as its header tells (PNG, JPEG, BMP,
        /// Radiance HDR; 1x1 otherwise). The file is not decoded: its pixels read as mid grey.
        /// A missing file gives ERROR_IO_ERROR.
        /// </summary>
        public static void ContextCreateImageFromFile(IntPtr context, string path, out IntPtr image)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateImageFromFile));
            }

            if (string.IsNullOrEmpty(path))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateImageFromFile), "no path");
            if (!System.IO.File.Exists(path))
                throw Fail(Status.ERROR_IO_ERROR, nameof(ContextCreateImageFromFile), $"file not found: {path}");

            var img = ImageObject.FromFile(path);
            lock (Sync)
            {
                image = Add(img);
            }
        }

        /// <summary>FORMAT: ImageFormat; DESC: ImageDesc; DATA: the pixel bytes; WRAP / FILTER: a uint.</summary>
        public static void ImageGetInfo(IntPtr image, ImageInfo info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var img = Get<ImageObject>(image, nameof(ImageGetInfo));
                switch (info)
                {
                    case ImageInfo.FORMAT: value = StructBytes(img.Format); break;
                    case ImageInfo.DESC: value = StructBytes(img.Desc); break;
                    case ImageInfo.DATA: value = img.Data; break;
                    case ImageInfo.WRAP: value = BitConverter.GetBytes((uint)img.Wrap); break;
                    case ImageInfo.FILTER: value = BitConverter.GetBytes((uint)img.Filter); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ImageGetInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(ImageGetInfo));
        }

        public static void ImageSetWrap(IntPtr image, ImageWrapType type)
        {
            if (!Enum.IsDefined(typeof(ImageWrapType), type))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ImageSetWrap), $"wrap {type}");
            lock (Sync)
            {
                Get<ImageObject>(image, nameof(ImageSetWrap)).Wrap = type;
            }
        }

        public static void ImageSetFilter(IntPtr image, ImageFilterType type)
        {
            if (!Enum.IsDefined(typeof(ImageFilterType), type))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ImageSetFilter), $"filter {type}");
            lock (Sync)
            {
                Get<ImageObject>(image, nameof(ImageSetFilter)).Filter = type;
            }
        }

        // ---------------------------------------------------------------- frame buffers

        /// <summary>fbDesc points to a FrameBufferDesc; only RGBA float32 ({4, Float32}) is supported.</summary>
        public static unsafe void ContextCreateFrameBuffer(IntPtr context, ImageFormat format, IntPtr fbDesc, out IntPtr frameBuffer)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateFrameBuffer));
                if (fbDesc == IntPtr.Zero)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateFrameBuffer), "no descriptor");
                var desc = *(FrameBufferDesc*)fbDesc;
                if (desc.FbWidth == 0 || desc.FbHeight == 0)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateFrameBuffer), $"size {desc.FbWidth}x{desc.FbHeight}");
                if (format.NumComponents != 4 || format.Type != (uint)ImageComponentType.Float32)
                    throw Fail(Status.ERROR_UNSUPPORTED_IMAGE_FORMAT, nameof(ContextCreateFrameBuffer), $"format {format.NumComponents}x{format.Type}");
                frameBuffer = Add(new FrameBufferObject((int)desc.FbWidth, (int)desc.FbHeight));
            }
        }

        /// <summary>
        /// DATA: the RGBA float32 pixels, row by row; DESC: FrameBufferDesc; FORMAT: FramebufferFormat;
        /// CL_MEM_OBJECT: the address of that same pixel memory (pinned until the buffer is deleted).
        /// </summary>
        public static void FrameBufferGetInfo(IntPtr frameBuffer, FrameBuffer info, long size, IntPtr data, out long sizeRet)
        {
            FrameBufferObject fb;
            byte[] value = null;
            lock (Sync)
            {
                fb = Get<FrameBufferObject>(frameBuffer, nameof(FrameBufferGetInfo));
                switch (info)
                {
                    case FrameBuffer.DATA: break;
                    case FrameBuffer.DESC: value = StructBytes(new FrameBufferDesc { FbWidth = (uint)fb.Width, FbHeight = (uint)fb.Height }); break;
                    case FrameBuffer.FORMAT: value = StructBytes(new FramebufferFormat { NumComponents = 4, Type = (uint)ImageComponentType.Float32 }); break;
                    // Where the native call gives an OpenCL memory object for the frame buffer,
                    // this gives the address of the host pixel array. OpenCL calls cannot use it
                    // as a cl_mem.
                    case FrameBuffer.CL_MEM_OBJECT: value = PointerBytes(fb.Memory); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(FrameBufferGetInfo), $"info {info}");
                }
            }

            if (value != null)
            {
                Output(value, size, data, out sizeRet, nameof(FrameBufferGetInfo));
                return;
            }

            lock (fb)
            {
                var pixels = fb.Pixels ?? throw Fail(Status.ERROR_INVALID_OBJECT, nameof(FrameBufferGetInfo), "frame buffer deleted");
                sizeRet = (long)pixels.Length * sizeof(float);
                if (data == IntPtr.Zero)
                    return;
                if (size < sizeRet)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(FrameBufferGetInfo), $"buffer of {size} bytes, {sizeRet} needed");
                Marshal.Copy(pixels, 0, data, pixels.Length);
            }
        }

        public static void FrameBufferClear(IntPtr frameBuffer)
        {
            FrameBufferObject fb;
            lock (Sync)
            {
                fb = Get<FrameBufferObject>(frameBuffer, nameof(FrameBufferClear));
            }

            lock (fb)
            {
                if (fb.Pixels != null) Array.Clear(fb.Pixels, 0, fb.Pixels.Length);
            }
        }

        /// <summary>Writes the pixels as an 8-bit RGBA PNG (channels clamped to [0, 1]); other extensions give ERROR_UNSUPPORTED_IMAGE_FORMAT.</summary>
        public static void FrameBufferSaveToFile(IntPtr frameBuffer, string path)
        {
            FrameBufferObject fb;
            lock (Sync)
            {
                fb = Get<FrameBufferObject>(frameBuffer, nameof(FrameBufferSaveToFile));
            }

            if (string.IsNullOrEmpty(path))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(FrameBufferSaveToFile), "no path");
            // The native call also writes other image formats chosen by extension. Only .png, in
            // any letter case, is written here.
            if (!string.Equals(System.IO.Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase))
                throw Fail(Status.ERROR_UNSUPPORTED_IMAGE_FORMAT, nameof(FrameBufferSaveToFile), path);

            float[] copy;
            lock (fb)
            {
                copy = (float[])(fb.Pixels ?? throw Fail(Status.ERROR_INVALID_OBJECT, nameof(FrameBufferSaveToFile), "frame buffer deleted")).Clone();
            }

            try
            {
                Png.Write(path, fb.Width, fb.Height, copy);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                throw Fail(Status.ERROR_IO_ERROR, nameof(FrameBufferSaveToFile), e.Message);
            }
        }

        // ---------------------------------------------------------------- composites

        public static void ContextCreateComposite(IntPtr context, CompositeType type, out IntPtr composite)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextCreateComposite));
                if (!Enum.IsDefined(typeof(CompositeType), type))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateComposite), $"type {type}");
                composite = Add(new CompositeObject { Context = ctx, Type = type });
            }
        }

        public static void CompositeSetInputC(IntPtr composite, string name, IntPtr inputComposite) =>
            SetCompositeInput(composite, name, c => GetOrFail<CompositeObject>(inputComposite, nameof(CompositeSetInputC)), nameof(CompositeSetInputC));

        public static void CompositeSetInputFb(IntPtr composite, string name, IntPtr frameBuffer) =>
            SetCompositeInput(composite, name, c => GetOrFail<FrameBufferObject>(frameBuffer, nameof(CompositeSetInputFb)), nameof(CompositeSetInputFb));

        public static void CompositeSetInputOp(IntPtr composite, string name, MaterialNodeOp op)
        {
            if (!Enum.IsDefined(typeof(MaterialNodeOp), op))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(CompositeSetInputOp), $"op {op}");
            SetCompositeInput(composite, name, c => op, nameof(CompositeSetInputOp));
        }

        public static void CompositeSetInput4f(IntPtr composite, string name, float x, float y, float z, float w) =>
            SetCompositeInput(composite, name, c => new Float4(x, y, z, w), nameof(CompositeSetInput4f));

        public static void CompositeSetInput1u(IntPtr composite, string name, uint v) =>
            SetCompositeInput(composite, name, c => v, nameof(CompositeSetInput1u));

        /// <summary>Evaluates the composite for every pixel of the frame buffer and writes the result there.</summary>
        public static void CompositeCompute(IntPtr composite, IntPtr frameBuffer)
        {
            Func<int, int, int, int, Float4> eval;
            FrameBufferObject fb;
            lock (Sync)
            {
                var c = Get<CompositeObject>(composite, nameof(CompositeCompute));
                fb = Get<FrameBufferObject>(frameBuffer, nameof(CompositeCompute));
                eval = CompositeGraph.Compile(c, 0, nameof(CompositeCompute));
            }

            CompositeGraph.Compute(eval, fb);
        }

        // ---------------------------------------------------------------- post effects

        public static void ContextCreatePostEffect(IntPtr context, PostEffectType type, out IntPtr effect)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextCreatePostEffect));
                if (!Enum.IsDefined(typeof(PostEffectType), type))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreatePostEffect), $"type {type}");
                effect = Add(new PostEffectObject { Context = ctx, Type = type });
            }
        }

        public static void ContextAttachPostEffect(IntPtr context, IntPtr effect)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextAttachPostEffect));
                var e = Get<PostEffectObject>(effect, nameof(ContextAttachPostEffect));
                if (!ctx.PostEffects.Contains(e)) ctx.PostEffects.Add(e);
            }
        }

        public static void ContextDetachPostEffect(IntPtr context, IntPtr effect)
        {
            lock (Sync)
            {
                var ctx = Get<ContextObject>(context, nameof(ContextDetachPostEffect));
                ctx.PostEffects.Remove(Get<PostEffectObject>(effect, nameof(ContextDetachPostEffect)));
            }
        }

        public static void PostEffectSetParameter1f(IntPtr effect, string name, float v) =>
            SetEffectParameter(effect, name, ParameterType.FLOAT, v, nameof(PostEffectSetParameter1f));

        public static void PostEffectSetParameter1u(IntPtr effect, string name, uint v) =>
            SetEffectParameter(effect, name, ParameterType.UINT, v, nameof(PostEffectSetParameter1u));

        // ---------------------------------------------------------------- material system and nodes

        public static void ContextCreateMaterialSystem(IntPtr context, uint type, out IntPtr matsys)
        {
            lock (Sync)
            {
                matsys = Add(new MaterialSystemObject { Context = Get<ContextObject>(context, nameof(ContextCreateMaterialSystem)), Type = type });
            }
        }

        public static void MaterialSystemCreateNode(IntPtr matsys, MaterialNodeType type, out IntPtr node)
        {
            lock (Sync)
            {
                var system = Get<MaterialSystemObject>(matsys, nameof(MaterialSystemCreateNode));
                if (!Enum.IsDefined(typeof(MaterialNodeType), type))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(MaterialSystemCreateNode), $"type {type}");
                node = Add(new MaterialNodeObject { System = system, Type = type });
            }
        }

        /// <summary>Connects another node to an input; IntPtr.Zero clears the input.</summary>
        public static void MaterialNodeSetInputN(IntPtr node, string input, IntPtr inputNode)
        {
            lock (Sync)
            {
                var n = Get<MaterialNodeObject>(node, nameof(MaterialNodeSetInputN));
                var other = GetOrNull<MaterialNodeObject>(inputNode, nameof(MaterialNodeSetInputN));
                n.SetInput(input, ParameterType.NODE, other, nameof(MaterialNodeSetInputN));
            }
        }

        public static void MaterialNodeSetInputF(IntPtr node, string input, float x, float y, float z, float w)
        {
            lock (Sync)
            {
                Get<MaterialNodeObject>(node, nameof(MaterialNodeSetInputF)).SetInput(input, ParameterType.FLOAT4, new[] { x, y, z, w }, nameof(MaterialNodeSetInputF));
            }
        }

        public static void MaterialNodeSetInputU(IntPtr node, string input, uint v)
        {
            lock (Sync)
            {
                Get<MaterialNodeObject>(node, nameof(MaterialNodeSetInputU)).SetInput(input, ParameterType.UINT, v, nameof(MaterialNodeSetInputU));
            }
        }

        /// <summary>Connects an image to an input; IntPtr.Zero clears the input.</summary>
        public static void MaterialNodeSetInputImageData(IntPtr node, string input, IntPtr image)
        {
            lock (Sync)
            {
                var n = Get<MaterialNodeObject>(node, nameof(MaterialNodeSetInputImageData));
                var img = GetOrNull<ImageObject>(image, nameof(MaterialNodeSetInputImageData));
                n.SetInput(input, ParameterType.IMAGE, img, nameof(MaterialNodeSetInputImageData));
            }
        }

        /// <summary>TYPE: the MaterialNodeType as a uint; INPUT_COUNT: a long.</summary>
        public static void MaterialNodeGetInfo(IntPtr node, MaterialNodeInfo info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var n = Get<MaterialNodeObject>(node, nameof(MaterialNodeGetInfo));
                switch (info)
                {
                    case MaterialNodeInfo.TYPE: value = BitConverter.GetBytes((uint)n.Type); break;
                    case MaterialNodeInfo.INPUT_COUNT: value = BitConverter.GetBytes((long)n.Inputs.Count); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(MaterialNodeGetInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(MaterialNodeGetInfo));
        }

        /// <summary>NAME_STRING: ANSI name; TYPE: ParameterType as a uint; VALUE: 4 floats, a uint or a pointer-size handle.</summary>
        public static void MaterialNodeGetInputInfo(IntPtr node, int inputIndex, MaterialNodeInput info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var n = Get<MaterialNodeObject>(node, nameof(MaterialNodeGetInputInfo));
                if (inputIndex < 0 || inputIndex >= n.Inputs.Count)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(MaterialNodeGetInputInfo), $"input index {inputIndex}");
                var p = n.Inputs[inputIndex];
                switch (info)
                {
                    case MaterialNodeInput.NAME_STRING: value = AnsiBytes(p.Name); break;
                    case MaterialNodeInput.TYPE: value = BitConverter.GetBytes((uint)p.Type); break;
                    case MaterialNodeInput.VALUE: value = ValueBytes(p.Type, p.Value); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(MaterialNodeGetInputInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(MaterialNodeGetInputInfo));
        }

        /// <summary>bufferDesc points to a BufferDesc; the data (NbElement x ElementChannelSize floats) is copied.</summary>
        public static unsafe void ContextCreateBuffer(IntPtr context, IntPtr bufferDesc, IntPtr data, out IntPtr buffer)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateBuffer));
                if (bufferDesc == IntPtr.Zero || data == IntPtr.Zero)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateBuffer), "no descriptor or data");
                var desc = *(BufferDesc*)bufferDesc;
                if (desc.ElementType != (uint)RPR_BUFFER_ELEMENT_TYPE.FLOAT32)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateBuffer), $"element type {desc.ElementType}");
                var bytes = new byte[(long)desc.NbElement * desc.ElementChannelSize * sizeof(float)];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                buffer = Add(new BufferObject { Desc = desc, Data = bytes });
            }
        }

        public static void MaterialNodeSetInputBufferDataByKey(IntPtr node, MaterialInput key, IntPtr buffer)
        {
            lock (Sync)
            {
                var n = Get<MaterialNodeObject>(node, nameof(MaterialNodeSetInputBufferDataByKey));
                var b = GetOrNull<BufferObject>(buffer, nameof(MaterialNodeSetInputBufferDataByKey));
                n.SetInput(key.ToString().ToLowerInvariant(), ParameterType.BUFFER, b, nameof(MaterialNodeSetInputBufferDataByKey));
            }
        }

        // ---------------------------------------------------------------- shapes

        /// <summary>
        /// Strides are in bytes (0 = packed). Normals and texcoords may be null or empty; face
        /// vertex counts index the vertex index array, whose entries must name existing vertices.
        /// </summary>
        public static void ContextCreateMesh(IntPtr context,
            float[] vertices, long numVertices, int vertexStride,
            float[] normals, long numNormals, int normalStride,
            float[] texcoords, long numTexcoords, int texcoordStride,
            int[] vertexIndices, int vidxStride,
            int[] normalIndices, int nidxStride,
            int[] texcoordIndices, int tidxStride,
            int[] numFaceVertices, long numFaces, out IntPtr mesh)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateMesh));
            }

            var shape = ShapeObject.CreateMesh(vertices, numVertices, vertexStride, normals, numNormals, normalStride,
                texcoords, numTexcoords, texcoordStride, vertexIndices, vidxStride, normalIndices, nidxStride,
                texcoordIndices, tidxStride, numFaceVertices, numFaces, nameof(ContextCreateMesh));

            lock (Sync)
            {
                mesh = Add(shape);
            }
        }

        /// <summary>An instance shares the mesh data of its base mesh and has its own transform and settings.</summary>
        public static void ContextCreateInstance(IntPtr context, IntPtr baseShape, out IntPtr instance)
        {
            lock (Sync)
            {
                Get<ContextObject>(context, nameof(ContextCreateInstance));
                var b = Get<ShapeObject>(baseShape, nameof(ContextCreateInstance));
                if (b.Base != null)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ContextCreateInstance), "base shape is an instance");
                instance = Add(new ShapeObject { Base = b });
            }
        }

        /// <summary>Takes the 16 floats of a 4x4 matrix; with transpose the stored (and read back) matrix is its transpose.</summary>
        public static void ShapeSetTransform(IntPtr shape, bool transpose, float[] transform)
        {
            var m = Matrix16(transform, transpose, nameof(ShapeSetTransform));
            WithShape(shape, s => s.Transform = m, nameof(ShapeSetTransform));
        }

        public static void ShapeSetMaterial(IntPtr shape, IntPtr node) => SetShapeMaterial(shape, node, (s, n) => s.Material = n, nameof(ShapeSetMaterial));
        public static void ShapeSetVolumeMaterial(IntPtr shape, IntPtr node) => SetShapeMaterial(shape, node, (s, n) => s.VolumeMaterial = n, nameof(ShapeSetVolumeMaterial));
        public static void ShapeSetDisplacementMaterial(IntPtr shape, IntPtr node) => SetShapeMaterial(shape, node, (s, n) => s.DisplacementMaterial = n, nameof(ShapeSetDisplacementMaterial));

        public static void ShapeSetVisibility(IntPtr shape, bool visible) => WithShape(shape, s => s.Visible = visible, nameof(ShapeSetVisibility));

        public static void ShapeSetVisibilityFlag(IntPtr shape, ShapeInfo flag, bool visible)
        {
            if (flag == ShapeInfo.TRANSFORM || !Enum.IsDefined(typeof(ShapeInfo), flag))
                throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ShapeSetVisibilityFlag), $"flag {flag}");
            WithShape(shape, s => s.VisibilityFlags[flag] = visible, nameof(ShapeSetVisibilityFlag));
        }

        public static void ShapeSetVisibilityInSpecular(IntPtr shape, bool visible) => WithShape(shape, s => s.VisibleInSpecular = visible, nameof(ShapeSetVisibilityInSpecular));
        public static void ShapeSetShadowCatcher(IntPtr shape, bool on) => WithShape(shape, s => s.ShadowCatcher = on, nameof(ShapeSetShadowCatcher));
        public static void ShapeSetReflectionCatcher(IntPtr shape, bool on) => WithShape(shape, s => s.ReflectionCatcher = on, nameof(ShapeSetReflectionCatcher));
        public static void ShapeSetObjectGroupID(IntPtr shape, uint id) => WithShape(shape, s => s.ObjectGroupId = id, nameof(ShapeSetObjectGroupID));
        public static void ShapeSetLinearMotion(IntPtr shape, float x, float y, float z) => WithShape(shape, s => s.LinearMotion = new[] { x, y, z }, nameof(ShapeSetLinearMotion));
        public static void ShapeSetAngularMotion(IntPtr shape, float x, float y, float z, float angle) => WithShape(shape, s => s.AngularMotion = new[] { x, y, z, angle }, nameof(ShapeSetAngularMotion));
        public static void ShapeSetScaleMotion(IntPtr shape, float x, float y, float z) => WithShape(shape, s => s.ScaleMotion = new[] { x, y, z }, nameof(ShapeSetScaleMotion));
        public static void ShapeSetDisplacementScale(IntPtr shape, float min, float max) => WithShape(shape, s => s.DisplacementScale = new[] { min, max }, nameof(ShapeSetDisplacementScale));

        /// <summary>TRANSFORM: 16 floats as stored; VISIBILITY_*: a uint 0 or 1.</summary>
        public static void ShapeGetInfo(IntPtr shape, ShapeInfo info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var s = Get<ShapeObject>(shape, nameof(ShapeGetInfo));
                if (info == ShapeInfo.TRANSFORM)
                    value = FloatBytes(s.Transform);
                else if (Enum.IsDefined(typeof(ShapeInfo), info))
                    value = BitConverter.GetBytes(s.IsVisibleFor(info) ? 1u : 0u);
                else
                    throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(ShapeGetInfo), $"info {info}");
            }

            Output(value, size, data, out sizeRet, nameof(ShapeGetInfo));
        }

        /// <summary>Sizes in bytes; POLYGON_COUNT is one long. An instance reads its base mesh.</summary>
        public static void MeshGetInfo(IntPtr mesh, Mesh info, long size, IntPtr data, out long sizeRet)
        {
            byte[] value;
            lock (Sync)
            {
                var s = Get<ShapeObject>(mesh, nameof(MeshGetInfo));
                var m = s.Base ?? s;
                switch (info)
                {
                    case Mesh.POLYGON_COUNT: value = BitConverter.GetBytes(m.PolygonCount); break;
                    case Mesh.VERTEX_ARRAY: value = FloatBytes(m.Vertices); break;
                    case Mesh.NORMAL_ARRAY: value = FloatBytes(m.Normals); break;
                    case Mesh.UV_ARRAY: value = FloatBytes(m.Uvs); break;
                    case Mesh.VERTEX_INDEX_ARRAY: value = IntBytes(m.VertexIndices); break;
                    default: throw Fail(Status.ERROR_INVALID_PARAMETER, nameof(MeshGetInfo), $"info {info}");
                }
            }

            Output(value, size, data, out sizeRet, nameof(MeshGetInfo));
        }

        // ---------------------------------------------------------------- helpers

        private static RprStandIn.ParameterTable ParametersOf(IntPtr context, string call) =>
            context == IntPtr.Zero ? GlobalParameters : Get<ContextObject>(context, call).Parameters;

        private static void SetParameter(IntPtr context, string name, ParameterType type, object value, string call)
        {
            if (string.IsNullOrEmpty(name))
                throw Fail(Status.ERROR_INVALID_PARAMETER, call, "no parameter name");
            lock (Sync)
            {
                ParametersOf(context, call).Set(name, type, value);
            }
        }

        private static void SetEffectParameter(IntPtr effect, string name, ParameterType type, object value, string call)
        {
            if (string.IsNullOrEmpty(name))
                throw Fail(Status.ERROR_INVALID_PARAMETER, call, "no parameter name");
            lock (Sync)
            {
                Get<PostEffectObject>(effect, call).Parameters.Set(name, type, value);
            }
        }

        private static void SetCompositeInput(IntPtr composite, string name, Func<CompositeObject, object> value, string call)
        {
            lock (Sync)
            {
                var c = Get<CompositeObject>(composite, call);
                if (string.IsNullOrEmpty(name) || !CompositeGraph.InputNames(c.Type).Contains(name))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"{c.Type} composite has no input '{name}'");
                c.Inputs[name] = value(c);
            }
        }

        private static T GetOrFail<T>(IntPtr handle, string call) where T : StandInObject => Get<T>(handle, call);

        private static void WithCamera(IntPtr camera, Action<CameraObject> set, string call)
        {
            lock (Sync)
            {
                set(Get<CameraObject>(camera, call));
            }
        }

        private static IntPtr CreateLight(IntPtr context, LightKind kind, string call)
        {
            lock (Sync)
            {
                return Add(new LightObject { Context = Get<ContextObject>(context, call), Kind = kind });
            }
        }

        private static void RequireLight(LightObject light, LightKind kind, string call)
        {
            if (light.Kind != kind)
                throw Fail(Status.ERROR_INVALID_LIGHT, call, $"{light.Kind} light, {kind} light needed");
        }

        private static void WithLight(IntPtr light, LightKind? kind, Action<LightObject> set, string call)
        {
            lock (Sync)
            {
                var l = Get<LightObject>(light, call);
                if (kind.HasValue) RequireLight(l, kind.Value, call);
                set(l);
            }
        }

        private static void WithShape(IntPtr shape, Action<ShapeObject> set, string call)
        {
            lock (Sync)
            {
                set(Get<ShapeObject>(shape, call));
            }
        }

        private static void SetShapeMaterial(IntPtr shape, IntPtr node, Action<ShapeObject, MaterialNodeObject> set, string call)
        {
            lock (Sync)
            {
                var s = Get<ShapeObject>(shape, call);
                set(s, GetOrNull<MaterialNodeObject>(node, call));
            }
        }
    }
}
