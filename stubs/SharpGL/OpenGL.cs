// Stand-in for the OpenGL wrapper library SharpGL (not served as a package here): only the
// members that the Engine's GL interop (Core/RprGLContext.cs, FrameBuffers/RprOpenGLTexture.cs,
// FrameBuffers/RifOpenGLTexture.cs) and the CADKit's GL viewport and layers
// (UI/RenderWindow/Viewports/GLViewport.cs, Viewports/Layers/*.cs) call, written from those
// callers. There is no GL behind it: calls that create objects hand out increasing ids, the
// off-screen context keeps a zeroed pixel buffer of its size, and every other call does nothing
// or returns what was stored. The GL_* values are those of the OpenGL specification.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpGL.RenderContextProviders;
using SharpGL.Version;

namespace SharpGL
{
    public enum RenderContextType
    {
        FBO,
    }

    public class OpenGL
    {
        public const uint GL_LINES = 0x0001;
        public const uint GL_TRIANGLES = 0x0004;
        public const uint GL_TRIANGLE_STRIP = 0x0005;
        public const uint GL_LESS = 0x0201;
        public const uint GL_ALWAYS = 0x0207;
        public const uint GL_ONE = 1;
        public const uint GL_SRC_ALPHA = 0x0302;
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        public const uint GL_DEPTH_BUFFER_BIT = 0x0100;
        public const uint GL_COLOR_BUFFER_BIT = 0x4000;
        public const uint GL_LINE_SMOOTH = 0x0B20;
        public const uint GL_LINE_SMOOTH_HINT = 0x0C52;
        public const uint GL_DEPTH_TEST = 0x0B71;
        public const uint GL_DEPTH_FUNC = 0x0B74;
        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_TEXTURE_2D = 0x0DE1;
        public const uint GL_NICEST = 0x1102;
        public const uint GL_UNSIGNED_SHORT = 0x1403;
        public const uint GL_FLOAT = 0x1406;
        public const uint GL_RGBA = 0x1908;
        public const uint GL_NEAREST = 0x2600;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        public const uint GL_TEXTURE_WRAP_S = 0x2802;
        public const uint GL_TEXTURE_WRAP_T = 0x2803;
        public const uint GL_CLAMP_TO_EDGE = 0x812F;
        public const uint GL_RGBA32F = 0x8814;
        public const uint GL_TEXTURE0 = 0x84C0;
        public const uint GL_TEXTURE1 = 0x84C1;

        private uint _lastName;
        private readonly HashSet<uint> _enabled = new HashSet<uint>();
        private uint _depthFunc = GL_LESS;

        public IRenderContextProvider RenderContextProvider { get; private set; }

        /// <summary>Hands out the next object name (texture, program, buffer, device context).</summary>
        internal uint NextName()
        {
            return ++_lastName;
        }

        /// <summary>
        /// Unlike SharpGL, which builds a context of the requested version and type, this stub
        /// ignores the version, type and parameter, always makes an FBO provider and always returns
        /// true.
        /// </summary>
        public bool Create(OpenGLVersion openGLVersion, RenderContextType renderContextType, int width, int height, int bitDepth, object parameter)
        {
            RenderContextProvider = new FBORenderContextProvider(new IntPtr(NextName()), width, height, bitDepth);
            return true;
        }

        public void SetDimensions(int width, int height)
        {
            (RenderContextProvider as FBORenderContextProvider)?.SetDimensions(width, height);
        }

        public void MakeCurrent() { }

        public void MakeNothingCurrent() { }

        /// <summary>
        /// Real names come from glGenTextures, but here textures share one counter with programs,
        /// buffers and device contexts. After Create alone, the first texture gets 2.
        /// </summary>
        public void GenTextures(int n, uint[] textures)
        {
            for (var i = 0; i < n; i++)
                textures[i] = NextName();
        }

        public void DeleteTextures(int n, uint[] textures) { }

        public void BindTexture(uint target, uint texture) { }

        public void ActiveTexture(uint texture) { }

        public void TexParameterI(uint target, uint pname, uint[] parameters) { }

        public void TexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, byte[] pixels) { }

        /// <summary>
        /// The pixels array is left as passed in, whereas GL would fill it with the texture image.
        /// </summary>
        public void GetTexImage(uint target, int level, uint format, uint type, int[] pixels) { }

        /// <summary>No GL runs, so no error is ever pending (GL_NO_ERROR).</summary>
        public uint GetError()
        {
            return 0;
        }

        public void Enable(uint cap)
        {
            _enabled.Add(cap);
        }

        public void Disable(uint cap)
        {
            _enabled.Remove(cap);
        }

        public bool IsEnabled(uint cap)
        {
            return _enabled.Contains(cap);
        }

        public void DepthFunc(uint func)
        {
            _depthFunc = func;
        }

        /// <summary>Reads back the stored depth function; other values are not kept.</summary>
        public void GetInteger(uint pname, int[] parameters)
        {
            if (pname == GL_DEPTH_FUNC)
                parameters[0] = (int)_depthFunc;
        }

        public void Hint(uint target, uint mode) { }

        public void LineWidth(float width) { }

        public void BlendFuncSeparate(uint srcRGB, uint dstRGB, uint srcAlpha, uint dstAlpha) { }

        public void Viewport(int x, int y, int width, int height) { }

        public void Clear(uint mask) { }

        public void Uniform1(int location, int v0) { }

        public void Uniform1(int location, float v0) { }

        public void Uniform4(int location, float v0, float v1, float v2, float v3) { }

        public void UniformMatrix4(int location, int count, bool transpose, float[] value) { }

        /// <summary>
        /// These calls draw nothing, so the context's pixel buffer stays zeroed.
        /// </summary>
        public void DrawArrays(uint mode, int first, int count) { }

        public void DrawElements(uint mode, int count, uint type, IntPtr indices) { }

        public void DrawText(int x, int y, float r, float g, float b, string faceName, float fontSize, string text) { }

        public void Flush() { }

        public void Finish() { }

        public void Blit(IntPtr hdc) { }
    }

    /// <summary>The pixel memory of an off-screen context: width * height * bitDepth / 8 zeroed bytes.</summary>
    public class DIBSection
    {
        private int _size;

        public IntPtr Bits { get; private set; }

        internal void Resize(int width, int height, int bitDepth)
        {
            Free();
            _size = Math.Max(0, width) * Math.Max(0, height) * (bitDepth / 8);
            if (_size == 0)
                return;
            Bits = Marshal.AllocHGlobal(_size);
            Marshal.Copy(new byte[_size], 0, Bits, _size);
        }

        private void Free()
        {
            if (Bits != IntPtr.Zero)
                Marshal.FreeHGlobal(Bits);
            Bits = IntPtr.Zero;
            _size = 0;
        }

        ~DIBSection()
        {
            Free();
        }
    }
}

namespace SharpGL.Version
{
    public enum OpenGLVersion
    {
        OpenGL2_1,
    }
}

namespace SharpGL.Enumerations
{
    // Named by a using line in FrameBuffers/RifOpenGLTexture.cs; nothing from it is called.
    internal static class EnumerationsNamespace { }
}

namespace SharpGL.RenderContextProviders
{
    public interface IRenderContextProvider
    {
        IntPtr DeviceContextHandle { get; }
    }

    public class FBORenderContextProvider : IRenderContextProvider
    {
        private readonly int _bitDepth;

        internal FBORenderContextProvider(IntPtr deviceContextHandle, int width, int height, int bitDepth)
        {
            DeviceContextHandle = deviceContextHandle;
            _bitDepth = bitDepth;
            InternalDIBSection.Resize(width, height, bitDepth);
        }

        public IntPtr DeviceContextHandle { get; }

        public DIBSection InternalDIBSection { get; } = new DIBSection();

        internal void SetDimensions(int width, int height)
        {
            InternalDIBSection.Resize(width, height, _bitDepth);
        }
    }
}

namespace SharpGL.Shaders
{
    public class ShaderProgram
    {
        private readonly Dictionary<string, int> _uniformLocations = new Dictionary<string, int>();

        private uint _program;

        /// <summary>
        /// SharpGL compiles and links the two sources here. This stub ignores both sources and the
        /// attribute locations.
        /// </summary>
        public void Create(OpenGL gl, string vertexShaderSource, string fragmentShaderSource, Dictionary<uint, string> attributeLocations)
        {
            _program = gl.NextName();
            _uniformLocations.Clear();
        }

        public void Delete(OpenGL gl)
        {
            _program = 0;
            _uniformLocations.Clear();
        }

        public void Bind(OpenGL gl) { }

        public void Unbind(OpenGL gl) { }

        /// <summary>Each uniform name gets the next location the first time it is asked for.</summary>
        public int GetUniformLocation(OpenGL gl, string uniformName)
        {
            // glGetUniformLocation gives -1 for a name that is not an active uniform. This stub
            // never does: it gives 0, 1, 2 in the order names are first asked for after Create or
            // Delete.
            if (!_uniformLocations.TryGetValue(uniformName, out var location))
            {
                location = _uniformLocations.Count;
                _uniformLocations.Add(uniformName, location);
            }

            return location;
        }
    }
}

namespace SharpGL.VertexBuffers
{
    public class VertexBuffer
    {
        private uint _buffer;

        public void Create(OpenGL gl)
        {
            _buffer = gl.NextName();
        }

        public void SetData(OpenGL gl, uint attributeIndex, float[] rawData, bool isNormalised, int stride) { }

        public void Bind(OpenGL gl) { }

        public void Unbind(OpenGL gl) { }
    }

    public class IndexBuffer
    {
        private uint _buffer;

        public void Create(OpenGL gl)
        {
            _buffer = gl.NextName();
        }

        public void SetData(OpenGL gl, ushort[] rawData) { }

        public void Bind(OpenGL gl) { }

        public void Unbind(OpenGL gl) { }
    }
}
