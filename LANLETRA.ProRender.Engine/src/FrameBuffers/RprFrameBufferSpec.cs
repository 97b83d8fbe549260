namespace LANLETRA.ProRender.Engine.FrameBuffers {

    using LANLETRA.ProRender.Framework.Logging;
    using System;
    using Debug = System.Diagnostics.Debug;
    using Math = System.Math;

    /// <summary>
    /// Spec describing a RenderBuffer's resolution
    /// </summary>
    class RprFrameBufferSpec {
        /// <summary>
        /// Minimum buffer resolution as a square
        /// </summary>
        const uint MinimumWidth = 100;

        /// <summary>
        /// Minimum buffer resolution as a square
        /// </summary>
        const uint MinimumHeight = 100;

        /// <summary>
        /// Negative aspect-ratio indicates buffer is missing
        /// </summary>
        const float MissingAspectRatio = -1;

        /// <summary>
        /// Default buffer resolution
        /// </summary>
        const uint DefaultWidth = 100;

        /// <summary>
        /// Default buffer resolution
        /// </summary>
        const uint DefaultHeight = 100;

        /// <summary>
        /// Default buffer aspect-ratio
        /// </summary>
        const float DefaultAspectRatio = -1;

        /// <summary>
        /// Defaults RenderBuffer resolution (i.e. 100x100)
        /// </summary>
        private uint _requestedWidth = DefaultWidth;

        /// <summary>
        /// Defaults RenderBuffer resolution (i.e. 100x100)
        /// </summary>
        private uint _requestedHeight = DefaultHeight;

        /// <summary>
        /// Defaults RenderBuffer resolution (i.e. 100x100)
        /// </summary>
        private uint _calculatedWidth = DefaultWidth;

        /// <summary>
        /// Defaults RenderBuffer resolution (i.e. 100x100)
        /// </summary>
        private uint _calculatedHeight = DefaultHeight;

        /// <summary>
        /// Requested RenderBuffer aspect-ratio
        /// </summary>
        private float _requestedAspectRatio = DefaultAspectRatio;

        /// <summary>
        /// Calculated RenderBuffer aspect-ratio
        /// </summary>
        private float _calculatedAspectRatio = 1;

        /// <summary>
        /// Gets the Render Buffer calculated width
        /// </summary>
        public uint CalculatedWidth { get { return _calculatedWidth; } }

        /// <summary>
        /// Gets the Render Buffer calculated height
        /// </summary>
        public uint CalculatedHeight { get { return _calculatedHeight; } }

        /// <summary>
        /// Gets the Render Buffer calculated aspect ratio
        /// </summary>
        public float CalculatedAspectRatio { get { return _calculatedAspectRatio; } }

        /// <summary>
        /// Instantiates a RenderBufferSpect using default width, height, and aspect-ratio
        /// </summary>
        public RprFrameBufferSpec()
        {
            // The fields already hold these defaults, so both requests find nothing changed and
            // return false. The calculated values stay 100x100 with aspect ratio 1.
            RequestResolutionChange(DefaultWidth, DefaultHeight);
            RequestAspectChange(DefaultAspectRatio);
        }

        /// <summary>
        /// Instantiates a RenderBufferSpect using width and height, with a possible missing aspect-ratio
        /// </summary>
        public RprFrameBufferSpec(uint width, uint height)
        {
            RequestResolutionChange(width, height);
            // A negative ratio means the size is derived from width and height alone.
            RequestAspectChange(MissingAspectRatio);
        }

        /// <summary>
        /// Instantiates a RenderBufferSpect using width, height, and aspect-ratio
        /// </summary>
        public RprFrameBufferSpec(uint width, uint height, float aspectRatio)
        {
            RequestResolutionChange(width, height);
            RequestAspectChange(aspectRatio);
        }

        /// <summary>
        /// Tell RenderBufferSpec to use requested aspect ratio
        /// </summary>
        /// <param name="requestedAspectRatio"></param>
        public bool RequestAspectChange(float requestedAspectRatio)
        {
            // An unchanged ratio is a no-op and returns false, even when the resolution has
            // changed since it was last set.
            if (requestedAspectRatio == _requestedAspectRatio)
                return false;
            _requestedAspectRatio = requestedAspectRatio;

            // Non-positive means no ratio. Here the requested size is copied without the minimum
            // clamp that RequestResolutionChange applies.
            if (_requestedAspectRatio <= 0)
            {
                _calculatedWidth = _requestedWidth;
                _calculatedHeight = _requestedHeight;
                _calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;

            }
            else
            {
                CalculateWithAspectRatio();
            }

            return true;
        }

        /// <summary>
        /// Returns true if the provides parameters differ
        /// </summary>
        /// <param name="requestedWidth"></param>
        /// <param name="requestedHeight"></param>
        public bool HasChanged(uint requestedWidth, uint requestedHeight)
        {
            // Compares only against the requested values, never against the calculated ones.
            return (requestedWidth != _requestedWidth || requestedHeight != _requestedHeight);
        }

        /// <summary>
        /// Tells RenderBufferSpec to use the requested resolution 
        /// </summary>
        public bool RequestResolutionChange(uint requestedWidth, uint requestedHeight)
        {
            // Returns false and keeps the current calculation when the size is unchanged.
            if (!HasChanged(requestedWidth, requestedHeight))
                return false;
            _requestedWidth = requestedWidth;
            _requestedHeight = requestedHeight;

            // Without a ratio each side is clamped to at least 100 on its own. For example, 50x400
            // becomes 100x400 with ratio 0.25.
            if (_requestedAspectRatio <= 0)
            {
                _calculatedWidth = Math.Max(_requestedWidth, MinimumWidth);
                _calculatedHeight = Math.Max(_requestedHeight, MinimumHeight);
                _calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;
            }
            else
            {
                CalculateWithAspectRatio();
            }

            return true;
        }

        public void LogInternals()
        {
            Log.Debug($"RenderBufferSpec::LogInternals(): Rw[{_requestedWidth}], Rh[{_requestedHeight}], Ra[{_requestedAspectRatio}], Cw[{_calculatedWidth}], Ch[{_calculatedHeight}], Ca[{_calculatedAspectRatio}]", true);
        }

        /// <summary>
        /// Width comes first and height follows from it. If the height falls below the minimum,
        /// width is derived back from the clamped height. For example, width 1920 with ratio 2
        /// gives 1920x960. Width 100 with ratio 4 gives height 25, so height becomes 100 and width
        /// 400. The uint casts truncate, so the calculated ratio can differ slightly from the
        /// requested one.
        /// </summary>
        private void CalculateWithAspectRatio()
        {
            // Callers must only reach this with a positive ratio.
            if (_requestedAspectRatio <= 0)
                throw new ArgumentException("RenderBufferSpec::CalculateWithAspectRatio(): No aspect ratio set.");

            _calculatedWidth = Math.Max(_requestedWidth, MinimumWidth);
            _calculatedHeight = (uint)(_calculatedWidth / _requestedAspectRatio);
            if (_calculatedHeight < MinimumHeight)
            {
                _calculatedHeight = Math.Max(_calculatedHeight, MinimumHeight);
                _calculatedWidth = (uint)(_calculatedHeight * _requestedAspectRatio);
            }

            _calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;
        }

    }
}
