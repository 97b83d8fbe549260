/*
 * Pushes scene quality, render and clipping settings into the renderer context as named
 * parameters. Initialize takes quality and render data from the scene and calls Changed; Apply
 * writes texture compression, maximum recursion, ray epsilon and the clipping plane, then asks for
 * a render restart. The two event handlers store new quality or clipping data and call Changed
 * when it differs. SetInteractive overrides only the recursion depth, and clipping data arrives
 * only through its event.
 */
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprCore : RprSystem,
        IEventHandler<QualityDataChanged>,
        IEventHandler<ClippingDataChanged>, IEventHandler

    {
        /// <summary>
        /// Set by Initialize and by quality events; SetInteractive and Apply dereference it, so
        /// Initialize must run before either.
        /// </summary>
        private QualityData _qualityData;
        /// <summary>
        /// Stays null until the first ClippingDataChanged event; Apply treats null or an empty
        /// plane list as no clipping.
        /// </summary>
        private ClippingData _clippingData;
        private RenderData _renderData;
        

        public RprCore(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
        }

        /// <summary>
        /// Upper limit on bounces while interactive, so each pass finishes sooner.
        /// </summary>
        private const uint InteractiveRayBounces = 8;
        private const string MaxRecursion = "maxRecursion";
        private const string AaSamples = "aasamples";
        private const string TextureCompression = "texturecompression";
        private const string RayEpsilon = "raycastepsilon";
        private const string ClippingPlane = "clippingplane";

        public void SetInteractive(bool interactive)
        {
            //> the number of maximum bounces to take in the renderer. 
            //This value will have a material influence over how many passes are needed, because each pass will only gather 
            //insofar as the number of bounces simulated in each pass allows.
            if (interactive)
            {
                // Takes the smaller value: with 16 configured bounces this sends 8, with 3 it
                // sends 3.
                Rpr.ContextSetParameter1u(Context.Ptr, MaxRecursion, Math.Min(InteractiveRayBounces, _qualityData.MaxRayBounces));
            }
            else
            {
                Rpr.ContextSetParameter1u(Context.Ptr, MaxRecursion, _qualityData.MaxRayBounces);
            }
        }

        public override void Initialize(SceneData sceneData, IConfig config)
        {
            base.Initialize(sceneData, config);

            _qualityData = sceneData.Quality;
            _renderData = sceneData.Render;

            Changed();
        }

        #region RprSystem overrides

        protected override RefreshFlags Apply()
        {
            //> Turn on/off data compresion in the engine
            Rpr.ContextSetParameter1u(Context.Ptr, TextureCompression, (uint)(_renderData.TextureCompressionEnabled ? 1 : 0));



            //> the number of maximum bounces to take in the renderer. 

            Rpr.ContextSetParameter1u(Context.Ptr, MaxRecursion, _qualityData.MaxRayBounces);
            Rpr.ContextSetParameter1f(Context.Ptr, RayEpsilon, _qualityData.RayEpsilon);

            // Taking the first clipping plane only
            if (_clippingData != null && _clippingData.Planes.Count > 0)
            {
                // Only the first plane is sent; any further planes are ignored.
                ClippingPlaneData cpd = _clippingData.Planes[0];
                // The plane goes out as a unit normal plus distance, so a normal of (0,0,2)
                // becomes (0,0,1) while the distance is passed unchanged.
                Vector3 normal = cpd.Normal.Normalized;
                float d = cpd.Distance;
                Rpr.ContextSetParameter4f(Context.Ptr, ClippingPlane, normal.X, normal.Y, normal.Z, d);
            }
            else
            {
                // Disable clipping
                Rpr.ContextSetParameter4f(Context.Ptr, ClippingPlane, 0, 0, 0, 0);
            }
                 
            // Every apply reports that rendering must restart, whatever actually changed.
            return RefreshFlags.RestartRender;
        }

        #endregion

        #region Event Handlers

        public void Handle(QualityDataChanged message)
        {
            if (message.Data.Equals(_qualityData))
                return;

            // The first quality data always counts as a change.
            var noPreviousData = _qualityData == null;
            // Only a change in bounces or epsilon calls Changed; other differing fields are stored
            // below without triggering it.
            bool changed = noPreviousData ||
                           _qualityData.MaxRayBounces != message.Data.MaxRayBounces ||
                           _qualityData.RayEpsilon != message.Data.RayEpsilon;

            _qualityData = message.Data;

            if (changed)
                Changed();
        }

        public void Handle(ClippingDataChanged message)
        {
            if ((message.Data).Equals(_clippingData))
            {
                return;
            }

            // Unlike quality data, any unequal clipping data calls Changed, with no per-field
            // check.
            _clippingData = message.Data;

            Changed();
        }

        #endregion

    }
}
