/*
 * Wraps a native render frame buffer of four float components per pixel, with an optional second
 * resolved buffer and an optional GL texture backing, and reads its pixels back as floats or as
 * bytes. Size, scale, enable and GL-texture changes all go through CreateBuffers, which deletes
 * and recreates the native buffers under a lock and then clears them. Resolve marks cached pixels
 * stale and, when a resolve is required, copies the working buffer into the resolved one. Reads
 * return null until a resolve has followed the latest clear.
 */
using LANLETRA.ProRender.Engine.Core;
using System;
using System.Runtime.InteropServices;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBuffer : RprObject
    {
        /// <summary>
        /// The scaled size is truncated, so a width of 1001 at scale 0.5 gives 500.
        /// </summary>
        public int Width => (int)(_width * Scale);
        public int Height => (int)(_height * Scale);
        /// <summary>
        /// Number of floats, four per pixel; it is 0 while no buffers exist.
        /// </summary>
        public uint BufferLength { get; private set; }
        /// <summary>
        /// Counts each recreation of the buffers, so callers can detect a resize.
        /// </summary>
        public int ResizeCount { get; private set; }
        public float Scale { get; private set; } = 1.0f;
        public bool IsEnabled { get; private set; } = true;
        public virtual bool HasPixels => _pixels != null;

        public bool NormalizeOnly { get; set; }

        /// <summary>
        /// The buffer holding the final output, which is the working buffer itself when no resolve
        /// is required.
        /// </summary>
        public IntPtr ResolvedPtr
        {
            get
            {
                if (!RequiresResolve)
                {
                    return _ptr;
                }

                return _resolvedPtr;
            }
        }

        /// <summary>
        /// The GL texture that holds the final output (see UseGLTexture), 0 while there is none.
        /// </summary>
        public uint GLTextureId => _glTexture != null ? _glTexture.Id : 0;

        [Flags]
        public enum Properties
        {
            None = 0,
            RequiresResolve = 1 << 1,
            ApplyLevels = 1 << 2,
            UseGLTexture = 1 << 3
        }

        protected IRprRenderer Renderer { get; }
        protected IRprContext Context => Renderer.Context;
        protected Core.Rif.RifContext RifContext => Renderer.RifContext;

        protected bool RequiresResolve { get; set; }
       
        private int _width;
        private int _height;

        /// <summary>
        /// Set by Resolve and reset by Clear; when a resolve is required it gates GetData128 and
        /// GetData32.
        /// </summary>
        private bool _resolved;

        protected IntPtr _resolvedPtr = IntPtr.Zero;

        /// <summary>
        /// Float cache used by GetData32, refreshed only while _pixelsInvalid is set.
        /// </summary>
        private float[] _pixels;
        private bool _pixelsInvalid;
        /// <summary>
        /// Guards creation, deletion and reads; Monitor locks are reentrant, so GetData32 can reach
        /// GetData128 and ReadPixels while already holding it.
        /// </summary>
        private object _lock = new object();

        private bool _disposed;

        private RprOpenGLTexture _glTexture;

        public RprFrameBuffer(IRprRenderer renderer, bool requiresResolve, bool normalizeOnly)
        {
            Renderer = renderer;
            RequiresResolve = requiresResolve;
            NormalizeOnly = normalizeOnly;
        }

        public override void Dispose()
        {
            base.Dispose();

            DeleteBuffers();
            _glTexture?.Dispose();
            _width = 0;
            _height = 0;
            IsEnabled = false;
            _disposed = true;
        }
        
        /// <summary>
        /// Returns true only when the size changed and the buffers were recreated; non-positive or
        /// unchanged sizes are ignored.
        /// </summary>
        public bool SetSize(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            if (_width == width && _height == height)
            {
                return false;
            }

            _width = width;
            _height = height;

            CreateBuffers();

            return true;
        }

        public void SetScale(float scale)
        {
            // A scale equal to the current one, or a non-positive scale, leaves everything as it
            // is.
            if (Scale == scale || scale <= 0.0f)
            {
                return;
            }

            Scale = scale;
            CreateBuffers();
        }

        public void SetEnabled(bool enabled)
        {
            if (enabled == IsEnabled)
            {
                return;
            }

            IsEnabled = enabled;
            
            // Disabling frees the native buffers; re-enabling recreates them at the current size.
            if (!IsEnabled) {
                DeleteBuffers();
            } else {
                CreateBuffers();
            }
        }

        /// <summary>
        /// Makes the buffer that holds the final output (ResolvedPtr) a frame buffer over a GL
        /// texture, for a GL viewport to draw; the buffers are recreated on it.
        /// </summary>
        public void UseGLTexture()
        {
            if (_glTexture != null)
            {
                return;
            }

            _glTexture = new RprOpenGLTexture((RprContext)Context);
            CreateBuffers();
        }

        public virtual void Clear()
        {
            if (Ptr == IntPtr.Zero)
            {
                return;
            }

            Core.Rpr.FrameBufferClear(Ptr);

            if (RequiresResolve)
            {
                Core.Rpr.FrameBufferClear(ResolvedPtr);
            }

            // Reads are refused again until the next Resolve.
            _resolved = false;
        }
        
        public virtual void Resolve()
        {
            if (!IsEnabled)
            {
                return;
            }

            // Cached float pixels become stale here even when no resolve copy is made.
            _pixelsInvalid = true;

            if (RequiresResolve)
            {
                Core.Rpr.ContextResolveFrameBuffer(Context.Ptr, Ptr, _resolvedPtr, NormalizeOnly);
                _resolved = true;
            }

            if (_glTexture != null)
            {
                Context.GLContext.SetFrameReady(true);
            }
        }

        public float[] GetData128(float[] dest)
        {
            if ((RequiresResolve && !_resolved) || _disposed)
            {
                return null;
            }

            lock (_lock)
            {
                // dest is reused only when it holds exactly BufferLength floats; otherwise a new
                // array is returned, so callers must use the return value.
                if (dest == null || dest.Length != BufferLength)
                {
                    dest = new float[BufferLength];
                }

                ReadPixels(dest);

                return dest;
            }
        }

        public byte[] GetData32(byte[] dest)
        {
            if ((RequiresResolve && !_resolved) || _disposed)
            {
                return null;
            }

            lock (_lock)
            {
                if (dest == null || dest.Length != BufferLength)
                {
                    // One byte per float component, so the same length gives four bytes per pixel.
                    dest = new byte[BufferLength];
                }

                UpdatePixels128();

                ConvertTo32Bpp(dest);

                return dest;
            }
        }

        public unsafe IntPtr GetCLMem()
        {
            IntPtr mem = new IntPtr();
            // Asks the resolved buffer for its OpenCL memory handle and writes it into mem.
            Core.Rpr.FrameBufferGetInfo(ResolvedPtr, Core.Rpr.FrameBuffer.CL_MEM_OBJECT, IntPtr.Size, new IntPtr(&mem), out long _);
            return mem;
        }

        public void Write(string fileName)
        {
            if (!IsEnabled)
            {
                return;
            }
            
            Core.Rpr.FrameBufferSaveToFile(ResolvedPtr, fileName);
        }

        protected virtual unsafe void CreateBuffers()
        {
            if (!IsEnabled)
            {
                return;
            }

            lock (_lock)
            {
                // The old buffers are released before the new ones are made, so a resize never
                // keeps two sets alive.
                DeleteBuffers();

                var desc = new Core.Rpr.FrameBufferDesc()
                {
                    FbWidth = (uint)Width,
                    FbHeight = (uint)Height
                };

                // Example: a 4 by 3 buffer holds 48 floats.
                BufferLength = desc.FbWidth * desc.FbHeight * 4;

                var format = new Core.Rpr.ImageFormat()
                {
                    NumComponents = 4,
                    Type = (uint)Core.Rpr.ImageComponentType.Float32
                };

                // With a GL texture, the texture backs whichever buffer holds the final output:
                // the working buffer when no resolve is needed, otherwise the resolved one, while
                // the working buffer stays a plain native buffer.
                if (_glTexture != null && !RequiresResolve)
                {
                    _glTexture.SetSize(Width, Height, ref _ptr);
                }
                else
                {
                    Core.Rpr.ContextCreateFrameBuffer(Context.Ptr, format, new IntPtr(&desc), out _ptr);
                }

                if (RequiresResolve && _glTexture != null)
                {
                    _glTexture.SetSize(Width, Height, ref _resolvedPtr);
                }
                else if (RequiresResolve)
                {
                    Core.Rpr.ContextCreateFrameBuffer(Context.Ptr, format, new IntPtr(&desc), out _resolvedPtr);
                }

                // New buffers start cleared, which also resets _resolved.
                Clear();

                ResizeCount++;
            }
        }

        void DeleteBuffers()
        {
            lock (_lock)
            {
                Core.Rpr.ObjectDelete(ref _ptr);
                Core.Rpr.ObjectDelete(ref _resolvedPtr);

                // Dropping the cache forces the next GetData32 to read fresh pixels.
                _pixels = null;
                _pixelsInvalid = true;

                BufferLength = 0;
            }
        }
        
        void UpdatePixels128()
        {
            if (!_pixelsInvalid)
            {
                return;
            }

            // GetData128 returns null while unresolved or disposed; the cache then stays invalid
            // and the read is retried on the next call.
            _pixels = GetData128(_pixels);

            if (_pixels != null)
            {
                _pixelsInvalid = false;
            }
        }

        protected virtual unsafe void ReadPixels(float[] dest)
        {
            lock (_lock)
            {
                if (dest.Length < BufferLength)
                {
                    throw new ArgumentException($"Buffer passed to ReadPixels is too small. Required: {BufferLength}, Passed: {dest.Length}");
                }

                // Byte count, at four bytes per float.
                long size = BufferLength * 4;

                fixed (float* data = &dest[0])
                {
                    Core.Rpr.FrameBufferGetInfo(RequiresResolve ? _resolvedPtr : Ptr, Core.Rpr.FrameBuffer.DATA, size, new IntPtr(data), out size);
                }
            }
        }

        void ConvertTo32Bpp(byte[] dest)
        {
            lock (_lock)
            {
                for (uint i = 0; i < BufferLength; i += 4)
                {
                    // Reverses the first three components, writing them in 2, 1, 0 order; each is
                    // scaled to 0–255 and capped, so 0.5 becomes 127 after truncation and 1.2
                    // becomes 255. Alpha is always written as 255.
                    dest[i] = (byte)Math.Min(255.0f, _pixels[i + 2] * 255.0f);
                    dest[i + 1] = (byte)Math.Min(255.0f, _pixels[i + 1] * 255.0f);
                    dest[i + 2] = (byte)Math.Min(255.0f, _pixels[i + 0] * 255.0f);
                    dest[i + 3] = 255;
                }
            }
        }
    }
}
