/*
 * Keeps one cache of render materials per kind, keyed by material data ID, plus a shared list of
 * every material created here. The Get methods either refresh and return a cached material or
 * create one, register it and return it. The event handlers run under Lock: each stores the new
 * scene state (decals, cameras, lights, environment brightness, emissive multiplier), sets a dirty
 * flag and calls Changed. Apply later turns each dirty flag into updates pushed to the registered
 * materials and combines the refresh flags they return. AxF materials also receive the camera
 * position and sorted light data, and RprMaterialSystem wraps the native material system together
 * with an extension context created from it.
 */
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Lights;
using LANLETRA.ProRender.Engine.Materials.Axf;
using LANLETRA.ProRender.Engine.Materials.Decals;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Materials.Xml;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.Materials
{
    public class RprMaterials : RprSystem,
        IEventHandler<DecalsDataChanged>,
        IEventHandler<ModelDataChanged>,
        IEventHandler<RprCameraChanged>,
        IEventHandler<RprActiveCameraChanged>,
        IEventHandler<RprLightsChanged>,
        IEventHandler<BackgroundDataChanged>,
        IEventHandler<LightingDataChanged>,
        IRprMaterials
    {
        /// <summary>
        /// Both uber materials and standard materials are cached by data ID, so repeated requests
        /// for one ID return the same instance.
        /// </summary>
        private Dictionary<string, RprUberMaterial> _uberMaterials;
        private Dictionary<string, RprStandardMaterial> _standardMaterials;
        /// <summary>
        /// Holds both plain XML and AxF materials, so an ID already used by a plain XML material
        /// makes GetAxfMaterial log an error and return null.
        /// </summary>
        private Dictionary<string, RprXmlMaterial> _xmlMaterials;
        /// <summary>
        /// Maps an AxF file path to its XML text, so a second AxF material from the same file is
        /// built from this text instead of being loaded again.
        /// </summary>
        private Dictionary<string, string> _axfMaterialsData;

        /// <summary>
        /// Holds every material created here, including decal materials, which are in no
        /// dictionary; the Apply steps and Dispose walk this list.
        /// </summary>
        private List<RprMaterial> _materials;
        private RprDecals _decals;

        /// <summary>
        /// The dirty flags are set by the handlers under Lock and cleared by the matching Apply
        /// step.
        /// </summary>
        private bool _decalsChanged;
        private bool _cameraChanged;
        private bool _lightsChanged;

        /// <summary>
        /// Stays null until the first RprActiveCameraChanged arrives, and until then camera updates
        /// are held back.
        /// </summary>
        private RprCameras _cameras;
        private LightsData _sceneLights;
        /// <summary>
        /// Finds light sources in the environment image; its lights are merged with _sceneLights by
        /// SortLights.
        /// </summary>
        private RprLightSourceDetector _lightSourceDetector;

        /// <summary>
        /// Starts at 1.0, and the handlers flag a change only when a new value differs from the
        /// stored one.
        /// </summary>
        private float _environmentBrightness = 1.0f;
        private bool _environmentBrightnessChanged;

        private float _emissiveMultiplier = 1.0f;
        private bool _emissiveMultiplierChanged;

        public RprMaterialSystem System { get; private set; }

        public RprMaterials(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
            // The material system is created first because every material constructor here takes
            // it.
            System = new RprMaterialSystem(Context);
            _uberMaterials = new Dictionary<string, RprUberMaterial>();
            _standardMaterials = new Dictionary<string, RprStandardMaterial>();
            _xmlMaterials = new Dictionary<string, RprXmlMaterial>();
            _axfMaterialsData = new Dictionary<string, string>();
            _materials = new List<RprMaterial>();
            _decals = new RprDecals(this, events);
            _lightSourceDetector = new RprLightSourceDetector();
        }

        /// <summary>
        /// Disposes every registered material before the material system they were built on, then
        /// disposes the base.
        /// </summary>
        public override void Dispose()
        {
            foreach (var mat in _materials)
            {
                mat.Dispose();
            }

            _uberMaterials.Clear();
            _standardMaterials.Clear();
            _materials.Clear();
            _axfMaterialsData.Clear();
            System.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Returns null and logs an error for a null or empty ID. On a cache hit the same instance
        /// is reused, and its UV source and data are overwritten, so a null uvSource replaces an
        /// earlier one. For example, two calls with ID "A" return one object carrying the second
        /// call's data.
        /// </summary>
        public RprUberMaterial GetUberMaterial(MaterialData data, RprValue uvSource = null)
        {
            if (string.IsNullOrEmpty(data.Id))
            {
                Log.Error("Material data ID is null or empty", true);
                return null;
            }

            if (_uberMaterials.TryGetValue(data.Id, out RprUberMaterial mat))
            {
                mat.SetUvSource(uvSource);
                mat.SetFromData(data);
                return mat;
            }

            // A new material goes into both the dictionary and _materials, so it receives later
            // Apply updates.
            mat = new RprUberMaterial(System, Renderer.Systems.Images, data, uvSource);
            _uberMaterials.Add(data.Id, mat);
            _materials.Add(mat);
            return mat;
        }

        public RprStandardMaterial GetStandardMaterial(MaterialData data, RprValue uvSource = null)
        {
            if (string.IsNullOrEmpty(data.Id))
            {
                Log.Error("Material data ID is null or empty", true);
                return null;
            }

            if (_standardMaterials.TryGetValue(data.Id, out RprStandardMaterial mat))
            {
                mat.SetUvSource(uvSource);
                mat.SetFromData(data);
                return mat;
            }

            mat = new RprStandardMaterial(System, Renderer.Systems.Images, data, uvSource);
            _standardMaterials.Add(data.Id, mat);
            _materials.Add(mat);
            return mat;
        }

        public RprXmlMaterial GetXmlMaterial(MaterialData data, RprValue uvSource = null)
        {
            if (string.IsNullOrEmpty(data.Id))
            {
                Log.Error("Material data ID is null or empty", true);
                return null;
            }

            if (_xmlMaterials.TryGetValue(data.Id, out RprXmlMaterial mat))
            {
                mat.SetUvSource(uvSource);
                mat.SetFromData(data);
                return mat;
            }

            mat = new RprXmlMaterial(System, Renderer.Systems.Images, data, uvSource);
            // Gives the new material the current brightness at once, since
            // ApplyEnvironmentBrightness only runs when the value changes and would not reach a
            // material made after that change.
            mat.SetEnvironmentBrightness(_environmentBrightness);
            _xmlMaterials.Add(data.Id, mat);
            _materials.Add(mat);
            return mat;
        }

        /// <summary>
        /// Refreshes a cached AxF material or builds a new one. A new material is given the current
        /// brightness, the camera position once cameras are known, and the current sorted lights,
        /// so it matches materials already updated by Apply.
        /// </summary>
        public RprAxfMaterial GetAxfMaterial(MaterialData data, RprValue uvSource = null)
        {
            if (string.IsNullOrEmpty(data.Id))
            {
                Log.Error("Material data ID is null or empty", true);
                return null;
            }

            RprAxfMaterial mat;

            if (_xmlMaterials.TryGetValue(data.Id, out RprXmlMaterial xmlMaterial))
            {
                if (xmlMaterial is RprAxfMaterial)
                {
                    mat = xmlMaterial as RprAxfMaterial;
                    mat.SetUvSource(uvSource);
                    mat.SetFromData(data);
                }
                else
                {
                    Log.Error("XML material is not of AxF type!", true);
                    mat = null;
                }
            }
            else
            {
                // Keyed by file path and not by ID, so two IDs pointing at one AxF file share the
                // loaded XML text.
                if (_axfMaterialsData.TryGetValue(data.FilePath, out string xml))
                {
                    mat = new RprAxfMaterial(System, Renderer.Systems.Images, xml, data, uvSource);
                }
                else
                {
                    mat = new RprAxfMaterial(System, Renderer.Systems.Images, data, uvSource);
                    // The first material loaded from a file stores its XML for later materials
                    // from the same path.
                    _axfMaterialsData.Add(data.FilePath, mat.Xml);
                }

                _xmlMaterials.Add(data.Id, mat);
                _materials.Add(mat);
                mat.SetEnvironmentBrightness(_environmentBrightness);

                if (_cameras != null)
                {
                    mat.SetCameraPosition(_cameras.ActiveCamera.Position);
                }

                // Uses the same inputs and threshold as ApplyLightsData, so a new material gets
                // the same lights as the existing ones.
                LightsData sortedLightsData = RprLightsChanged.SortLights(_sceneLights, _lightSourceDetector.Lights, 0.03f);

                if (sortedLightsData != null)
                {
                    ApplyLightsData(mat, sortedLightsData);
                }
            }

            return mat;
        }

        /// <summary>
        /// No ID cache is involved, so every call makes a new decal material; it is still added to
        /// _materials for disposal and updates.
        /// </summary>
        public RprDecalMaterial CreateDecalMaterial()
        {
            var mat = new RprDecalMaterial(System, this, Renderer.Systems.Images);
            _materials.Add(mat);
            return mat;
        }

        /// <summary>
        /// Picks the builder. When a file is present with a known file type, AxF goes to
        /// GetAxfMaterial and any other file type gives null. Without a file, or with FileType
        /// None, an XML template selects GetXmlMaterial and everything else GetUberMaterial;
        /// standard materials are never chosen here.
        /// </summary>
        public RprMaterial GetMaterial(MaterialData data, RprValue uvSource = null)
        {
            if (data.HasFile && data.FileType != MaterialFileType.None)
            {
                if (data.FileType == MaterialFileType.AxF)
                    return GetAxfMaterial(data, uvSource);
                return null;
            }
            if (data.HasXmlTemplate)
                return GetXmlMaterial(data, uvSource);
            return GetUberMaterial(data, uvSource);
        }

        /// <summary>
        /// Gets the material without a UV source, then lets the decal system apply decals for this
        /// shape, so the returned object can differ from the cached one.
        /// </summary>
        public RprMaterial GetMaterial(MaterialData data, RprShape shape)
        {
            var mat = GetMaterial(data);
            return _decals.ApplyDecals(shape, mat);
        }

        public void UpdateDecals(string groupId)
        {
            _decals.Update(groupId);
        }

        public override void Initialize(SceneData sceneData, IConfig config)
        {
            // Decals get the scene's initial data here, and the minimum roughness is stored on the
            // material system.
            base.Initialize(sceneData, config);
            _decals.SetData(sceneData.Decals);
            System.SetMinRefractionRoughness(sceneData.Render.MinMaterialRoughness);
        }

        /// <summary>
        /// Runs all five steps under Lock so no handler changes state midway. Each step clears its
        /// own flag, and the results are combined with OR, so any single restart request restarts
        /// the render.
        /// </summary>
        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                return RefreshFlags.None | ApplyDecals() | ApplyCameraData() | ApplyLightsData() | ApplyEnvironmentBrightness() | ApplyEmissiveMultiplier();
            }
        }

        public void Handle(DecalsDataChanged message)
        {
            lock (Lock)
            {
                // Decal data is replaced on every message, with no check for equality.
                _decals.SetData(message.DecalsData);
                _decalsChanged = true;
                Changed();
            }
        }

        public void Handle(ModelDataChanged message)
        {
            lock (Lock)
            {

                // A model change marks decals dirty only when SetModelData reports that it
                // matters.
                if (!_decals.SetModelData(message.Data))
                    return;
                _decalsChanged = true;
                Changed();
            }
        }

        public void Handle(RprActiveCameraChanged message)
        {
            lock (Lock)
            {
                // Stores the new camera set; a plain RprCameraChanged only raises the flag and
                // reuses the stored set.
                _cameras = message.Cameras;
                _cameraChanged = true;
                Changed();
            }
        }

        public void Handle(RprCameraChanged message)
        {
            lock (Lock)
            {
                _cameraChanged = true;
                Changed();
            }
        }

        public void Handle(RprLightsChanged message)
        {
            lock (Lock)
            {
                // Stores only the scene lights; they are merged with the detected environment
                // lights when Apply sorts them.
                _sceneLights = message.SceneLights;
                _lightsChanged = true;
                Changed();
            }
        }

        public void Handle(BackgroundDataChanged message)
        {
            lock (Lock)
            {
                var data = message.Data;

                // An exact float comparison, so only a differing value triggers a brightness
                // update.
                if (_environmentBrightness != data.EnvironmentBrightness)
                {
                    _environmentBrightness = data.EnvironmentBrightness;
                    _environmentBrightnessChanged = true;
                    Changed();
                }

                // Any defined environment type returns here, so the detector keeps its previous
                // lights and no light update is flagged.
                if (data.EnvironmentType != EnvironmentType.Undefined)
                    return;

                // The detector sees only three quarters of the brightness, while materials receive
                // the full value through ApplyEnvironmentBrightness.
                _lightSourceDetector.EnvBrightness = data.EnvironmentBrightness * 0.75f;
                _lightSourceDetector.EnvRadius = data.EnvironmentRadius;

                var w = data.EnvironmentImageWidth;
                var h = data.EnvironmentImageHeight;
                // The detector gets the inverse of the image's FlipY setting.
                var flip = !data.EnvironmentImageFlipY;

                // Image formats are tried in order HDR, LDR, RGBE; with no image the detector is
                // not run and the lights stay unflagged.
                if (data.EnvironmentImageHdr != null)
                {
                    _lightSourceDetector.ComputeLights(w, h, data.EnvironmentImageHdr, flip);
                }
                else if (data.EnvironmentImageLdr != null)
                {
                    _lightSourceDetector.ComputeLights(w, h, data.EnvironmentImageLdr, flip);
                }
                else if (data.EnvironmentImageRgbe != null)
                {
                    _lightSourceDetector.ComputeLightsRgbe(w, h, data.EnvironmentImageRgbe, flip);
                }
                else
                    return;

                _lightsChanged = true;
                Changed();
            }
        }

        public void Handle(LightingDataChanged message)
        {
            lock (Lock)
            {
                // Converted to float before the exact comparison with the stored value.
                var multiplier = (float)message.Data.EmissiveMultiplier;

                if (_emissiveMultiplier != multiplier)
                {
                    _emissiveMultiplier = multiplier;
                    _emissiveMultiplierChanged = true;
                    Changed();
                }
            }
        }

        /// <summary>
        /// New materials take the multiplier from the material system; the emissive ones already
        /// made apply their emission again.
        /// </summary>
        private RefreshFlags ApplyEmissiveMultiplier()
        {
            if (!_emissiveMultiplierChanged)
                return RefreshFlags.None;

            System.EmissiveMultiplier = _emissiveMultiplier;

            foreach (var mat in _materials)
            {
                // Materials with no data, or with data that has no emission, are left alone.
                if (mat.Data != null && mat.Data.HasEmission)
                    mat.ApplyEmissiveMultiplier();
            }

            _emissiveMultiplierChanged = false;

            return RefreshFlags.RestartRender | RefreshFlags.StartInteractiveMode;
        }

        private RefreshFlags ApplyEnvironmentBrightness()
        {
            if (!_environmentBrightnessChanged)
                return RefreshFlags.None;

            // Every registered material is updated, including XML and AxF materials that already
            // got the brightness when they were created.
            foreach (var mat in _materials)
            {
                mat.SetEnvironmentBrightness(_environmentBrightness);
            }

            _environmentBrightnessChanged = false;

            return RefreshFlags.RestartRender | RefreshFlags.StartInteractiveMode;
        }

        private RefreshFlags ApplyCameraData()
        {
            // While _cameras is null the flag stays set, so a camera change that arrives first is
            // applied once an active camera set exists.
            if (_cameras == null || !_cameraChanged)
                return RefreshFlags.None;

            foreach (var mat in _materials)
            {
                // Only AxF materials use the camera position.
                if (mat is RprAxfMaterial)
                    (mat as RprAxfMaterial).SetCameraPosition(_cameras.ActiveCamera.Position);
            }

            _cameraChanged = false;

            return RefreshFlags.RestartRender | RefreshFlags.StartInteractiveMode;
        }

        private RefreshFlags ApplyLightsData()
        {
            if (!_lightsChanged)
                return RefreshFlags.None;

            LightsData lightsData = RprLightsChanged.SortLights(_sceneLights, _lightSourceDetector.Lights, 0.03f);

            // When sorting yields nothing, the flag is cleared and materials keep their previous
            // lights.
            if (lightsData == null)
            {
                _lightsChanged = false;
                return RefreshFlags.None;
            }

            foreach (var mat in _materials)
            {
                ApplyLightsData(mat, lightsData);
            }

            _lightsChanged = false;

            return RefreshFlags.RestartRender | RefreshFlags.StartInteractiveMode;
        }

        /// <summary>
        /// Only AxF materials are changed. The first min(light count, slots) slots get a position
        /// and intensity, and the remaining slots are set to zero so lights from an earlier update
        /// go dark. For example, with 3 slots, 5 lights fill slots 0 to 2, and 1 light fills slot 0
        /// and zeroes slots 1 and 2.
        /// </summary>
        private static void ApplyLightsData(RprMaterial material, LightsData lightsData)
        {
            if (material is RprAxfMaterial)
            {
                RprAxfMaterial axfMaterial = material as RprAxfMaterial;
                int lightsCount = Math.Min(lightsData.Lights.Count, axfMaterial.LightsCount);

                for (int i = 0; i < lightsCount; i++)
                {
                    LightData lightData = lightsData.Lights[i];

                    Vector3 position = GetPosition(lightData);
                    axfMaterial.SetLightPosition(i, position);

                    // The intensity is divided by pi, capped at 1, then halved, so a light of 2*pi
                    // gives 0.5 and one of pi/2 gives 0.25.
                    float intensity = 0.5f * Math.Min(1.0f, lightData.Intensity / (float)Math.PI);
                    axfMaterial.SetLightIntensity(i, intensity);
                }

                for (int i = lightsCount; i < axfMaterial.LightsCount; i++)
                {
                    axfMaterial.SetLightIntensity(i, 0.0f);
                }
            }
        }

        /// <summary>
        /// A directional light becomes a far point: its transformed +Z vector, or its Direction,
        /// scaled by 100000, so Direction (0,1,0) gives (0,100000,0). Other lights use the
        /// transformed origin or their Position.
        /// </summary>
        private static Vector3 GetPosition(LightData light)
        {
            Vector3 position;

            if (light.Transform != null)
            {
                if (light.Type == LightType.Directional)
                {
                    position = light.Transform.TransformVector(new Vector3(0, 0, 1));
                    position *= 100000;
                }
                else
                {
                    position = light.Transform.TransformPoint(Vector3.Zero);
                }
            }
            else
            {
                if (light.Type == LightType.Directional)
                {
                    position = light.Direction;
                    position *= 100000;
                }
                else
                {
                    position = light.Position;
                }
            }

            return position;
        }

        private RefreshFlags ApplyDecals()
        {
            if (!_decalsChanged)
                return RefreshFlags.None;
            // The flag is cleared before Update, so a failed update is not retried until the next
            // decal change.
            _decalsChanged = false;
            if (_decals.Update(null))
                return RefreshFlags.RestartRender | RefreshFlags.StartInteractiveMode;
            return RefreshFlags.None;
        }
    }

    /// <summary>
    /// Creates the native material system into the base pointer, then creates an extension context
    /// from that pointer; Dispose deletes the extension context before the base disposal runs.
    /// </summary>
    public class RprMaterialSystem : RprObject
    {

        private IntPtr _xPtr;

        public virtual System.IntPtr XPtr => _xPtr;

        /// <summary>
        /// Only stored here; it is set from the scene's render settings in RprMaterials.Initialize.
        /// </summary>
        public float MinRoughness { get; private set; }

        /// <summary>
        /// The lighting's emissive multiplier, which scales the emission of every material.
        /// </summary>
        public float EmissiveMultiplier { get; set; } = 1.0f;

        public IRprContext Context { get; }

        public RprMaterialSystem(IRprContext context)
        {
            Context = context;
            Rpr.ContextCreateMaterialSystem(context.Ptr, 0, out _ptr);
            Rprx.CreateContext(Ptr, 0, out _xPtr);
        }

        public override void Dispose()
        {
            Rprx.DeleteContext(_xPtr);
            base.Dispose();
        }

        public void SetMinRefractionRoughness(float minRefractionRoughness)
        {
            MinRoughness = minRefractionRoughness;
        }
    }
}
