using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Engine.Images;

namespace LANLETRA.ProRender.Engine.Composites
{
    /// <summary>
    /// One named filter image, a frame buffer wrapped as a filter image, either owned here or
    /// borrowed from a frame buffer composite.
    /// </summary>
    public class RprFilterImage : IDisposable
    {
        private uint        _width;
        private uint        _height;
        private bool        _isFrameBufferComposite;

        private IRprRenderer Renderer { get; }
        public string Name { get; }
        public RprComposite Composite { get; private set; }
        public RprFrameBuffer FrameBuffer { get; private set; }
        public RifFrameBufferImage Image { get; private set; }
        public bool IsValid => 
            FrameBuffer != null && FrameBuffer.Ptr != IntPtr.Zero &&
            Image != null && Image.Ptr != IntPtr.Zero &&
            _width > 0 && _height > 0;

        public bool IsParameter { get; private set; }

        public RprFilterImage(IRprRenderer renderer, string name)
        {
            Renderer = renderer;
            Name = name;
        }

        public void Dispose()
        {
            // A frame buffer taken from a frame buffer composite is not disposed here; that
            // composite still owns it.
            if (FrameBuffer != null && !_isFrameBufferComposite)
                FrameBuffer.Dispose();
            if (Image != null)
                Image.Dispose();
            FrameBuffer = null;
            Image = null;
        }

        public void SetComposite(RprComposite composite, bool isParameter)
        {
            if (composite == Composite)
                return;

            // The output RprFrameBuffer from the RprFilterComposite is created by the RprFilterComposite 
            // and stored in the filter RprFilterImage[outputImage]. So it shouldn't be disposed like the other manually
            // created FrameBuffers. If we don't do this, the framebuffer is destroyed but might still be linked to
            // some RprFrameBufferComposite or RprFilterImage[inputImage]... causing the Rpr EID errors.
            if (!_isFrameBufferComposite && FrameBuffer != null) 
                FrameBuffer.Dispose();

            Composite = composite;
            IsParameter = isParameter;
            // Cleared so Update makes a new owned buffer or fetches the composite's buffer.
            FrameBuffer = null;
            _isFrameBufferComposite = Composite is RprFrameBufferComposite;
            Update();
        }

        /// <summary>
        /// Always calls Update, so a zero size leaves the current buffers as they are.
        /// </summary>
        public void SetSize(uint width, uint height)
        {
            _width = width;
            _height = height;
            Update();
        }

        /// <summary>
        /// Renders the composite into this image's own frame buffer.
        /// </summary>
        public void Compute()
        {
            // Framebuffer composites are not computed, there is no need to compute them again,
            // They are the standard render, which is automatically done by RPR
            if (!IsValid || Composite == null || _isFrameBufferComposite)
                return;

            Composite.Compute(FrameBuffer);
        }

        /// <summary>
        /// Only images marked as parameters are passed to the filter, using this image's name.
        /// </summary>
        public void Apply(RifFilter filter)
        {
            if (!IsValid || !IsParameter)
                return;

            filter.SetParameterImage(Name, Image);
        }

        public void Debug()
        {
            if (!IsValid)
                return;

            var count = 1000;
            var buffer = new float[count];
            Image.Read(buffer, 0, count);
        }

        /// <summary>
        /// Frame buffer composites give their buffer at whatever size they already have; only owned
        /// buffers are resized here.
        /// </summary>
        public void Update()
        {
            if (_width <= 0 || _height <= 0)
                return;

            if (Image == null)
                Image = new RifFrameBufferImage(Renderer.RifContext);

            if (_isFrameBufferComposite)
                FrameBuffer = (Composite as RprFrameBufferComposite).GetFrameBuffer();
            else if (FrameBuffer == null)
                FrameBuffer = new RprFrameBuffer(Renderer, false, false);

            // GetFrameBuffer may return null when the composite has no buffer yet, so the image is
            // then left unbound.
            if (FrameBuffer != null)
            {
                if (!_isFrameBufferComposite)
                    FrameBuffer.SetSize((int)_width, (int)_height);
                Image.SetFrameBuffer(FrameBuffer);
            }
        }
    }
}
