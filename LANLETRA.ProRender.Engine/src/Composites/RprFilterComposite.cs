/*
 * Runs one image filter as a composite. Named filter images hold the filter's input and its image
 * parameters, each backed by a framebuffer that a source composite is computed into. The filter's
 * output framebuffer then becomes this composite's own framebuffer. The filter joins a
 * RprFilterCompositeQueue when it is built, and the queue attaches and detaches it around each
 * run. Nothing is valid until SetSize gives positive dimensions, because images only create their
 * buffers once they have a size.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Framework.Maths;

using static LANLETRA.ProRender.Engine.Core.Rif.Rif;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprFilterComposite : RprFrameBufferComposite
    {
        /// <summary>
        /// Reserved image names. The input one is used by SetInputImage(RprComposite) and is not
        /// bound as a filter parameter; the output one holds the filter result.
        /// </summary>
        private const string InputImageName = "__input__";
        private const string OutputImageName = "__output__";

        private RifFilter                           _filter;
        private Dictionary<string, RprFilterImage>  _images;
        private RprFilterImage                      _inputImage;
        private RprFilterImage                      _outputImage;
        private uint                                _width;
        private uint                                _height;
        /// <summary>
        /// True while the filter is attached to a command queue, so it is never attached twice or
        /// detached when it is not attached.
        /// </summary>
        private bool                                _queued;

        public int Order { get; }
        public bool IsEnabled { get; private set; }

        private IRprRenderer Renderer { get; set; }

        private RifContext RifContext =>
            Renderer.RifContext;

        private RprFilterCompositeQueue FilterQueue { get; set; }

        public bool IsValid => 
            _inputImage != null && _inputImage.IsValid &&
            _outputImage != null && _outputImage.IsValid;

        public RprFilterComposite(ImageFilterType type, int order, IRprRenderer renderer, RprFilterCompositeQueue filterQueue) : base(renderer.Context)
        {
            Renderer = renderer;
            FilterQueue = filterQueue;
            Order = order;
            _filter = new RifFilter(RifContext, type);
            _images = new Dictionary<string, RprFilterImage>();
            // The output image is created at once, but it stays invalid until SetSize gives it
            // dimensions.
            _outputImage = GetImage(OutputImageName);
            filterQueue.Add(this);
        }

        public override void Dispose()
        {
            base.Dispose();
            _filter.Dispose();
            foreach (var image in _images.Values)
                image.Dispose();
        }

        public void SetParameter1f(string name, float value)
        {
            _filter.SetParameter1f(name, value);
        }

        public void SetParameter1f(string name, double value)
        {
            _filter.SetParameter1f(name, (float)value);
        }

        public void SetParameter3f(string name, float x, float y, float z)
        {
            _filter.SetParameter3f(name, x, y, z);
        }

        public void SetParameter3f(string name, Color color)
        {
            _filter.SetParameter3f(name, color.r, color.g, color.b);
        }

        public void SetParameter4f(string name, Color color)
        {
            _filter.SetParameter4f(name, color.r, color.g, color.b, color.a);
        }

        public void SetParameter1u(string name, int value)
        {
            _filter.SetParameter1u(name, value);
        }

        public void SetParameterString(string name, string value)
        {
            _filter.SetParameterString(name, value);
        }

        public void SetParameterImage(string name, RprComposite composite, bool isInput = false)
        {
            var image = GetImage(name);
            if (image.Composite == composite)
                return;

            // Marked as a parameter, so UpdateImages binds it to the filter under this name. With
            // isInput it also becomes the image the filter reads from.
            image.SetComposite(composite, true);
            if (isInput)
                _inputImage = image;

            UpdateImages();
        }

        public void SetInputImage(string name)
        {
            // Picks an image by name, creating it if needed, without changing its composite.
            var image = GetImage(name);
            if (image == _inputImage)
                return;

            _inputImage = image;
            UpdateImages();
        }

        public void SetInputImage(RprComposite composite)
        {
            _inputImage = GetImage(InputImageName);
            if (_inputImage.Composite == composite)
                return;

            // Not marked as a parameter: this image only feeds the queue's input slot and is never
            // bound as a named filter parameter.
            _inputImage.SetComposite(composite, false);
            UpdateImages();
        }

        /// <summary>
        /// Hides the base method rather than overriding it. Enabling rebinds images and the output
        /// framebuffer once a size is known.
        /// </summary>
        public new void SetEnabled(bool enabled)
        {
            if (enabled == IsEnabled)
                return;

            IsEnabled = enabled;
            UpdateFilter();
        }

        public void AddToQueue(RifCommandQueue queue)
        {
            // Skips filters that are disabled, missing valid input or output images, or already
            // attached.
            if (_queued || !IsEnabled || !IsValid)
                return;

            queue.AttachImageFilter(_filter, _inputImage.Image, _outputImage.Image);
            _queued = true;
        }

        public void RemoveFromQueue(RifCommandQueue queue)
        {
            if (!_queued)
                return;
            queue.DettachImageFilter(_filter);
            _queued = false;
        }

        public void Debug()
        {
            foreach (var image in _images.Values)
                image.Debug();
        }

        public override void SetSize(int width, int height)
        {
            base.SetSize(width, height);
            // The base resize always runs. Unchanged or non-positive sizes stop before the images
            // are rebuilt: SetSize(0, 720) is ignored, and a second SetSize(1280, 720) returns
            // early.
            if ((width == _width && height == _height) || width <= 0 || height <= 0)
                return;

            _width = (uint)width;
            _height = (uint)height;
            UpdateFilter();
        }

        public override void ComputeInputComposites()
        {
            base.ComputeInputComposites();
            if (!IsEnabled)
                return;

            // Computes each image's source composite into that image's framebuffer before the
            // filter runs. Framebuffer-backed images skip this step.
            foreach (var image in _images.Values)
                image.Compute();
        }
        
        private RprFilterImage GetImage(string name)
        {
            if (!_images.TryGetValue(name, out RprFilterImage image))
            {
                image = new RprFilterImage(Renderer, name);
                _images.Add(name, image);
            }

            return image;
        }

        private void UpdateFilter()
        {
            if (_width <= 0 || _height <= 0)
                return;

            UpdateImages();
            // Points this composite at the filter's output framebuffer, so whatever reads this
            // composite sees the filtered result.
            SetFrameBuffer(_outputImage.FrameBuffer);
        }

        private void UpdateImages()
        {
            foreach (var image in _images.Values)
            {
                // Resizing makes each image create or update its buffer. Apply then rebinds only
                // the valid images marked as parameters.
                image.SetSize(_width, _height);
                image.Apply(_filter);
            }
        }
    }
}
