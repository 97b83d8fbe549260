/*
 * Keeps an OpenGL 2D RGBA32F texture sized to a frame and exposes it to the image filter library
 * as a RifImage, handing that image's handle to the caller as a frame buffer pointer. The
 * constructor creates the texture with nearest filtering and edge clamping. SetSize stores a new
 * size and rebuilds; Refresh rebuilds only after Reset or a failed build; ReadPixels copies the
 * texture back as floats. All GL work runs inside callbacks passed to the RPR context's AcquireGL.
 */
namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    using System;
    using Core;
    using Core.Rif;
    using Images;
    using SharpGL;
    using SharpGL.Enumerations;

    public class RifOpenGLTexture : IDisposable
    {
        /// <summary>
        /// This field is replaced on every successful resize, and its handle is what Resize writes
        /// into the caller's frame buffer pointer.
        /// </summary>
        private RifImage Image;

        public uint Id { get; private set; }

        public uint Target { get; private set; }

        private RprContext Context { get; }

        private RifContext RifContext { get; }

        private int _width;
        private int _height;
        private bool _ready;
        private int[] _pixels;

        public RifOpenGLTexture(RprContext context, RifContext rifContext)
        {
            Context = context;
            RifContext = rifContext;

            Context.AcquireGL(gl =>
            {
                var textures = new uint[1];
                gl.GenTextures(1, textures);
                Id = textures[0];

                Target = OpenGL.GL_TEXTURE_2D;
                var param = new uint[] { OpenGL.GL_NEAREST };
                var wrap = new uint[] { OpenGL.GL_CLAMP_TO_EDGE };
                gl.BindTexture(Target, Id);
                gl.TexParameterI(Target, OpenGL.GL_TEXTURE_MAG_FILTER, param);
                gl.TexParameterI(Target, OpenGL.GL_TEXTURE_MIN_FILTER, param);
                gl.TexParameterI(Target, OpenGL.GL_TEXTURE_WRAP_S, wrap);
                gl.TexParameterI(Target, OpenGL.GL_TEXTURE_WRAP_T, wrap);
                gl.BindTexture(Target, 0);
            });
        }

        public void Dispose()
        {
            var textures = new[] { Id };
            Context.AcquireGL(gl =>
            {
                gl.DeleteTextures(1, textures);
            });

            _pixels = null;
            _ready = false;
        }

        public void Reset()
        {
            _ready = false;
        }

        /// <summary>
        /// Returns whether the texture is usable; the caller's pointer changes only when a rebuild
        /// here succeeds.
        /// </summary>
        public bool Refresh(ref nint frameBufferPtr)
        {
            if (!_ready)
                Resize(ref frameBufferPtr);

            return _ready;
        }

        public void SetSize(int width, int height, ref nint frameBufferPtr)
        {
            _width = width;
            _height = height;
            _ready = false;

            Resize(ref frameBufferPtr);
        }

        public void ReadPixels(float[] dest)
        {
            // Each pixel has four float channels, and size is in bytes: a 640x480 frame gives
            // length 1,228,800 and size 4,915,200.
            var length = _width * _height * 4;
            var size = length * 4;

            if (_pixels == null || _pixels.Length != length)
                _pixels = new int[length];

            Context.AcquireGL(gl =>
            {
                gl.BindTexture(Target, Id);
                gl.GetTexImage(Target, 0, OpenGL.GL_RGBA, OpenGL.GL_FLOAT, _pixels);
                gl.BindTexture(Target, 0);
            });

            // This copies raw bytes, so the floats that GetTexImage wrote into the int buffer land
            // in dest bit for bit; dest needs at least length elements.
            Buffer.BlockCopy(_pixels, 0, dest, 0, size);
        }

        private void Resize(ref nint frameBufferPtr)
        {
            nint ptr = IntPtr.Zero;

            Context.GLContext.SetFrameReady(false);

            Context.AcquireGL(gl =>
            {
                var error = gl.GetError();
                // This return only leaves the callback; ptr stays zero, so the check after
                // AcquireGL also leaves _ready false.
                if (error > 0)
                {
                    _ready = false;
                    return;
                }

                gl.BindTexture(Target, Id);
                gl.TexImage2D(Target, 0, OpenGL.GL_RGBA32F, _width, _height, 0, OpenGL.GL_RGBA, OpenGL.GL_FLOAT, null);
                gl.BindTexture(Target, 0);

                Image = RifImage.RifImageFromGL(RifContext, Target, 0, Id);
                ptr = Image.Ptr;
            });

            if (ptr == IntPtr.Zero)
            {
                _ready = false;
                return;
            }

            frameBufferPtr = ptr;
            _ready = true;
        }
    }
}
