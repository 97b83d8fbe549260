/*
 * Owns the renderer's frame buffers: AOV buffers keyed by Aov, composite buffers keyed by name,
 * and an optional background prepass, all also kept in one list that the bulk operations walk. The
 * event handlers store new settings under Lock and call Changed. Apply then creates any buffers
 * the frame-buffer data lists, sizes every buffer to the tile, pushes the filter and background
 * settings to the output composite and refreshes the composites, OR-ing together the refresh flags
 * from each step. Acquire gives callers an accessor while holding the render lock and then Lock,
 * in that order.
 */
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using System.Collections.Generic;
using System.IO;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBuffers : RprSystem, IEventHandler<SceneDataChanged>, IEventHandler<FiltersDataChanged>, IEventHandler<BackgroundDataChanged>, IEventHandler<CameraDataChanged>
    {
        /// <summary>
        /// Width over height of the tile, so 800x400 gives 2; a zero height gives 1 instead of
        /// dividing by zero.
        /// </summary>
        public float AspectRatio => (Size.Y == 0) ? 1.0f : (float)Size.X / Size.Y;
        /// <summary>
        /// Taken from the current tile rather than from _resolution, so every buffer is sized to
        /// the tile.
        /// </summary>
        public Point2 Size => _tile.Size;
        /// <summary>
        /// True only when a prepass buffer exists and the background is set to wireframe.
        /// </summary>
        public bool PrepassRequired => _backgroundPrepass != null && _backgroundData != null && _backgroundData.BackgroundType == BackgroundType.Wireframe;

        /// <summary>
        /// Null when there is no output composite, or when the entry under that name is not an
        /// RprOutputFrameBuffer.
        /// </summary>
        private RprOutputFrameBuffer Output => (_composites.ContainsKey(RprOutputFrameBuffer.CompositeName)) ? _composites[RprOutputFrameBuffer.CompositeName] as RprOutputFrameBuffer : null;

        /// <summary>
        /// Target width for interactive mode: a tile 1600 wide gives scale 0.25.
        /// </summary>
        private const double InteractiveWidth = 400.0;
        /// <summary>
        /// The initial size before camera data arrives. The tile max is inclusive, so it spans
        /// 0..9.
        /// </summary>
        private const int DefaultSize = 10;

        /// <summary>
        /// Holds every buffer, including the prepass. Dispose, Clear, Resolve, SetScale, ApplySize
        /// and WriteFrameBuffers all walk this list.
        /// </summary>
        private List<RprFrameBuffer> _frameBuffers;
        private Dictionary<Aov, RprAovFrameBuffer> _aovs;
        private Dictionary<string, RprCompositeFrameBuffer> _composites;
        /// <summary>
        /// Kept in _frameBuffers but not in _aovs, so the AOV loops in BeginPrepass and BeginPass
        /// do not switch it. It is passed to the composites separately.
        /// </summary>
        private RprAovFrameBuffer _backgroundPrepass;

        private FrameBuffersData _frameBuffersData;
        private FiltersData _filtersData;
        private BackgroundData _backgroundData;
        private ResolutionData _resolutionData;
        private CameraData _cameraData;

        private Point2 _resolution = new Point2(DefaultSize, DefaultSize);
        /// <summary>
        /// The Max corner is inclusive, so a size N uses N - 1.
        /// </summary>
        private Rect2 _tile = new Rect2(Point2.Zero, new Point2(DefaultSize - 1, DefaultSize - 1));

        public RprFrameBuffers(IRprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _frameBuffers = new List<RprFrameBuffer>();
            _aovs = new Dictionary<Aov, RprAovFrameBuffer>();
            _composites = new Dictionary<string, RprCompositeFrameBuffer>();
        }

        /// <summary>
        /// A second set with the configuration of other: the same kinds of buffers (its own ones),
        /// the same settings, and the same size once the next Apply has run.
        /// </summary>
        public RprFrameBuffers(RprFrameBuffers other) : this(other.Renderer, other.Events)
        {
            // Calls the base version directly, because this class's override reads
            // sceneData.FrameBuffers and would fail on null.
            base.Initialize(null, other.Config);

            // These are assigned as they stand, not rebuilt through the constructors that
            // Handle(SceneDataChanged) uses.
            _frameBuffersData = other._frameBuffersData;
            _filtersData = other._filtersData;
            _backgroundData = other._backgroundData;
            _resolutionData = other._resolutionData;
            _cameraData = other._cameraData;
            _resolution = other._resolution;
            _tile = other._tile;

            // Creates new buffer objects of each listed kind, so this instance shares no buffer
            // with other.
            UpdateFrameBuffers();
        }

        public override void Dispose()
        {
            lock (Lock)
            {
                foreach (var frameBuffer in _frameBuffers)
                {
                    frameBuffer.Dispose();
                }
            }

            base.Dispose();
        }

        public void AddFrameBuffer(RprAovFrameBuffer frameBuffer)
        {
            lock (Lock)
            {
                // Dictionary.Add throws on a duplicate Aov before the list is touched;
                // UpdateFrameBuffers checks ContainsKey to avoid this.
                _aovs.Add(frameBuffer.Aov, frameBuffer);
                _frameBuffers.Add(frameBuffer);
                Changed();
            }
        }

        public void AddFrameBuffer(RprCompositeFrameBuffer frameBuffer)
        {
            lock (Lock)
            {
                _composites.Add(frameBuffer.Name, frameBuffer);
                _frameBuffers.Add(frameBuffer);
                Changed();
            }
        }

        public bool IsAovFrameAvailable(Aov aov)
        {
            // Returns false while no Context is set, before any lookup.
            if (Context == null)
            {
                return false;
            }

            var frameBuffer = GetAovFrameBuffer(aov);
            return frameBuffer != null && frameBuffer.HasPixels;
        }

        public bool IsCompositeFrameAvailable(string name)
        {
            if (Context == null)
            {
                return false;
            }

            var frameBuffer = GetCompositeFrameBuffer(name);
            return frameBuffer != null && frameBuffer.HasPixels;
        }

        public void Clear()
        {
            lock (Lock)
            {
                foreach (var frameBuffer in _frameBuffers)
                {
                    frameBuffer.Clear();
                }
            }
        }

        public void Resolve()
        {
            lock (Lock)
            {
                foreach (var frameBuffer in _frameBuffers)
                {
                    frameBuffer.Resolve();
                }
            }
        }

        public void Acquire(System.Action<RprFrameBufferAccessor> callback)
        {
            // The render lock is taken first and Lock second. Code that needs both should take
            // them in the same order, or two threads can deadlock.
            lock (Renderer.RenderLock)
            {
                lock (Lock)
                {
                    // The callback runs with both locks held, so it must not wait on work that
                    // needs either lock.
                    callback(new RprFrameBufferAccessor(_resolution, _tile, _frameBuffers, _aovs, _composites));
                }
            }
        }

        public void SetInteractive(bool interactive)
        {
            if(interactive)
            {
                // Scales so that the tile width becomes 400; a tile 800 wide gives scale 0.5.
                var scale = (float)(InteractiveWidth / Size.X);
                SetScale(scale);
            }
            else
            {
                SetScale(1.0f);
            }
        }

        public void SetScale(float scale)
        {
            lock (Lock)
            {
                foreach (var frameBuffer in _frameBuffers)
                {
                    frameBuffer.SetScale(scale);
                }

                // The composites are refreshed after the buffers have their new scale.
                UpdateComposites();
            }
        }

        public void BeginPrepass()
        {
            // Without a prepass buffer, the active state of every buffer is left unchanged.
            if (_backgroundPrepass == null)
            {
                return;
            }

            foreach (var aov in _aovs.Values)
            {
                // Every AOV is switched off, so that only the prepass is active during this pass.
                aov.SetActive(false);
            }

            _backgroundPrepass.SetActive(true);
        }

        public void BeginPass()
        {
            if (_backgroundPrepass == null)
            {
                return;
            }

            // Switches the AOVs back on but leaves the prepass active.
            foreach (var aov in _aovs.Values)
            {
                aov.SetActive(true);
            }
        }

        public void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
            // Runs under both locks through Acquire. The null-conditional calls skip a composite
            // that is missing or of another type.
            Renderer.Systems.FrameBuffers.Acquire((frameBuffers) =>
            {
                var output = frameBuffers.GetComposite(RprOutputFrameBuffer.CompositeName) as RprOutputFrameBuffer;
                output?.UpdateFloor(shadowIntensity, reflectionIntensity);

                var alpha = frameBuffers.GetComposite(RprAlphaFrameBuffer.CompositeName) as RprAlphaFrameBuffer;
                alpha?.UpdateFloor(shadowIntensity, reflectionIntensity);
            });
        }

        public void WriteFrameBuffers(string path, int iteration = 0)
        {
            lock (Lock)
            {
                foreach (var frameBuffer in _frameBuffers)
                {
                    // The prepass is tested first because it is also an RprAovFrameBuffer and
                    // would otherwise be named after its Aov.
                    string name = (frameBuffer == _backgroundPrepass) ? "background_prepass" :
                        (frameBuffer is RprAovFrameBuffer) ? (frameBuffer as RprAovFrameBuffer).Aov.ToString() :
                        (frameBuffer is RprOutputFrameBuffer) ? "output" :
                        (frameBuffer is RprAlphaFrameBuffer) ? "alpha" :
                        (frameBuffer is RprDepthFrameBuffer) ? "depth" :
                        "frame_buffer";

                    // Iteration 0 gives "COLOR.png" and iteration 3 gives "COLOR_3.png"; a
                    // negative iteration also gets no suffix.
                    var filename = Path.Combine(path, name + ((iteration > 0) ? "_" + iteration : "") + ".png");

                    // Only the unsuffixed file is deleted before writing; suffixed files are
                    // written as they come.
                    if (iteration == 0 && File.Exists(filename))
                    {
                        File.Delete(filename);
                    }

                    frameBuffer.Write(filename);
                }
            }
        }

        public override void Initialize(SceneData sceneData, IConfig config)
        {
            base.Initialize(sceneData, config);

            // sceneData must not be null here.
            _frameBuffersData = sceneData.FrameBuffers;

            UpdateFrameBuffers();
        }

        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // The non-short-circuit | makes every step run. Buffers are created first so that
                // ApplySize sizes new ones, and before the filter and background steps look for
                // Output.
                RefreshFlags refreshFlags = 
                    RefreshFlags.None | 
                    ApplyFrameBuffers() |
                    ApplySize() |
                    ApplyFilters() |
                    ApplyBackground();

                // Runs last, so the composites see the new buffers, the new sizes and the new
                // settings.
                UpdateComposites();

                return refreshFlags;
            }
        }

        private RefreshFlags ApplyFrameBuffers()
        {
            if (!UpdateFrameBuffers())
            {
                return RefreshFlags.None;
            }

            return RefreshFlags.RestartRender;
        }

        private RefreshFlags ApplySize()
        {
            var changed = false;

            // Without both camera and resolution data, the previous tile and resolution are kept.
            if(_cameraData != null && _resolutionData != null)
            {
                _tile = _cameraData.Tile;
                // The height is scaled and truncated: 1080 with HeightScale 0.5 gives 540.
                _resolution = new Point2(_cameraData.Resolution.X, (int)(_cameraData.Resolution.Y * _resolutionData.HeightScale));

                // Without tiles, the tile covers the whole resolution: 1920x540 gives Max (1919,
                // 539).
                if(!_cameraData.HasTiles)
                {
                    _tile.Min = Point2.Zero;
                    _tile.Max = new Point2(_resolution.X - 1, _resolution.Y - 1);
                }
            }

            foreach (var frameBuffer in _frameBuffers)
            {
                // The |= visits every buffer, and one buffer that changes size is enough to
                // restart the render.
                changed |= frameBuffer.SetSize(Size.X, Size.Y);
            }

            if (!changed)
            {
                return RefreshFlags.None;
            }

            return RefreshFlags.RestartRender;
        }

        private RefreshFlags ApplyFilters()
        {
            if (Output == null)
            {
                return RefreshFlags.None;
            }

            Output.SetFiltersData(_filtersData);

            // Asks for a resolve whenever the output exists, even if the filter settings did not
            // change.
            return RefreshFlags.ResolveFrameBuffer;
        }

        private RefreshFlags ApplyBackground()
        {
            if (_backgroundData == null || _backgroundPrepass == null || Output == null)
            {
                return RefreshFlags.None;
            }

            // The BACKGROUND AOV buffer must exist whenever the prepass and the output exist, or
            // this indexer throws KeyNotFoundException.
            var backgroundAov = _aovs[Aov.BACKGROUND];

            // With a wireframe background the prepass supplies the background and the background
            // AOV is off; any other type reverses this.
            if (_backgroundData.BackgroundType == BackgroundType.Wireframe)
            {
                _backgroundPrepass.SetEnabled(true);
                backgroundAov.SetEnabled(false);
            }
            else
            {
                _backgroundPrepass.SetEnabled(false);
                backgroundAov.SetEnabled(true);
            }

            Output.SetBackgroundData(_backgroundData);

            return RefreshFlags.ResolveFrameBuffer;
        }

        public void Handle(SceneDataChanged message)
        {
            var frameBuffersData = message.Data.FrameBuffers;
            var resolutionData = message.Data.Resolution;

            // Compared before taking the lock, so an event that changes neither setting returns
            // without locking or calling Changed.
            var frameBuffersDataChanged = !frameBuffersData.Equals(_frameBuffersData);
            var resolutionDataChanged = !resolutionData.Equals(_resolutionData);

            if (!frameBuffersDataChanged && !resolutionDataChanged)
            {
                return;
            }

            lock (Lock)
            {
                if (frameBuffersDataChanged)
                {
                    // Stored as a new object built from the message data, not as the message's own
                    // instance.
                    _frameBuffersData = new FrameBuffersData(frameBuffersData);
                }

                if(resolutionDataChanged)
                {
                    _resolutionData = new ResolutionData(resolutionData);
                }

                Changed();
            }
        }

        public void Handle(FiltersDataChanged message)
        {
            lock (Lock)
            {
                // Stored as the message's own instance, and Changed is called even if nothing
                // differs.
                _filtersData = message.Data;
                Changed();
            }
        }

        public void Handle(BackgroundDataChanged message)
        {
            lock (Lock)
            {
                _backgroundData = message.Data;
                Changed();
            }
        }

        public void Handle(CameraDataChanged message)
        {
            lock (Lock)
            {
                // A copy is kept, but Changed is called only when the tile or resolution differs
                // from the current values.
                _cameraData = message.Data.Copy();

                if (_cameraData.Tile != _tile || _cameraData.Resolution != _resolution)
                {
                    Changed();
                }
            }
        }

        /// <summary>
        /// Returns true if any buffer was created. Buffers are only ever added here; a type dropped
        /// from the data keeps its buffer.
        /// </summary>
        private bool UpdateFrameBuffers()
        {
            var changed = false;

            foreach (var fbData in _frameBuffersData.FrameBuffers)
            {
                // Each composite type is created at most once, keyed by its CompositeName.
                switch (fbData.Type)
                {
                    case FrameBufferType.OutputComposite:
                        if (!_composites.ContainsKey(RprOutputFrameBuffer.CompositeName))
                        {
                            AddFrameBuffer(new RprOutputFrameBuffer(Renderer, Config));
                            changed = true;
                        }
                        break;
                    case FrameBufferType.AlphaComposite:
                        if (!_composites.ContainsKey(RprAlphaFrameBuffer.CompositeName))
                        {
                            AddFrameBuffer(new RprAlphaFrameBuffer(Renderer));
                            changed = true;
                        }
                        break;
                    case FrameBufferType.DepthComposite:
                        if (!_composites.ContainsKey(RprDepthFrameBuffer.CompositeName))
                        {
                            AddFrameBuffer(new RprDepthFrameBuffer(Renderer));
                            changed = true;
                        }
                        break;
                    case FrameBufferType.ObjectIdComposite:
                        if (!_composites.ContainsKey(RprObjectIdFrameBuffer.CompositeName))
                        {
                            AddFrameBuffer(new RprObjectIdFrameBuffer(Renderer));
                            changed = true;
                        }
                        break;
                    case FrameBufferType.BackgroundPrepass:
                        // Created directly rather than through AddFrameBuffer, so it stays out of
                        // _aovs and no Changed call is made for it.
                        if (_backgroundPrepass == null)
                        {
                            var aov = GetAovForType(fbData.Type);
                            _backgroundPrepass = new RprAovFrameBuffer(Renderer, aov, fbData.RequiresResolve, fbData.NormalizeOnly);
                            _frameBuffers.Add(_backgroundPrepass);
                            changed = true;
                        }
                        break;
                    default:
                        // Types not listed in GetAovForType map to COLOR, so several such types
                        // share a single COLOR buffer.
                        var type = GetAovForType(fbData.Type);

                        if (!_aovs.ContainsKey(type))
                        {
                            AddFrameBuffer(new RprAovFrameBuffer(Renderer, type, fbData.RequiresResolve, fbData.NormalizeOnly));
                            changed = true;
                        }
                        break;
                }
            }

            return changed;
        }

        private Aov GetAovForType(FrameBufferType type)
        {
            switch(type)
            {
                case FrameBufferType.Color:
                    return Aov.COLOR;
                case FrameBufferType.Opacity:
                    return Aov.OPACITY;
                case FrameBufferType.Depth:
                    return Aov.DEPTH;
                case FrameBufferType.Background:
                    return Aov.BACKGROUND;
                case FrameBufferType.ShadowCatcher:
                    return Aov.SHADOW_CATCHER;
                case FrameBufferType.ReflectionCatcher:
                    return Aov.REFLECTION_CATCHER;
                case FrameBufferType.ShadingNormal:
                    return Aov.SHADING_NORMAL;
                case FrameBufferType.GeometricNormal:
                    return Aov.GEOMETRIC_NORMAL;
                case FrameBufferType.DiffuseAlbedo:
                    return Aov.DIFFUSE_ALBEDO;
                case FrameBufferType.ObjectGroupId:
                    return Aov.OBJECT_GROUP_ID;
                // The prepass renders the COLOR AOV into a buffer of its own.
                case FrameBufferType.BackgroundPrepass:
                    return Aov.COLOR;
                default:
                    return Aov.COLOR;
            }
        }

        private RprAovFrameBuffer GetAovFrameBuffer(Aov aov)
        {
            // Leaves frameBuffer null when the key is missing, so callers get null rather than an
            // exception.
            _aovs.TryGetValue(aov, out RprAovFrameBuffer frameBuffer);
            return frameBuffer;
        }

        private RprCompositeFrameBuffer GetCompositeFrameBuffer(string name)
        {
            // Returns null for an unknown name.
            _composites.TryGetValue(name, out RprCompositeFrameBuffer frameBuffer);
            return frameBuffer;
        }

        private void UpdateComposites()
        {
            foreach (var composite in _composites.Values)
            {
                // Each composite receives the AOV map and the prepass, which may be null.
                composite.Update(_aovs, _backgroundPrepass);
            }
        }
    }
}
