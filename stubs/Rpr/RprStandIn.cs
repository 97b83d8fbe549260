// Stand-in for the native renderer API ("RPR"): the in-process object store behind the handles of
// Rpr (Rpr.cs) and Rprx (Rprx.cs). Written from the Engine's calls, not from any published product.
// Objects are small C# objects kept in a dictionary under handles taken from a counter. Rendering
// is plain, with no ray tracing: every render adds one sample per iteration to each AOV frame buffer
// set on the context, the scene's background (background image, else the environment override or
// environment light image times its intensity scale, else black) for COLOR and BACKGROUND and zero
// for every other AOV, and 1 to the pixel's fourth channel, which so counts the samples.
//
// Devices: the CPU is always there. The GPUs are set by the environment variable RPR_STANDIN_GPUS:
// a number of GPUs ("Stand-in GPU 0", "Stand-in GPU 1", ...) or a ';'-separated list of device
// names; unset means one GPU, empty means none. A context asking for a GPU slot past them fails
// with ERROR_UNSUPPORTED, as the device enumeration expects for absent GPUs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Core
{
    internal static class RprStandIn
    {
        internal const string GpuSetting = "RPR_STANDIN_GPUS";
        internal const uint GpuBits = 0xFFFFu;
        internal const uint AllDeviceBits = GpuBits | (uint)CreationFlags.ENABLE_CPU;

        internal static readonly object Sync = new object();
        internal static readonly Dictionary<string, int> Plugins = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        internal static readonly ParameterTable GlobalParameters = new ParameterTable();

        private static readonly Dictionary<IntPtr, StandInObject> Objects = new Dictionary<IntPtr, StandInObject>();
        private static long _lastHandle = 0x1000;

        /// <summary>The names of the GPU slots 0, 1, ... (see the file comment).</summary>
        internal static IReadOnlyList<string> GpuNames
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable(GpuSetting);
                if (setting == null)
                {
                    setting = "1";
                }

                if (int.TryParse(setting.Trim(), out int count))
                {
                    return Enumerable.Range(0, Math.Max(0, Math.Min(16, count))).Select(i => "Stand-in GPU " + i).ToArray();
                }

                return setting.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).Take(16).ToArray();
            }
        }

        // ------------------------------------------------------------ store (callers hold Sync)

        internal static IntPtr Add(StandInObject obj)
        {
            lock (Sync)
            {
                var handle = new IntPtr(++_lastHandle);
                obj.Handle = handle;
                Objects.Add(handle, obj);
                return handle;
            }
        }

        internal static T Get<T>(IntPtr handle, string call) where T : StandInObject
        {
            if (handle == IntPtr.Zero || !Objects.TryGetValue(handle, out var obj))
                throw Fail(Status.ERROR_INVALID_OBJECT, call, $"unknown handle 0x{handle.ToInt64():X}");
            if (!(obj is T typed))
                throw Fail(Status.ERROR_INVALID_OBJECT, call, $"handle 0x{handle.ToInt64():X} is a {obj.GetType().Name}, not a {typeof(T).Name}");
            return typed;
        }

        /// <summary>IntPtr.Zero gives null; any other handle must be a live object of type T.</summary>
        internal static T GetOrNull<T>(IntPtr handle, string call) where T : StandInObject =>
            handle == IntPtr.Zero ? null : Get<T>(handle, call);

        internal static void Delete(IntPtr handle, string call)
        {
            lock (Sync)
            {
                var obj = Get<StandInObject>(handle, call);
                Objects.Remove(handle);
                obj.Deleted = true;
                obj.Release();
            }
        }

        private static void Remove(IntPtr handle)
        {
            if (handle != IntPtr.Zero && Objects.TryGetValue(handle, out var obj))
            {
                Objects.Remove(handle);
                obj.Deleted = true;
            }
        }

        internal static RprException Fail(Status status, string call, string detail) =>
            new RprException(status, $"Rpr.{call} failed, result is {status}: {detail}");

        // ------------------------------------------------------------ info output

        /// <summary>
        /// The size/sizeRet/data pattern: sizeRet is the value's byte size; with data set the value
        /// is copied there, and a size below the value's gives ERROR_INVALID_PARAMETER.
        /// </summary>
        internal static void Output(byte[] value, long size, IntPtr data, out long sizeRet, string call)
        {
            sizeRet = value.Length;
            if (data == IntPtr.Zero)
            {
                return;
            }

            if (size < value.Length)
                throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"buffer of {size} bytes, {value.Length} needed");
            Marshal.Copy(value, 0, data, value.Length);
        }

        internal static byte[] AnsiBytes(string s) => Encoding.Default.GetBytes(s + "\0");

        internal static byte[] PointerBytes(IntPtr p) =>
            IntPtr.Size == 8 ? BitConverter.GetBytes(p.ToInt64()) : BitConverter.GetBytes(p.ToInt32());

        internal static byte[] FloatBytes(float[] values)
        {
            var bytes = new byte[(values?.Length ?? 0) * sizeof(float)];
            if (values != null) Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        internal static byte[] IntBytes(int[] values)
        {
            var bytes = new byte[(values?.Length ?? 0) * sizeof(int)];
            if (values != null) Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        internal static unsafe byte[] StructBytes<T>(T value) where T : unmanaged
        {
            var bytes = new byte[sizeof(T)];
            fixed (byte* p = bytes)
            {
                *(T*)p = value;
            }

            return bytes;
        }

        internal static byte[] ValueBytes(ParameterType type, object value)
        {
            switch (type)
            {
                case ParameterType.FLOAT: return BitConverter.GetBytes((float)value);
                case ParameterType.UINT: return BitConverter.GetBytes((uint)value);
                case ParameterType.STRING: return AnsiBytes((string)value);
                case ParameterType.NODE:
                case ParameterType.IMAGE:
                case ParameterType.BUFFER: return PointerBytes(((StandInObject)value).Handle);
                default: return FloatBytes((float[])value);
            }
        }

        /// <summary>Copies 16 floats, transposed when asked, so the stored matrix is what the Get calls return.</summary>
        internal static float[] Matrix16(float[] m, bool transpose, string call)
        {
            if (m == null || m.Length < 16)
                throw Fail(Status.ERROR_INVALID_PARAMETER, call, "a transform needs 16 floats");
            var result = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    result[row * 4 + col] = transpose ? m[col * 4 + row] : m[row * 4 + col];
            return result;
        }

        internal static float[] Identity() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        // ------------------------------------------------------------ rendering

        internal static void Render(ContextObject ctx)
        {
            List<KeyValuePair<Aov, FrameBufferObject>> targets;
            Func<float, float, Float4> background;
            uint samples;
            lock (Sync)
            {
                if (ctx.Deleted)
                    throw Fail(Status.ERROR_INVALID_OBJECT, nameof(ContextRender), "context deleted");
                targets = ctx.Aovs.Where(kv => !kv.Value.Deleted).ToList();
                background = BackgroundOf(ctx.Scene);
                samples = Math.Max(1u, ctx.Parameters.GetUint("iterations", 1u));
                ctx.AbortRequested = false;
                ctx.Rendering = true;
            }

            try
            {
                foreach (var target in targets)
                {
                    bool showsBackground = target.Key == Aov.COLOR || target.Key == Aov.BACKGROUND;
                    var fb = target.Value;
                    lock (fb)
                    {
                        var pixels = fb.Pixels;
                        if (pixels == null)
                        {
                            continue;
                        }

                        int w = fb.Width, h = fb.Height;
                        for (int y = 0; y < h; y++)
                        {
                            if (ctx.AbortRequested)
                            {
                                ctx.AbortRequested = false;
                                throw Fail(Status.ERROR_ABORTED, nameof(ContextRender), "render aborted");
                            }

                            for (int x = 0; x < w; x++)
                            {
                                int i = (y * w + x) * 4;
                                if (showsBackground && background != null)
                                {
                                    var c = background((x + 0.5f) / w, (y + 0.5f) / h);
                                    pixels[i] += c.X * samples;
                                    pixels[i + 1] += c.Y * samples;
                                    pixels[i + 2] += c.Z * samples;
                                }

                                pixels[i + 3] += samples;
                            }
                        }
                    }
                }
            }
            finally
            {
                ctx.Rendering = false;
            }
        }

        private static Func<float, float, Float4> BackgroundOf(SceneObject scene)
        {
            if (scene == null || scene.Deleted)
            {
                return null;
            }

            var image = scene.BackgroundImage;
            if (image != null && !image.Deleted)
            {
                return image.Sample;
            }

            if (scene.EnvironmentOverrides.TryGetValue(EnvironmentOverride.Background, out var light) && !light.Deleted)
            {
                return EnvironmentOf(light);
            }

            light = scene.Lights.FirstOrDefault(l => !l.Deleted && l.Kind == LightKind.Environment);
            return light == null ? null : EnvironmentOf(light);
        }

        private static Func<float, float, Float4> EnvironmentOf(LightObject light)
        {
            // The image is looked up by the pixel's screen position (u, v), not by view direction,
            // so camera orientation never changes what appears. The real environment light maps
            // its latitude-longitude image around the scene by direction.
            var image = light.Image;
            if (image == null || image.Deleted)
            {
                return null;
            }

            float scale = light.IntensityScale;
            return (u, v) => image.Sample(u, v) * scale;
        }

        /// <summary>dst = src / w per pixel where w (the sample count) is above zero, then rgb^(1/gamma).</summary>
        internal static void Resolve(FrameBufferObject src, FrameBufferObject dst, float gamma)
        {
            // Only normalization by sample count and display gamma are done here, and the
            // context's PostEffects list is never consulted. The real resolve also applies the
            // post effects attached to the context.
            var from = src.Pixels;
            lock (dst)
            {
                var to = dst.Pixels;
                if (from == null || to == null)
                {
                    return;
                }

                float exponent = gamma > 0.0f ? 1.0f / gamma : 1.0f;
                for (int i = 0; i < to.Length; i += 4)
                {
                    var c = new Float4(from[i], from[i + 1], from[i + 2], from[i + 3]).Normalized();
                    if (exponent != 1.0f)
                    {
                        c = c.GammaCorrected(exponent);
                    }

                    c.CopyTo(to, i);
                }
            }
        }

        // ------------------------------------------------------------ objects

        internal abstract class StandInObject
        {
            public IntPtr Handle;
            public volatile bool Deleted;

            public virtual void Release()
            {
            }
        }

        internal sealed class NamedValue
        {
            public string Name;
            public ParameterType Type;
            public object Value;
        }

        /// <summary>Named values in the order they were first set.</summary>
        internal sealed class ParameterTable
        {
            public readonly List<NamedValue> Items = new List<NamedValue>();

            public void Set(string name, ParameterType type, object value)
            {
                var p = Find(name);
                if (p == null)
                {
                    Items.Add(new NamedValue { Name = name, Type = type, Value = value });
                    return;
                }

                p.Type = type;
                p.Value = value;
            }

            public NamedValue Find(string name) => Items.FirstOrDefault(p => p.Name == name);

            public uint GetUint(string name, uint fallback)
            {
                var p = Find(name);
                return p != null && p.Type == ParameterType.UINT ? (uint)p.Value : fallback;
            }

            public float GetFloat(string name, float fallback)
            {
                var p = Find(name);
                return p != null && p.Type == ParameterType.FLOAT ? (float)p.Value : fallback;
            }
        }

        internal sealed class ContextObject : StandInObject
        {
            public CreationFlags Flags;
            public int[] PluginIds;
            public int ActivePlugin = -1;
            public string CachePath;
            public readonly ParameterTable Parameters = new ParameterTable();
            public SceneObject Scene;
            public readonly Dictionary<Aov, FrameBufferObject> Aovs = new Dictionary<Aov, FrameBufferObject>();
            public readonly List<PostEffectObject> PostEffects = new List<PostEffectObject>();
            /// <summary>
            /// These hold store handles of ClObject entries, not OpenCL objects. The real context
            /// hands out OpenCL interop handles that can be passed to OpenCL calls; these handles
            /// can only be looked up in this store.
            /// </summary>
            public IntPtr ClContext, ClDevice, ClQueue;
            public volatile bool Rendering;
            public volatile bool AbortRequested;

            public override void Release()
            {
                Remove(ClContext);
                Remove(ClDevice);
                Remove(ClQueue);
            }
        }

        /// <summary>The OpenCL context, device and queue handles of a context that has a GPU.</summary>
        internal sealed class ClObject : StandInObject
        {
        }

        internal sealed class SceneObject : StandInObject
        {
            public ContextObject Context;
            public readonly List<ShapeObject> Shapes = new List<ShapeObject>();
            public readonly List<LightObject> Lights = new List<LightObject>();
            public CameraObject Camera;
            public ImageObject BackgroundImage;
            public readonly Dictionary<EnvironmentOverride, LightObject> EnvironmentOverrides = new Dictionary<EnvironmentOverride, LightObject>();
        }

        /// <summary>
        /// Camera settings are stored only so they can be read back. Render maps the background to
        /// the frame by pixel position, so mode, planes, focal length and transform never change
        /// the image, unlike the real renderer, where they set the view.
        /// </summary>
        internal sealed class CameraObject : StandInObject
        {
            public ContextObject Context;
            public CameraMode Mode = CameraMode.PERSPECTIVE;
            public float NearPlane = 0.01f;
            public float FarPlane = 100000.0f;
            public float FocalLength, FocusDistance, FStop, Exposure, Ipd, OrthoWidth, OrthoHeight;
            public float[] SensorSize, LensShift, LinearMotion, AngularMotion, LookAt;
            public float[] Transform = Identity();
        }

        internal enum LightKind { Point, Spot, Directional, Ies, Environment }

        internal sealed class LightObject : StandInObject
        {
            public ContextObject Context;
            public LightKind Kind;
            public float[] Transform = Identity();
            public float[] RadiantPower = { 0, 0, 0 };
            public float[] Cone;
            public string IesData;
            public int[] IesSize;
            public ImageObject Image;
            public float IntensityScale = 1.0f;
        }

        internal sealed class ImageObject : StandInObject
        {
            public ImageFormat Format;
            public ImageDesc Desc;
            public string Path;
            public ImageWrapType Wrap = ImageWrapType.REPEAT;
            public ImageFilterType Filter = ImageFilterType.LINEAR;
            private byte[] _data;

            private const byte FileGrey = 128;

            /// <summary>The pixel bytes; an image made from a file (not decoded) reads as mid grey, opaque.</summary>
            public byte[] Data
            {
                get
                {
                    if (_data != null)
                    {
                        return _data;
                    }

                    var grey = new byte[Desc.Width * Desc.Height * 4];
                    for (int i = 0; i < grey.Length; i += 4)
                    {
                        grey[i] = grey[i + 1] = grey[i + 2] = FileGrey;
                        grey[i + 3] = 255;
                    }

                    return grey;
                }
            }

            public static ImageObject FromData(ImageFormat format, ImageDesc desc, IntPtr data, string call)
            {
                if (format.NumComponents < 1 || format.NumComponents > 4)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"{format.NumComponents} components");
                // Only 8-bit and 32-bit float components are accepted here. A half-float image,
                // which the real API takes, fails in this stub with
                // ERROR_UNSUPPORTED_IMAGE_FORMAT.
                if (format.Type != (uint)ImageComponentType.UInt8 && format.Type != (uint)ImageComponentType.Float32)
                    throw Fail(Status.ERROR_UNSUPPORTED_IMAGE_FORMAT, call, $"component type {format.Type}");
                if (desc.Width == 0 || desc.Height == 0)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"size {desc.Width}x{desc.Height}");

                uint bytesPerComponent = format.Type == (uint)ImageComponentType.Float32 ? 4u : 1u;
                uint row = desc.Width * format.NumComponents * bytesPerComponent;
                uint pitch = desc.RowPitch == 0 ? row : desc.RowPitch;
                if (pitch < row)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"row pitch {desc.RowPitch} below {row}");

                // The pixels are kept packed, row after row.
                var bytes = new byte[(long)row * desc.Height];
                if (data != IntPtr.Zero)
                {
                    for (uint y = 0; y < desc.Height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(data, (int)(y * pitch)), bytes, (int)(y * row), (int)row);
                    }
                }

                desc.RowPitch = row;
                desc.SlicePitch = row * desc.Height;
                return new ImageObject { Format = format, Desc = desc, _data = bytes };
            }

            public static ImageObject FromFile(string path)
            {
                // Only the size is read from the header, and a failed read is ignored, so an
                // unrecognized file still becomes a 1x1 image. The real call decodes the file's
                // pixels; here they always read as the grey of Data and Sample.
                ImageHeader.TryReadSize(path, out uint w, out uint h);
                var format = new ImageFormat { NumComponents = 4, Type = (uint)ImageComponentType.UInt8 };
                var desc = new ImageDesc { Width = w, Height = h, RowPitch = w * 4, SlicePitch = w * 4 * h };
                return new ImageObject { Format = format, Desc = desc, Path = path };
            }

            /// <summary>The nearest pixel at (u, v) in [0, 1], row 0 at v = 0; missing channels as grey / opaque.</summary>
            public Float4 Sample(float u, float v)
            {
                // Lookup takes the nearest pixel and clamps coordinates to the edge, so Wrap and
                // Filter (REPEAT and LINEAR unless set) change nothing in this stub. The real
                // image sampling honors both settings.
                int w = (int)Desc.Width, h = (int)Desc.Height;
                if (_data == null)
                {
                    float g = FileGrey / 255.0f;
                    return new Float4(g, g, g, 1.0f);
                }

                int x = Math.Max(0, Math.Min(w - 1, (int)(u * w)));
                int y = Math.Max(0, Math.Min(h - 1, (int)(v * h)));
                int n = (int)Format.NumComponents;
                bool isFloat = Format.Type == (uint)ImageComponentType.Float32;
                int offset = (int)(y * Desc.RowPitch) + x * n * (isFloat ? 4 : 1);

                var c = new float[4];
                for (int k = 0; k < n; k++)
                {
                    c[k] = isFloat ? BitConverter.ToSingle(_data, offset + k * 4) : _data[offset + k] / 255.0f;
                }

                switch (n)
                {
                    case 1: return new Float4(c[0], c[0], c[0], 1.0f);
                    case 2: return new Float4(c[0], c[0], c[0], c[1]);
                    case 3: return new Float4(c[0], c[1], c[2], 1.0f);
                    default: return new Float4(c[0], c[1], c[2], c[3]);
                }
            }
        }

        /// <summary>RGBA float pixels, row after row, pinned so their address can serve as the CL memory object.</summary>
        internal sealed class FrameBufferObject : StandInObject
        {
            public readonly int Width;
            public readonly int Height;
            public float[] Pixels;
            private GCHandle _pin;

            public FrameBufferObject(int width, int height)
            {
                Width = width;
                Height = height;
                Pixels = new float[(long)width * height * 4];
                _pin = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
            }

            public IntPtr Memory
            {
                get
                {
                    lock (this)
                    {
                        return _pin.IsAllocated ? _pin.AddrOfPinnedObject() : IntPtr.Zero;
                    }
                }
            }

            public override void Release()
            {
                lock (this)
                {
                    if (_pin.IsAllocated) _pin.Free();
                    Pixels = null;
                }
            }
        }

        internal sealed class CompositeObject : StandInObject
        {
            public ContextObject Context;
            public CompositeType Type;
            public readonly Dictionary<string, object> Inputs = new Dictionary<string, object>();
        }

        internal sealed class PostEffectObject : StandInObject
        {
            public ContextObject Context;
            public PostEffectType Type;
            public readonly ParameterTable Parameters = new ParameterTable();
        }

        internal sealed class MaterialSystemObject : StandInObject
        {
            public ContextObject Context;
            public uint Type;
        }

        internal sealed class MaterialNodeObject : StandInObject
        {
            public MaterialSystemObject System;
            public MaterialNodeType Type;
            public readonly List<NamedValue> Inputs = new List<NamedValue>();

            /// <summary>Sets or replaces a named input; a null value removes it.</summary>
            public void SetInput(string name, ParameterType type, object value, string call)
            {
                if (string.IsNullOrEmpty(name))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, "no input name");
                int index = Inputs.FindIndex(p => p.Name == name);
                if (value == null)
                {
                    if (index >= 0) Inputs.RemoveAt(index);
                    return;
                }

                if (index >= 0)
                {
                    Inputs[index].Type = type;
                    Inputs[index].Value = value;
                }
                else
                {
                    Inputs.Add(new NamedValue { Name = name, Type = type, Value = value });
                }
            }
        }

        internal sealed class BufferObject : StandInObject
        {
            public BufferDesc Desc;
            public byte[] Data;
        }

        /// <summary>A mesh, or an instance (Base set) that reads the mesh data of its base.</summary>
        internal sealed class ShapeObject : StandInObject
        {
            /// <summary>
            /// Geometry, transforms, materials, visibility flags and catcher settings are only
            /// stored to be read back. Render never draws a shape, where the real renderer traces
            /// each visible one.
            /// </summary>
            public ShapeObject Base;
            public float[] Vertices, Normals, Uvs;
            public int[] VertexIndices, NormalIndices, UvIndices, FaceVertexCounts;
            public long PolygonCount;
            public float[] Transform = Identity();
            public MaterialNodeObject Material, VolumeMaterial, DisplacementMaterial;
            public UberMaterialObject UberMaterial;
            public bool Visible = true;
            public bool VisibleInSpecular = true;
            public bool ShadowCatcher, ReflectionCatcher;
            public uint ObjectGroupId;
            public float[] LinearMotion, AngularMotion, ScaleMotion, DisplacementScale;
            public readonly Dictionary<ShapeInfo, bool> VisibilityFlags = new Dictionary<ShapeInfo, bool>();

            public bool IsVisibleFor(ShapeInfo flag) => !VisibilityFlags.TryGetValue(flag, out bool on) || on;

            public static ShapeObject CreateMesh(
                float[] vertices, long numVertices, int vertexStride,
                float[] normals, long numNormals, int normalStride,
                float[] texcoords, long numTexcoords, int texcoordStride,
                int[] vertexIndices, int vidxStride, int[] normalIndices, int nidxStride,
                int[] texcoordIndices, int tidxStride, int[] numFaceVertices, long numFaces, string call)
            {
                if (numVertices < 0 || (numVertices > 0 && vertices == null))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, "no vertices");
                if (numFaces < 0 || numFaceVertices == null || numFaceVertices.Length < numFaces)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"{numFaces} faces, {numFaceVertices?.Length ?? 0} face vertex counts");

                var counts = numFaceVertices.Take((int)numFaces).ToArray();
                if (counts.Any(c => c < 1))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, "a face without vertices");
                long indexCount = counts.Sum(c => (long)c);

                // Empty normal or texcoord arrays count as none.
                if (normals != null && normals.Length == 0) normals = null;
                if (texcoords != null && texcoords.Length == 0) texcoords = null;
                if (vertexIndices == null && indexCount > 0)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, "no vertex indices");

                return new ShapeObject
                {
                    Vertices = Gather(vertices ?? new float[0], numVertices, vertexStride, 3, call),
                    Normals = normals == null ? new float[0] : Gather(normals, numNormals, normalStride, 3, call),
                    Uvs = texcoords == null ? new float[0] : Gather(texcoords, numTexcoords, texcoordStride, 2, call),
                    VertexIndices = GatherIndices(vertexIndices, indexCount, vidxStride, numVertices, call) ?? new int[0],
                    NormalIndices = normals == null ? null : GatherIndices(normalIndices, indexCount, nidxStride, numNormals, call),
                    UvIndices = texcoords == null ? null : GatherIndices(texcoordIndices, indexCount, tidxStride, numTexcoords, call),
                    FaceVertexCounts = counts,
                    PolygonCount = numFaces
                };
            }

            private static float[] Gather(float[] source, long count, int strideBytes, int components, string call)
            {
                int stride = strideBytes == 0 ? components : strideBytes / sizeof(float);
                if (count < 0 || strideBytes % sizeof(float) != 0 || stride < components)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"count {count}, stride {strideBytes}");
                if (count > 0 && (count - 1) * stride + components > source.Length)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"{count} elements need more than {source.Length} floats");

                var result = new float[count * components];
                for (long i = 0; i < count; i++)
                    Array.Copy(source, i * stride, result, i * components, components);
                return result;
            }

            private static int[] GatherIndices(int[] source, long count, int strideBytes, long elementCount, string call)
            {
                if (source == null)
                {
                    return null;
                }

                int stride = strideBytes == 0 ? 1 : strideBytes / sizeof(int);
                if (strideBytes % sizeof(int) != 0 || stride < 1 || (count > 0 && (count - 1) * stride >= source.Length))
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"{count} indices, stride {strideBytes}, {source.Length} given");

                var result = new int[count];
                for (long i = 0; i < count; i++)
                {
                    int index = source[i * stride];
                    if (index < 0 || index >= elementCount)
                        throw Fail(Status.ERROR_INVALID_PARAMETER, call, $"index {index} outside {elementCount} elements");
                    result[i] = index;
                }

                return result;
            }
        }

        internal sealed class XContextObject : StandInObject
        {
            public MaterialSystemObject System;
            public uint Flags;
        }

        internal sealed class UberMaterialObject : StandInObject
        {
            public XContextObject Context;
            public Rprx.MaterialType Type;
            public readonly Dictionary<Rprx.UberParameter, NamedValue> Parameters = new Dictionary<Rprx.UberParameter, NamedValue>();
            public bool Committed;
        }

        // ------------------------------------------------------------ values

        internal struct Float4
        {
            public readonly float X, Y, Z, W;

            public Float4(float x, float y, float z, float w)
            {
                X = x;
                Y = y;
                Z = z;
                W = w;
            }

            public static Float4 Broadcast(float v) => new Float4(v, v, v, v);

            public static Float4 operator +(Float4 a, Float4 b) => new Float4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
            public static Float4 operator -(Float4 a, Float4 b) => new Float4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
            public static Float4 operator *(Float4 a, Float4 b) => new Float4(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);
            public static Float4 operator *(Float4 a, float s) => new Float4(a.X * s, a.Y * s, a.Z * s, a.W * s);
            public static Float4 operator /(Float4 a, Float4 b) => Zip(a, b, (p, q) => q == 0.0f ? 0.0f : p / q);

            public static Float4 Zip(Float4 a, Float4 b, Func<float, float, float> f) =>
                new Float4(f(a.X, b.X), f(a.Y, b.Y), f(a.Z, b.Z), f(a.W, b.W));

            public Float4 Map(Func<float, float> f) => new Float4(f(X), f(Y), f(Z), f(W));

            /// <summary>Divides by the fourth channel (the sample count) when that is above zero.</summary>
            public Float4 Normalized() => W > 0.0f ? new Float4(X / W, Y / W, Z / W, 1.0f) : this;

            public Float4 GammaCorrected(float exponent) =>
                new Float4(Pow(X, exponent), Pow(Y, exponent), Pow(Z, exponent), W);

            private static float Pow(float v, float e) => v > 0.0f ? (float)Math.Pow(v, e) : 0.0f;

            public void CopyTo(float[] target, int index)
            {
                target[index] = X;
                target[index + 1] = Y;
                target[index + 2] = Z;
                target[index + 3] = W;
            }
        }

        // ------------------------------------------------------------ composites

        internal static class CompositeGraph
        {
            private const int MaxDepth = 256;

            private static readonly Dictionary<CompositeType, string[]> Names = new Dictionary<CompositeType, string[]>
            {
                { CompositeType.ARITHMETIC, new[] { "arithmetic.color0", "arithmetic.color1", "arithmetic.op" } },
                { CompositeType.LERP_VALUE, new[] { "lerp.color0", "lerp.color1", "lerp.weight" } },
                { CompositeType.NORMALIZE, new[] { "normalize.color", "normalize.aovtype" } },
                { CompositeType.GAMMA_CORRECTION, new[] { "gammacorrection.color" } },
                { CompositeType.FRAMEBUFFER, new[] { "framebuffer.input" } },
                { CompositeType.CONSTANT, new[] { "constant.input" } }
            };

            public static string[] InputNames(CompositeType type) => Names[type];

            /// <summary>Builds the per-pixel function of a composite graph (call under Sync); unset inputs read as zero.</summary>
            public static Func<int, int, int, int, Float4> Compile(CompositeObject c, int depth, string call)
            {
                if (depth > MaxDepth)
                    throw Fail(Status.ERROR_INVALID_PARAMETER, call, "composite graph too deep or cyclic");

                Func<int, int, int, int, Float4> Input(string name)
                {
                    c.Inputs.TryGetValue(name, out var value);
                    if (value is CompositeObject inner && !inner.Deleted)
                        return Compile(inner, depth + 1, call);
                    return (x, y, w, h) => default(Float4);
                }

                switch (c.Type)
                {
                    case CompositeType.CONSTANT:
                    {
                        var value = c.Inputs.TryGetValue("constant.input", out var v) ? (Float4)v : default(Float4);
                        return (x, y, w, h) => value;
                    }
                    case CompositeType.FRAMEBUFFER:
                    {
                        c.Inputs.TryGetValue("framebuffer.input", out var v);
                        var fb = v as FrameBufferObject;
                        var pixels = fb?.Pixels;
                        if (pixels == null)
                            return (x, y, w, h) => default(Float4);
                        int fw = fb.Width, fh = fb.Height;
                        return (x, y, w, h) =>
                        {
                            int i = ((int)((long)y * fh / h) * fw + (int)((long)x * fw / w)) * 4;
                            return new Float4(pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]);
                        };
                    }
                    case CompositeType.NORMALIZE:
                    {
                        var color = Input("normalize.color");
                        return (x, y, w, h) => color(x, y, w, h).Normalized();
                    }
                    case CompositeType.GAMMA_CORRECTION:
                    {
                        var color = Input("gammacorrection.color");
                        float gamma = c.Context.Parameters.GetFloat("displaygamma", 1.0f);
                        float exponent = gamma > 0.0f ? 1.0f / gamma : 1.0f;
                        return (x, y, w, h) => color(x, y, w, h).GammaCorrected(exponent);
                    }
                    case CompositeType.LERP_VALUE:
                    {
                        var c0 = Input("lerp.color0");
                        var c1 = Input("lerp.color1");
                        var weight = Input("lerp.weight");
                        return (x, y, w, h) =>
                        {
                            var a = c0(x, y, w, h);
                            return a + (c1(x, y, w, h) - a) * weight(x, y, w, h);
                        };
                    }
                    default:
                    {
                        var a = Input("arithmetic.color0");
                        var b = Input("arithmetic.color1");
                        if (!c.Inputs.TryGetValue("arithmetic.op", out var op))
                            throw Fail(Status.ERROR_INVALID_PARAMETER, call, "arithmetic composite without op");
                        var f = Operation((MaterialNodeOp)op, call);
                        return (x, y, w, h) => f(a(x, y, w, h), b(x, y, w, h));
                    }
                }
            }

            private static Func<Float4, Float4, Float4> Operation(MaterialNodeOp op, string call)
            {
                switch (op)
                {
                    case MaterialNodeOp.ADD: return (a, b) => a + b;
                    case MaterialNodeOp.SUB: return (a, b) => a - b;
                    case MaterialNodeOp.MUL: return (a, b) => a * b;
                    case MaterialNodeOp.DIV: return (a, b) => a / b;
                    case MaterialNodeOp.MIN: return (a, b) => Float4.Zip(a, b, Math.Min);
                    case MaterialNodeOp.MAX: return (a, b) => Float4.Zip(a, b, Math.Max);
                    case MaterialNodeOp.POW: return (a, b) => Float4.Zip(a, b, (p, q) => (float)Math.Pow(p, q));
                    case MaterialNodeOp.MOD: return (a, b) => Float4.Zip(a, b, (p, q) => q == 0.0f ? 0.0f : p % q);
                    case MaterialNodeOp.GREATER: return (a, b) => Float4.Zip(a, b, (p, q) => p > q ? 1.0f : 0.0f);
                    case MaterialNodeOp.AVERAGE: return (a, b) => (a + b) * 0.5f;
                    case MaterialNodeOp.ABS: return (a, b) => a.Map(Math.Abs);
                    case MaterialNodeOp.FLOOR: return (a, b) => a.Map(v => (float)Math.Floor(v));
                    case MaterialNodeOp.SELECT_X: return (a, b) => Float4.Broadcast(a.X);
                    case MaterialNodeOp.SELECT_Y: return (a, b) => Float4.Broadcast(a.Y);
                    case MaterialNodeOp.SELECT_Z: return (a, b) => Float4.Broadcast(a.Z);
                    case MaterialNodeOp.SELECT_W: return (a, b) => Float4.Broadcast(a.W);
                    case MaterialNodeOp.DOT3: return (a, b) => Float4.Broadcast(a.X * b.X + a.Y * b.Y + a.Z * b.Z);
                    case MaterialNodeOp.LENGTH3: return (a, b) => Float4.Broadcast(Length3(a));
                    case MaterialNodeOp.NORMALIZE3:
                        return (a, b) =>
                        {
                            float l = Length3(a);
                            return l == 0.0f ? a : new Float4(a.X / l, a.Y / l, a.Z / l, a.W);
                        };
                    case MaterialNodeOp.COMBINE: return (a, b) => new Float4(a.X, b.X, 0.0f, 0.0f);
                    case MaterialNodeOp.SHUFFLE_YZWX: return (a, b) => new Float4(a.Y, a.Z, a.W, a.X);
                    case MaterialNodeOp.SHUFFLE_ZWXY: return (a, b) => new Float4(a.Z, a.W, a.X, a.Y);
                    case MaterialNodeOp.SHUFFLE_WXYZ: return (a, b) => new Float4(a.W, a.X, a.Y, a.Z);
                    default: throw Fail(Status.ERROR_UNSUPPORTED, call, $"operation {op} in a composite");
                }
            }

            private static float Length3(Float4 a) => (float)Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);

            public static void Compute(Func<int, int, int, int, Float4> eval, FrameBufferObject fb)
            {
                lock (fb)
                {
                    var pixels = fb.Pixels;
                    if (pixels == null)
                    {
                        return;
                    }

                    int w = fb.Width, h = fb.Height;
                    Parallel.For(0, h, y =>
                    {
                        for (int x = 0; x < w; x++)
                        {
                            eval(x, y, w, h).CopyTo(pixels, (y * w + x) * 4);
                        }
                    });
                }
            }
        }

        // ------------------------------------------------------------ files

        /// <summary>Writes RGBA float pixels as an 8-bit RGBA PNG.</summary>
        internal static class Png
        {
            private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
            {
                uint c = (uint)n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                return c;
            }).ToArray();

            public static void Write(string path, int width, int height, float[] pixels)
            {
                int rowBytes = width * 4 + 1;
                var raw = new byte[(long)rowBytes * height];
                for (int y = 0; y < height; y++)
                {
                    // Each row starts with filter type 0 (none).
                    for (int i = 0; i < width * 4; i++)
                    {
                        float v = pixels[y * width * 4 + i];
                        raw[y * rowBytes + 1 + i] = (byte)(float.IsNaN(v) ? 0 : Math.Round(Math.Max(0.0f, Math.Min(1.0f, v)) * 255.0f));
                    }
                }

                var header = new byte[13];
                BigEndian(header, 0, (uint)width);
                BigEndian(header, 4, (uint)height);
                header[8] = 8; // bits per channel
                header[9] = 6; // RGBA

                using (var file = File.Create(path))
                {
                    file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                    Chunk(file, "IHDR", header);
                    Chunk(file, "IDAT", Zlib(raw));
                    Chunk(file, "IEND", new byte[0]);
                }
            }

            private static byte[] Zlib(byte[] data)
            {
                using (var output = new MemoryStream())
                {
                    output.WriteByte(0x78);
                    output.WriteByte(0x9C);
                    using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    {
                        deflate.Write(data, 0, data.Length);
                    }

                    uint a = 1, b = 0;
                    foreach (byte d in data)
                    {
                        a = (a + d) % 65521;
                        b = (b + a) % 65521;
                    }

                    var adler = new byte[4];
                    BigEndian(adler, 0, (b << 16) | a);
                    output.Write(adler, 0, 4);
                    return output.ToArray();
                }
            }

            private static void Chunk(Stream stream, string type, byte[] data)
            {
                var length = new byte[4];
                BigEndian(length, 0, (uint)data.Length);
                stream.Write(length, 0, 4);

                var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                stream.Write(typeAndData, 0, typeAndData.Length);

                uint crc = 0xFFFFFFFFu;
                foreach (byte d in typeAndData)
                    crc = CrcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
                var crcBytes = new byte[4];
                BigEndian(crcBytes, 0, crc ^ 0xFFFFFFFFu);
                stream.Write(crcBytes, 0, 4);
            }

            private static void BigEndian(byte[] target, int offset, uint value)
            {
                target[offset] = (byte)(value >> 24);
                target[offset + 1] = (byte)(value >> 16);
                target[offset + 2] = (byte)(value >> 8);
                target[offset + 3] = (byte)value;
            }
        }

        /// <summary>Reads an image file's size from its header: PNG, JPEG, BMP and Radiance HDR; 1x1 otherwise.</summary>
        internal static class ImageHeader
        {
            public static bool TryReadSize(string path, out uint width, out uint height)
            {
                width = height = 1;
                byte[] b;
                using (var file = File.OpenRead(path))
                {
                    b = new byte[Math.Min(file.Length, 65536)];
                    int read = 0;
                    while (read < b.Length)
                    {
                        int n = file.Read(b, read, b.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                }

                uint w = 0, h = 0;
                if (b.Length >= 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71)
                {
                    w = BigEndian32(b, 16);
                    h = BigEndian32(b, 20);
                }
                else if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M')
                {
                    w = (uint)Math.Abs(BitConverter.ToInt32(b, 18));
                    h = (uint)Math.Abs(BitConverter.ToInt32(b, 22));
                }
                else if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
                {
                    ReadJpegSize(b, out w, out h);
                }
                else if (b.Length >= 2 && b[0] == '#' && b[1] == '?')
                {
                    ReadHdrSize(b, out w, out h);
                }

                if (w == 0 || h == 0)
                {
                    return false;
                }

                width = w;
                height = h;
                return true;
            }

            private static void ReadJpegSize(byte[] b, out uint w, out uint h)
            {
                w = h = 0;
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF || b[i + 1] == 0xFF)
                    {
                        i++;
                        continue;
                    }

                    byte marker = b[i + 1];
                    // Start-of-frame markers carry the size; 0xC4, 0xC8 and 0xCC are not frames.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (uint)((b[i + 5] << 8) | b[i + 6]);
                        w = (uint)((b[i + 7] << 8) | b[i + 8]);
                        return;
                    }

                    i += 2 + ((b[i + 2] << 8) | b[i + 3]);
                }
            }

            private static void ReadHdrSize(byte[] b, out uint w, out uint h)
            {
                w = h = 0;
                var lines = Encoding.ASCII.GetString(b).Split('\n');
                foreach (var line in lines.Skip(1))
                {
                    // The resolution line: "-Y <height> +X <width>" (or another axis order).
                    var parts = line.Trim().Split(' ');
                    if (parts.Length == 4 && (parts[0] == "-Y" || parts[0] == "+Y") &&
                        uint.TryParse(parts[1], out h) && uint.TryParse(parts[3], out w))
                    {
                        return;
                    }
                }

                w = h = 0;
            }

            private static uint BigEndian32(byte[] b, int offset) =>
                (uint)((b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3]);
        }
    }
}
