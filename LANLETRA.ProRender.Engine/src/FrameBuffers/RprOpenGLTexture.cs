/*
 * Keeps an OpenGL 2D RGBA32F texture, registers it with the RPR context as a frame buffer through
 * RprGL, and hands the resulting handle to the caller. The constructor creates the texture with
 * nearest filtering and edge clamping. SetSize, or Refresh while not ready, rebuilds the storage
 * and the frame buffer; ReadPixels reads the texture back as floats. Every GL call runs inside a
 * callback given to the context's AcquireGL.
 */
namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    using System;
    using Core;
    using SharpGL;
    using FireRender.LANLETRA.RenderEngine.Core;

    public class RprOpenGLTexture : IDisposable
    {
        public uint Id { get; private set; }

        private RprContext Context { get; }

        private int _width;
        private int _height;
        private bool _ready;
        private int[] _pixels;

        #region Public Functions

        public RprOpenGLTexture(RprContext context) 
        {
            Context = context;

            Context.AcquireGL(gl =>
            {
                var textures = new uint[1];
                gl.GenTextures(1, textures);
                Id = textures[0];

                var param = new uint[] { OpenGL.GL_NEAREST };
                var wrap = new uint[] { OpenGL.GL_CLAMP_TO_EDGE };
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, Id);
                gl.TexParameterI(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, param);
                gl.TexParameterI(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, param);
                gl.TexParameterI(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, wrap);
                gl.TexParameterI(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, wrap);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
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
        /// Rebuilds only when not ready, that is after construction, Reset or a failed attempt;
        /// while ready, the pointer is left as it is.
        /// </summary>
        public bool Refresh(ref nint frameBufferPtr)
        {
            if (!_ready)
                Resize(ref frameBufferPtr);

            return _ready;
        }

        /// <summary>
        /// Width and height go straight to TexImage2D; zero or negative sizes are not checked here.
        /// </summary>
        public void SetSize(int width, int height, ref nint frameBufferPtr)
        {
            _width = width;
            _height = height;
            _ready = false;

            Resize(ref frameBufferPtr);
        }

        public void ReadPixels(float[] dest)
        {
            // length counts floats (four per RGBA pixel) and size counts bytes for
            // Buffer.BlockCopy, so a 2x2 texture gives 16 and 64.
            var length = _width * _height * 4;
            var size = length * 4;

            if (_pixels == null || _pixels.Length != length)
                _pixels = new int[length];

            Context.AcquireGL(gl =>
                {
                    gl.BindTexture(OpenGL.GL_TEXTURE_2D, Id);
                    gl.GetTexImage(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, OpenGL.GL_FLOAT, _pixels);
                    gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
                });

            // dest must hold at least length floats; otherwise BlockCopy throws an
            // ArgumentException and copies nothing.
            Buffer.BlockCopy(_pixels, 0, dest, 0, size);
        }

        #endregion

        #region Private Functions

        private void Resize(ref nint frameBufferPtr)
        {
            nint ptr = IntPtr.Zero;

            Context.GLContext.SetFrameReady(false);

            Context.AcquireGL(gl =>
            {
                // A pending GL error aborts the rebuild. The early return exits only the callback,
                // and the zero ptr then keeps _ready false.
                var error = gl.GetError();
                if (error > 0)
                {
                    _ready = false;
                    return;
                }

                gl.BindTexture(OpenGL.GL_TEXTURE_2D, Id);
                // Passing null allocates storage for the new size without uploading data, so the
                // texture contents are undefined until something writes them.
                gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA32F, _width, _height, 0, OpenGL.GL_RGBA, OpenGL.GL_FLOAT, null);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);

                RprGL.ContextCreateFramebufferFromGLTexture2D(Context.Ptr, OpenGL.GL_TEXTURE_2D, 0, Id, out ptr);
            });

            if (ptr == IntPtr.Zero)
            {
                _ready = false;
                return;
            }

            frameBufferPtr = ptr;
            _ready = true;
        }

        #endregion
    }
}
