/*
 * Shared base for the composite chains that turn rendered frame buffers into the displayed image.
 * It stores the filter, post-effect and background settings that subclasses receive through the
 * abstract setters. From these, plus the renderer's iteration count and the config, it derives the
 * flags that decide which filter stages run. The protected factory methods create bloom, tone map,
 * denoiser, contour and compose-filter stages and register each one with the composite frame
 * buffer.
 */
using System.Reflection;
using System.IO;
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public abstract class RprOutputFrameBufferBase : RprCompositeFrameBuffer
    {
        public const string CompositeName = "output";

        protected const string Models = "models";
        /// <summary>
        /// Bloom stays off for the first iterations, and with this value it turns on from iteration
        /// 3.
        /// </summary>
        protected const int BloomStartIteration = 2;

        protected IConfig Config { get; }
        protected BackgroundData _backgroundData;
        protected FiltersData _filtersData;
        protected PostEffectsData _postEffectsData;

        /// <summary>
        /// True only when filters and background are both set, the tone mapper is limited to
        /// geometry, and the background is transparent or a plain color.
        /// </summary>
        protected bool PostEffectsColorOnly
        {
            get {
                return _filtersData != null 
                    && _backgroundData != null 
                    && _filtersData.ToneMapper.GeometryOnly
                    && (_backgroundData.BackgroundType == BackgroundType.Transparent || _backgroundData.BackgroundType == BackgroundType.Color);
            }
        }

        protected bool IsBloomEnabled
        {
            get
            {
                return _filtersData != null &&
                    _filtersData.Bloom != null &&
                    _filtersData.Bloom.Enabled &&
                    Renderer.Iteration > BloomStartIteration;
            }
        }

        protected bool IsToneMapperEnabled
        {
            get
            {
                return _filtersData != null &&
                    _filtersData.ToneMapper != null &&
                    (_filtersData.ToneMapper.Enabled || _filtersData.ToneMapper.Exposure != 1.2f);
            }
        }
        protected bool IsDenoiserEnabled
        {
            get
            {
                // Requires the config switch, filter data and the AI denoiser type all at once.
                return Config.Renderer.EnableDenoiser 
                    && _filtersData != null
                    && (_filtersData.Denoiser.State == DenoiserType.AI);
            }
        }

        protected bool IsDenoiserActive
        {
            get
            {
                // Being enabled is not enough, because the iteration must also reach the start
                // iteration. With a start of 4, iteration 3 is inactive and iteration 4 is active.
                return IsDenoiserEnabled
                    && Renderer.Iteration >= _filtersData.Denoiser.StartIteration;
            }
        }

        protected string DenoiserModelsPath
        {
            get
            {
                // Resolves to a "models" folder beside the running assembly's file.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Models);
            }
        }

        public RprOutputFrameBufferBase(IRprRenderer renderer, IConfig config) : base(renderer, CompositeName, false)
        {
            Config = config;
        }

        public abstract void UpdateFloor(float shadowIntensity, float reflectionIntensity);

        public abstract void SetFiltersData(FiltersData data);

        public abstract void SetPostEffectsData(PostEffectsData data);

        public abstract void SetBackgroundData(BackgroundData data);

        /// <summary>
        /// Filter stages of the output chain; name labels the stage.
        /// </summary>
        protected RprBloomComposite Bloom(RprComposite color, string name)
        {
            return RegisterComposite(new RprBloomComposite(Context, color, name));
        }

        protected RprToneMapComposite ToneMap(RprComposite color, string name)
        {
            return RegisterComposite(new RprToneMapComposite(Context, color, name));
        }

        protected RprDenoiserComposite Denoiser(RprComposite color, string name)
        {
            return RegisterComposite(new RprDenoiserComposite(Context, color, name));
        }

        protected RprContourComposite Contour(RprComposite color, string name)
        {
            return RegisterComposite(new RprContourComposite(Context, color, name));
        }

        protected RprVizComposeFilterComposite VizComposeFilter(string name)
        {
            return RegisterComposite(new RprVizComposeFilterComposite(Context, name));
        }
    }
}
