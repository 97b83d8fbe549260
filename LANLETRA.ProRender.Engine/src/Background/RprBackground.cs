/*
 * Tracks background and environment settings from three events, and rebuilds or updates the native
 * lights and images in Apply. Each handler takes Lock, compares the new values with the stored
 * ones, sets _createBackground and/or _createEnvironment, and calls Changed(). Apply runs under
 * the same lock. It creates the background as the override light and image, and it either
 * recreates the environment as the IBL light and image or only updates its brightness and
 * transform. It then copies the current image, brightness, radius, height, rotation and floor
 * flattening to the environment sphere. The four handle properties release the old native object
 * before storing a new one, and images created here are tracked in ImagesCache.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.IO;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Background
{
    public class RprBackground : RprSystem, IEventHandler<SceneDataChanged>, IEventHandler<BackgroundDataChanged>, IEventHandler<CameraDataChanged>
    {
        /// <summary>
        /// Holds the images created through RprBackgroundUtil calls. CleanUpIblImage and
        /// CleanUpIblOverrideImage destroy and remove single entries, and Dispose destroys whatever
        /// is left.
        /// </summary>
        readonly RprObjectList ImagesCache = new RprObjectList();

        /// <summary>
        /// Native handles, where IntPtr.Zero means none. Code outside the cleanup methods writes
        /// them through the properties below, so a replaced handle is released first.
        /// </summary>
        IntPtr _iblLight = IntPtr.Zero;
        IntPtr _iblOverrideLight = IntPtr.Zero;
        IntPtr _iblImage = IntPtr.Zero;
        IntPtr _iblOverrideImage = IntPtr.Zero;

        BackgroundData _backgroundData;
        bool _createBackground;
        bool _createEnvironment;

        /// <summary>
        /// Defaults used until a SceneDataChanged message supplies a resolution.
        /// </summary>
        uint _resolutionHeight = 600;
        float _aspectRatio = 1.0f;

        /// <summary>
        /// Tile bounds as fractions of the whole resolution, computed in Handle(CameraDataChanged).
        /// </summary>
        BoundingRect? _tile = BoundingRect.Zero;
        bool _useTile;

        /// <summary>
        /// Degrees added to the data's environment rotation; it is kept separate so the stored
        /// BackgroundData is never changed by it.
        /// </summary>
        float _environmentRotationOffset;

        RprEnvironmentSphere _envSphere;

        /// <summary>
        /// The four handle properties share one rule. Assigning the handle already held does
        /// nothing. Assigning a different value first runs the matching CleanUp method, so
        /// assigning IntPtr.Zero just releases the current object.
        /// </summary>
        private IntPtr IblLight
        {
            get => _iblLight;
            set { if (_iblLight != value) { CleanUpIblLight(); _iblLight = value; } }
        }

        private IntPtr IblOverrideLight
        {
            get => _iblOverrideLight;
            set { if (_iblOverrideLight != value) { CleanUpIblOverrideLight(); _iblOverrideLight = value; } }
        }

        private IntPtr IblImage
        {
            get => _iblImage;
            set { if (_iblImage != value) { CleanUpIblImage(); _iblImage = value; } }
        }

        private IntPtr IblOverrideImage
        {
            get => _iblOverrideImage;
            set { if (_iblOverrideImage != value) { CleanUpIblOverrideImage(); _iblOverrideImage = value; } }
        }

        public RprBackground(IRprRenderer renderer, IEventAggregator events) : base(renderer, events) { }

        /// <summary>
        /// Handles are released before the cache is cleared, so the two images held here are
        /// removed by DestroyRemove and the remaining cached images by DestroyClear.
        /// </summary>
        public override void Dispose()
        {
            CleanUpResources();
            ImagesCache.DestroyClear();
            _envSphere.Dispose();
            base.Dispose();
        }

        public override void Initialize(SceneData sceneData, IConfig config)
        {
            base.Initialize(sceneData, config);
            // Creates the environment sphere with this system's Context and the renderer's
            // material system.
            _envSphere = new RprEnvironmentSphere(Context, Renderer.Systems.Materials);
        }

        /// <summary>
        /// Returns None until background data has arrived. Otherwise it returns RestartRender even
        /// when nothing was rebuilt, for example when only the rotation offset changed.
        /// </summary>
        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                if (_backgroundData == null)
                {
                    return RefreshFlags.None;
                }

                // The environment is turned by the data's rotation plus the offset.
                var environmentData = _backgroundData;
                // Only a copy gets the offset, so it does not pile up in _backgroundData over
                // repeated applies. For example, a rotation of 30 with an offset of 90 gives the
                // environment 120, while _backgroundData keeps 30.
                if (_environmentRotationOffset != 0f)
                {
                    environmentData = _backgroundData.Copy();
                    environmentData.EnvironmentRotation += _environmentRotationOffset;
                }

                if (_createBackground)
                {
                    // The background uses the data without the offset, because the offset turns
                    // only the environment.
                    CreateBackground(_backgroundData);
                    _createBackground = false;
                }

                // Each flag is cleared after its rebuild, so the next Apply only updates until a
                // handler sets the flag again.
                if (_createEnvironment)
                {
                    CreateEnvironment(environmentData);
                    _createEnvironment = false;
                }
                else
                {
                    // Without a rebuild the existing IBL light is updated in place. Brightness is
                    // taken from the stored data, and the transform from the offset copy.
                    RprBackgroundUtil.UpdateEnvironmentBrightness(IblLight, _backgroundData);
                    RprBackgroundUtil.UpdateEnvironmentTransform(IblLight, environmentData);
                }

                // Runs on every Apply that gets past the null check, which it needs because it
                // reads _backgroundData.
                UpdateEnvironmentSphere();

                return RefreshFlags.RestartRender;
            }
        }

        /// <summary>
        /// Turns the environment by offset degrees on top of the data's rotation (the turntable
        /// animation turns it with the camera); 0 removes the offset.
        /// </summary>
        public void SetEnvironmentRotationOffset(float offset)
        {
            lock (Lock)
            {
                // An unchanged offset returns without calling Changed, so it causes no render
                // restart.
                if (_environmentRotationOffset == offset)
                {
                    return;
                }

                _environmentRotationOffset = offset;
                Changed();
            }
        }

        public void Handle(SceneDataChanged message)
        {
            lock (Lock)
            {
                // A null message, null data or null resolution is ignored.
                ResolutionData data = message?.Data?.Resolution;

                if (data == null)
                {
                    return;
                }

                // For example, 1920 by 1080 gives 1.777….
                var newAspectRatio = (float)data.Width / (float)data.Height;
                // Compared before the fields are overwritten. Image backgrounds depend on the
                // aspect ratio and gradients on the height, so other background types never
                // trigger a rebuild here.
                bool needsUpdate = _backgroundData != null && (
                    (_backgroundData.BackgroundType == BackgroundType.Image && _aspectRatio != newAspectRatio)
                    || (_backgroundData.BackgroundType == BackgroundType.Gradient && _resolutionHeight != data.Height));

                // Stored even when no rebuild is needed, so a later rebuild of another kind uses
                // the current size.
                _resolutionHeight = data.Height;
                _aspectRatio = (float)data.Width / (float)data.Height;

                if (needsUpdate)
                {
                    _createBackground = true;
                    Changed();
                }
            }
        }

        public void Handle(BackgroundDataChanged message)
        {
            lock (Lock)
            {
                // Identical data causes no work and no restart.
                if (message.Data.Equals(_backgroundData))
                {
                    return;
                }

                // Both flags are OR-ed, so a rebuild requested earlier but not yet applied
                // survives. With no previous data, both the background and the environment are
                // built.
                _createBackground |= _backgroundData == null || _backgroundData.CreateBackgroundRequired(message.Data);
                _createEnvironment |= _backgroundData == null || _backgroundData.CreateEnvironmentRequired(message.Data);
                // Stores a copy rather than the message's object.
                _backgroundData = message.Data.Copy();

                Changed();
            }
        }

        public void Handle(CameraDataChanged message)
        {
            lock (Lock)
            {
                Point2 wholeResolution = message.Data.Resolution;
                Point2 tileMin = message.Data.Tile.Min;
                Point2 tileMax = message.Data.Tile.Max;
                int tileWidth = message.Data.Tile.Width;
                int tileHeight = message.Data.Tile.Height;

                // Max is taken as an inclusive pixel, hence the +1. For example, with a width of
                // 1000, tile X from 0 to 499 becomes 0 to 0.5.
                var tile = new BoundingRect(
                    new Vector2((float)tileMin.X / wholeResolution.X, (float)tileMin.Y / wholeResolution.Y),
                    new Vector2((float)(tileMax.X + 1) / wholeResolution.X, (float)(tileMax.Y + 1) / wholeResolution.Y));

                // Nothing changes when the tile flag matches the stored _useTile and the rectangle
                // is equal.
                if (message.Data.HasTiles == _useTile && tile == _tile)
                {
                    return;
                }
                else
                {
                    // Tiling is used only when the camera reports tiles and the tile has a
                    // positive width and height.
                    _useTile = message.Data.HasTiles && tileWidth > 0 && tileHeight > 0;
                    _tile = tile;

                    // This is OR-ed, so a background rebuild requested earlier but not yet
                    // applied is kept; an image background also requests one here.
                    _createBackground |= _backgroundData != null && _backgroundData.BackgroundType == BackgroundType.Image;

                    Changed();
                }
            }
        }

        /// <summary>
        /// Builds the override light and image for the current background type. Each result is
        /// stored through the properties, which release the previous override objects.
        /// </summary>
        private void CreateBackground(BackgroundData data)
        {
            if (data == null)
            {
                return;
            }

            // Set before any util call, so lights the util creates are attached to both the main
            // scene and the prepass scene.
            RprBackgroundUtil.AttachLightToScene = AttachLightToScene;

            switch (data.BackgroundType)
            {
                case BackgroundType.Transparent:
                    // Transparent uses a new default BackgroundData rather than the incoming data.
                    RprBackgroundUtil.EnvironmentLight envLight = RprBackgroundUtil.ApplyBackgroundColor(Context.Ptr, Context.Scene.Ptr, new BackgroundData(), ImagesCache);

                    IblOverrideImage = envLight.Image;
                    IblOverrideLight = envLight.Light;
                    break;
                case BackgroundType.None:
                case BackgroundType.Keep:
                    // None and Keep drop the override light and image, leaving only the
                    // environment light.
                    RprBackgroundUtil.ClearBackgroundImage(Context.Scene.Ptr, ImagesCache);
                    CleanUpIblOverrideLight();
                    break;
                case BackgroundType.Color:
                    RprBackgroundUtil.EnvironmentLight envLightColor = RprBackgroundUtil.ApplyBackgroundColor(Context.Ptr, Context.Scene.Ptr, data, ImagesCache);

                    IblOverrideImage = envLightColor.Image;
                    IblOverrideLight = envLightColor.Light;
                    break;
                case BackgroundType.Gradient:
                    // The gradient reads a static height that must be set before
                    // ApplyBackgroundGradient is called.
                    RprBackgroundUtil.Height = _resolutionHeight;
                    RprBackgroundUtil.EnvironmentLight envLightGradient = RprBackgroundUtil.ApplyBackgroundGradient(Context.Ptr, Context.Scene.Ptr, data, ImagesCache);

                    IblOverrideImage = envLightGradient.Image;
                    IblOverrideLight = envLightGradient.Light;
                    break;
                case BackgroundType.Image:
                    try
                    {
                        // FillBackground passes an aspect of 0. Otherwise the last aspect ratio
                        // from SceneDataChanged is passed.
                        var aspect = data.FillBackground ? 0f : _aspectRatio;
                        RprBackgroundUtil.EnvironmentLight envLightImage = RprBackgroundUtil.ApplyBackgroundImage(
                            Context.Ptr, Context.Scene.Ptr, ImagesCache, data, aspect, false, false, _useTile ? _tile : null);
                        IblOverrideImage = envLightImage.Image;
                        IblOverrideLight = envLightImage.Light;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Unable to apply background image", e, true);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the IBL light and image, trying sources in a fixed order: an existing file path,
        /// then LDR data, HDR data, RGBE data, and finally plain white. Each branch sets both
        /// handles to IntPtr.Zero before creating new ones. That detaches and deletes the old
        /// light, and destroys the old image, before the replacement is made. Environment types
        /// other than Ibl and SingleColor leave the current light unchanged.
        /// </summary>
        private void CreateEnvironment(BackgroundData data)
        {
            if (data == null)
            {
                return;
            }

            switch (data.EnvironmentType)
            {
                case EnvironmentType.Ibl:
                    // A path that is set but has no file falls through to the in-memory image
                    // sources.
                    if (!string.IsNullOrEmpty(data.EnvironmentImagePath) && File.Exists(data.EnvironmentImagePath))
                    {
                        IblLight = IntPtr.Zero;
                        IblImage = IntPtr.Zero;

                        RprBackgroundUtil.EnvironmentLight env = RprBackgroundUtil.ApplyEnvironmentImage(
                            Context.Ptr, Context.Scene.Ptr, IntPtr.Zero, ImagesCache, data, data.EnvironmentImagePath, data.EnvironmentImageFlipY, true);

                        IblLight = env.Light;
                        IblImage = env.Image;
                    }
                    else if (data.EnvironmentImageLdr != null)
                    {
                        IblLight = IntPtr.Zero;
                        IblImage = IntPtr.Zero;

                        RprBackgroundUtil.EnvironmentLight env = RprBackgroundUtil.ApplyEnvironmentImage(
                            Context.Ptr, Context.Scene.Ptr, ImagesCache, data, data.EnvironmentImageLdr, data.EnvironmentImageWidth, 
                            data.EnvironmentImageHeight, data.EnvironmentImageFlipY, true);

                        IblLight = env.Light;
                        IblImage = env.Image;
                    }
                    else if (data.EnvironmentImageHdr != null)
                    {
                        IblLight = IntPtr.Zero;
                        IblImage = IntPtr.Zero;

                        RprBackgroundUtil.EnvironmentLight env = RprBackgroundUtil.ApplyEnvironmentImage(
                            Context.Ptr, Context.Scene.Ptr, ImagesCache, data, data.EnvironmentImageHdr, data.EnvironmentImageWidth,
                            data.EnvironmentImageHeight, data.EnvironmentImageFlipY, true, data.EnvironmentBrightness);

                        IblLight = env.Light;
                        IblImage = env.Image;
                    }
                    else if (data.EnvironmentImageRgbe != null)
                    {
                        IblLight = IntPtr.Zero;
                        IblImage = IntPtr.Zero;

                        RprBackgroundUtil.EnvironmentLight env = RprBackgroundUtil.ApplyEnvironmentImageRgbe(
                            Context.Ptr, Context.Scene.Ptr, ImagesCache, data, data.EnvironmentImageRgbe, data.EnvironmentImageWidth, 
                            data.EnvironmentImageHeight, data.EnvironmentImageFlipY, true);

                        IblLight = env.Light;
                        IblImage = env.Image;
                    }
                    else
                    {
                        // set default color to white
                        IblLight = IntPtr.Zero;
                        IblImage = IntPtr.Zero;

                        RprBackgroundUtil.EnvironmentLight env = RprBackgroundUtil.ApplyColorEnvLight(Context.Ptr, Context.Scene.Ptr, Color.White, data, ImagesCache);
                        IblLight = env.Light;
                        IblImage = env.Image;
                    }
                    break;
                case EnvironmentType.SingleColor:

                    IblLight = IntPtr.Zero;
                    IblImage = IntPtr.Zero;

                    RprBackgroundUtil.EnvironmentLight envColor = RprBackgroundUtil.ApplyColorEnvLight(Context.Ptr, Context.Scene.Ptr, data.EnvironmentColor, data, ImagesCache);

                    IblLight = envColor.Light;
                    IblImage = envColor.Image;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Passed to RprBackgroundUtil as its attach callback. Whenever a prepass scene exists,
        /// each created light is added to it as well as to the given scene.
        /// </summary>
        private void AttachLightToScene(IntPtr scene, IntPtr light)
        {
            SceneAttachLight(scene, light);

            if (Context.PrepassScene != null)
            {
                SceneAttachLight(Context.PrepassScene.Ptr, light);
            }
        }

        /// <summary>
        /// Mirrors AttachLightToScene, removing the light from the renderer's main scene and, when
        /// present, the prepass scene.
        /// </summary>
        private void DetachLightFromScene(IntPtr light)
        {
            SceneDetachLight(Renderer.Context.Scene.Ptr, light);

            if (Context.PrepassScene != null)
            {
                SceneDetachLight(Renderer.Context.PrepassScene.Ptr, light);
            }
        }

        private void UpdateEnvironmentSphere()
        {
            _envSphere.SetImage(IblImage);
            _envSphere.SetBrightness(_backgroundData.EnvironmentBrightness);
            _envSphere.SetRadius(_backgroundData.EnvironmentRadius);
            _envSphere.SetHeight(_backgroundData.EnvironmentHeight);
            // Uses the same sum of data rotation and offset that Apply gives the IBL light.
            _envSphere.SetRotation(_backgroundData.EnvironmentRotation + _environmentRotationOffset);
            _envSphere.SetFlattenFloor(_backgroundData.EnvironmentFlatten);
        }

        /// <summary>
        /// Lights are released before images; each light cleanup first unbinds its image.
        /// </summary>
        private void CleanUpResources()
        {
            CleanUpIblLight();
            CleanUpIblOverrideLight();
            CleanUpIblImage();
            CleanUpIblOverrideImage();
        }

        private void CleanUpIblLight()
        {
            if (_iblLight != IntPtr.Zero)
            {
                // The image is unbound before the light is detached and deleted. The image is
                // owned by ImagesCache and is released separately.
                EnvironmentLightSetImage(_iblLight, IntPtr.Zero);
                DetachLightFromScene(_iblLight);
                ObjectDelete(ref _iblLight);
            }
        }

        private void CleanUpIblOverrideLight()
        {
            if (_iblOverrideLight != IntPtr.Zero)
            {
                EnvironmentLightSetImage(_iblOverrideLight, IntPtr.Zero);
                DetachLightFromScene(_iblOverrideLight);
                ObjectDelete(ref _iblOverrideLight);
            }
        }

        private void CleanUpIblImage()
        {
            if (_iblImage != IntPtr.Zero)
            {
                // Destroys the image, removes it from the cache, then clears the field.
                ImagesCache.DestroyRemove(_iblImage);
                _iblImage = IntPtr.Zero;
            }
        }

        private void CleanUpIblOverrideImage()
        {
            if (_iblOverrideImage != IntPtr.Zero)
            {
                ImagesCache.DestroyRemove(_iblOverrideImage);
                _iblOverrideImage = IntPtr.Zero;
            }
        }
    }
}
