using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Engine.Cameras;

namespace LANLETRA.ProRender.Engine.Floor
{
    /// <summary>
    /// This class creates and manages floor planes.
    /// </summary>
    public class RprFloor : RprSystem,
                            IEventHandler<FloorDataChanged>,
                            IEventHandler<FloorSceneDataChanged>,
                            IEventHandler<RprCameraChanged>
    {
        #region Constants and Fields

        /// <summary>
        /// The distance the floor planes are moved down in the Y coordinate. This is done to "hide" it.
        /// </summary>
        private const float HideOffset = 1000000.0f;

        /// <summary>
        /// The shadow plane.
        /// </summary>
        private RprFloorShadow _shadowPlane;

        /// <summary>
        /// The reflection plane.
        /// </summary>
        private RprFloorReflection _reflectionPlane;

        /// <summary>
        /// The floor data.
        /// </summary>
        private FloorData _floorData;

        /// <summary>
        /// The floor scene data.
        /// </summary>
        private FloorSceneData _floorSceneData;

        /// <summary>
        /// Flag to hide the floor.
        /// </summary>
        private bool _hide;

        /// <summary>
        /// Flag to indicate whether the floor is currently visible.
        /// </summary>
        private bool _isVisible;

        /// <summary>
        /// Flag to indicate whether the floor data has changed.
        /// </summary>
        private bool _floorDataChanged;

        /// <summary>
        /// Flag to indicate whether the visibility has changed
        /// </summary>
        private bool _visibilityChanged;

        /// <summary>
        /// Flag to indicate whether the floor visibility has been set at least once.
        /// </summary>
        private bool _visibilityInitialized;

        /// <summary>
        /// Flag to track whether the floor scene data has changed.
        /// </summary>
        private bool _floorSceneDataChanged;

        #endregion

        #region Constructor, Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RprFloor"/> class.
        /// </summary>
        /// <param name="renderer">
        /// Reference to the render engine.
        /// </param>
        /// <param name="events">
        /// Reference to the event aggregator.
        /// </param>
        public RprFloor(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            DeleteFloorPlanes();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialize the object from the scene data.
        /// </summary>
        /// <param name="sceneData">
        /// The scene data.
        /// </param>
        /// <param name="config">
        /// The config.
        /// </param>
        public override void Initialize(SceneData sceneData, IConfig config)
        {
            base.Initialize(sceneData, config);

            _floorSceneData = sceneData.Floor;
            // This makes the first apply push the scene settings to the planes and frame buffers.
            _floorSceneDataChanged = true;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Applies the changed settings.
        /// </summary>
        /// <returns>
        /// The RefreshFlags.
        /// </returns>
        protected override RefreshFlags Apply()
        {
            var refresh = RefreshFlags.None;

            lock (Lock)
            {
                if (_floorDataChanged)
                {
                    // Planes are rebuilt only here and not in the handlers, so a burst of changes
                    // leads to one rebuild on the next apply.
                    CreateFloorPlanes();
                    _floorDataChanged = false;
                    // New planes start from their defaults, so the scene settings and the hidden
                    // state are applied to them again below.
                    _floorSceneDataChanged = true;
                    _visibilityChanged = true;
                    _visibilityInitialized = false;

                    refresh = RefreshFlags.RestartRender;
                }

                if (_floorSceneDataChanged)
                {
                    // The planes must take the new scene data before the opacity is read, so the
                    // frame buffers get factors from the current settings.
                    _shadowPlane?.Update(_floorSceneData);
                    _reflectionPlane?.Update(_floorSceneData);
                    _floorSceneDataChanged = false;
                    var opacity = _shadowPlane?.Opacity ?? 0.0f;
                    // With opacity 0.5, shadow intensity is multiplied by 2 and reflection
                    // intensity by 1 / 0.5 * 2 = 4. With no shadow plane the opacity counts as 0,
                    // and both factors stay 1.
                    var shadowFactor = opacity > 0 ? 1.0f / opacity : 1.0f;
                    // The range check keeps opacity 1 from dividing by zero; at 0 or 1 the
                    // reflection factor is 1.
                    var reflectionFactor = (opacity > 0 && opacity < 1) ? 1.0f / (1.0f - opacity) * 2.0f : 1.0f;
                    Renderer.Systems.FrameBuffers.UpdateFloor((float)_floorSceneData.ShadowIntensity * shadowFactor,  (float)_floorSceneData.ReflectionIntensity * reflectionFactor);

                    refresh = RefreshFlags.RestartRender;
                }

                if (_visibilityChanged)
                {
                    // The visibility is applied here under the lock, after any rebuild in this
                    // same pass.
                    SetFloorVisible(!_hide);
                    _visibilityChanged = false;
                }
            }

            return refresh;
        }
        /// <inheritdoc />
        public void Handle(FloorDataChanged message)
        {
            lock (Lock)
            {
                // Receiving the same floor data again does nothing and requests no render restart.
                if (_floorData == message.Data)
                {
                    return;
                }

                if (_floorData == null && message.Data != null)
                {
                    // Only the first floor data decides the initial hiding, from whether the
                    // active camera is below the floor origin.
                    _hide = Renderer.Systems.Cameras.ActiveCamera.Position.Y < message.Data.Origin.Y;
                    _visibilityChanged = true;
                }

                _floorData = message.Data;
                _floorDataChanged = true;

                Changed();
            }
        }

        /// <inheritdoc />
        public void Handle(FloorSceneDataChanged message)
        {
            lock (Lock)
            {
                // Equal scene data is ignored, so no restart is requested.
                if (_floorSceneData.Equals(message.Data))
                {
                    return;
                }

                _floorSceneData = message.Data;
                _floorSceneDataChanged = true;

                Changed();
            }
        }

        /// <inheritdoc />
        public void Handle(RprCameraChanged message)
        {
            // Until floor data exists there is no origin to compare the camera with.
            if (_floorData == null)
            {
                return;
            }

            var camera = message.Camera;

            // Once hidden, any camera movement or a position at or above the origin shows the
            // floor again. Hiding only happens while the camera rests below the floor.
            if (_hide)
            {
                if (camera.Moving || camera.Position.Y >= _floorData.Origin.Y)
                {
                    _hide = false;
                    _visibilityChanged = true;

                    Changed();
                }
            }
            else if (!camera.Moving)
            {
                if (camera.Position.Y < _floorData.Origin.Y)
                {
                    _hide = true;
                    _visibilityChanged = true;

                    Changed();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sets the floor visibility.
        /// </summary>
        /// <param name="visible">
        /// The visible.
        /// </param>
        private void SetFloorVisible(bool visible)
        {
            // Without the initialized flag the first call to hide would be skipped, because the
            // visible flag starts out false.
            if (_isVisible == visible && _visibilityInitialized)
            {
                return;
            }

            // The planes are moved far down instead of being deleted, so showing them again needs
            // no rebuild.
            SetFloorTransform(visible ? Matrix.Identity : Matrix.Translation(0.0f, -HideOffset, 0.0f));

            _isVisible = visible;
            _visibilityInitialized = true;
        }

        /// <summary>
        /// Sets the floor transform.
        /// </summary>
        /// <param name="transform">
        /// The transform.
        /// </param>
        private void SetFloorTransform(Matrix transform)
        {
            if (_shadowPlane != null)
            {
                _shadowPlane.SetTransform(transform);
            }

            if (_reflectionPlane != null)
            {
                _reflectionPlane.SetTransform(transform);
            }
        }

        /// <summary>
        /// Creates the floor planes.
        /// </summary>
        private void CreateFloorPlanes()
        {
            // Old planes are always disposed first. When either data object is null, no planes
            // exist afterwards.
            DeleteFloorPlanes();

            if (_floorData == null || _floorSceneData == null)
            {
                return;
            }

            CreateShadowPlane();
            CreateReflectionPlane();
        }

        /// <summary>
        /// Deletes the floor planes.
        /// </summary>
        private void DeleteFloorPlanes()
        {
            if (_shadowPlane != null)
            {
                _shadowPlane.Dispose();
            }

            if (_reflectionPlane != null)
            {
                _reflectionPlane.Dispose();
            }

            // The references are cleared so a later delete or dispose does not dispose the planes
            // a second time.
            _shadowPlane = null;
            _reflectionPlane = null;
        }

        /// <summary>
        /// Creates the shadow plane.
        /// </summary>
        private void CreateShadowPlane()
        {
            // Without a shadow plane the apply step treats opacity as 0.
            if (Context.IsUsingCpu || !_floorData.HasShadow)
            {
                return;
            }

            _shadowPlane = new RprFloorShadow(Context, Renderer.Systems.Materials, _floorData, _floorSceneData);
        }

        /// <summary>
        /// Creates the reflection plane.
        /// </summary>
        private void CreateReflectionPlane()
        {
            if (!_floorData.HasReflection)
            {
                return;
            }

            _reflectionPlane = new RprFloorReflection(Context, Renderer.Systems.Materials, _floorData, _floorSceneData);
        }
        #endregion
    }
}
