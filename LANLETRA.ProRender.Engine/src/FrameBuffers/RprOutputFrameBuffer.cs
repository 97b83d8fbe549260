/*
 * Produces the displayed image by feeding the render's AOV frame buffers through a graph of
 * normalize, constant and arithmetic composites, then optionally through RIF tone-mapping, AI
 * denoise and bloom filters. The constructor builds the graph once, and Update binds the current
 * AOV buffers and the prepass to its leaf nodes. SetFiltersData and SetBackgroundData store
 * settings and push filter parameters. Filter rewires the shared nodes and picks which one is the
 * output before the base filtering runs, and Compute then evaluates that output. Until both
 * settings objects are set, no rewiring happens and the output stays the unfiltered composite.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprOutputFrameBuffer : RprCompositeFrameBuffer
    {
        /// <summary>
        /// Leaf nodes that are rebound to real frame buffers on each Update; the composites below
        /// read them through the normalize nodes.
        /// </summary>
        private RprFrameBufferComposite Color;
        private RprFrameBufferComposite Background;
        private RprFrameBufferComposite BackgroundPrepass;
        private RprFrameBufferComposite Opacity;
        private RprFrameBufferComposite ShadowCatcher;
        private RprFrameBufferComposite ReflectionCatcher;
        /// <summary>
        /// The prepass buffer is normalized with the COLOR AOV kind, while each catcher, opacity
        /// and background buffer uses its own AOV kind.
        /// </summary>
        private RprNormalizeComposite BackgroundNormalized;
        private RprNormalizeComposite BackgroundPrepassNormalized;
        private RprNormalizeComposite OpacityNormalized;
        private RprNormalizeComposite ShadowCatcherNormalized;
        private RprNormalizeComposite ReflectionCatcherNormalized;

        /// <summary>
        /// Background scaled by max(0, 1 - (opacity + shadow * intensity)); with opacity 0.2,
        /// shadow 0.5 and intensity 1 the background is weighted by 0.3, and any sum above 1
        /// weights it by 0.
        /// </summary>
        private RprArithmeticComposite BackgroundShadow;
        /// <summary>
        /// Color scaled by opacity + reflection * intensity clamped to [0, 1], then clamped at 0;
        /// with opacity 0.6 and reflection 0.6 the weight 1.2 is clamped to 1.
        /// </summary>
        private RprArithmeticComposite ColorReflection;

        /// <summary>
        /// Sum of the two terms above; its second input is swapped to the tone mapper in the
        /// color-only routing.
        /// </summary>
        private RprArithmeticComposite ColorFinal;

        private RprConstantComposite Zero;
        private RprConstantComposite One;
        private RprConstantComposite ShadowIntensity;
        private RprArithmeticComposite ShadowMultiply;

        private RprConstantComposite ReflectionIntensity;
        private RprArithmeticComposite ReflectionMultiply;

        private RprFilterComposite Denoiser;
        private RprFilterComposite ToneMapper;
        private RprFilterComposite Bloom;

        private BackgroundData _backgroundData;
        private FiltersData _filtersData;

        /// <summary>
        /// Node that Compute evaluates, chosen in UpdateCompositeSequence.
        /// </summary>
        private RprComposite Final;

        private IConfig Config { get; }

        public const string CompositeName = "output";

        private const string ColorImageParam = "colorImg";
        private const string UseHDRParam = "useHDR";

        private const string DenoiserModelsPathParam = "modelPath";
        private const string Models = "models";

        private const int BloomStartIteration = 2;

        /// <summary>
        /// True when tone mapping is limited to geometry and the background is transparent or a
        /// solid color, so the background bypasses tone mapping.
        /// </summary>
        private bool PostEffectsColorOnly =>
            _filtersData != null &&
            _backgroundData != null &&
            _filtersData.ToneMapper.GeometryOnly &&
            (_backgroundData.BackgroundType == BackgroundType.Transparent ||
             _backgroundData.BackgroundType == BackgroundType.Color);

        /// <summary>
        /// Bloom only runs once the iteration exceeds 2, so iteration 3 is the first bloomed frame.
        /// </summary>
        private bool IsBloomEnabled => _filtersData != null && _filtersData.Bloom != null &&
                                       _filtersData.Bloom.Enabled && Renderer.Iteration > BloomStartIteration;

        /// <summary>
        /// The tone mapper also counts as enabled when its flag is off but the exposure differs
        /// from 1.2.
        /// </summary>
        private bool IsToneMapperEnabled => ToneMapper != null && _filtersData != null && _filtersData.ToneMapper != null &&
                                            (_filtersData.ToneMapper.Enabled ||
                                             _filtersData.ToneMapper.Exposure != 1.2f);

        /// <summary>
        /// Requires the config flag, a non-CPU renderer, filter settings and the AI denoiser state.
        /// </summary>
        private bool IsDenoiserEnabled => Config.Renderer.EnableDenoiser && !Renderer.IsUsingCpu &&
                                          _filtersData != null &&
                                          _filtersData.Denoiser.State ==
                                          DenoiserType.AI;

        /// <summary>
        /// Active once the iteration reaches the configured start iteration, for example from
        /// iteration 5 onward when StartIteration is 5.
        /// </summary>
        private bool IsDenoiserActive =>
            IsDenoiserEnabled && !(Renderer.Iteration < _filtersData.Denoiser.StartIteration);

        /// <summary>
        /// Models are looked up in a folder beside the executing assembly.
        /// </summary>
        private string DenoiserModelsPath =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Models);

        public RprOutputFrameBuffer(IRprRenderer renderer, IConfig config) : base(renderer, CompositeName, true)
        {
            Config = config;

            Color = FrameBuffer();
            Background = FrameBuffer();
            BackgroundPrepass = FrameBuffer();
            Opacity = FrameBuffer();
            ShadowCatcher = FrameBuffer();
            ReflectionCatcher = FrameBuffer();
            BackgroundNormalized = Normalize(Background, Aov.BACKGROUND);
            BackgroundPrepassNormalized = Normalize(BackgroundPrepass, Aov.COLOR);
            OpacityNormalized = Normalize(Opacity, Aov.OPACITY);
            ShadowCatcherNormalized = Normalize(ShadowCatcher, Aov.SHADOW_CATCHER);
            ReflectionCatcherNormalized = Normalize(ReflectionCatcher, Aov.REFLECTION_CATCHER);

            // Both intensities start at 1 and are changed only through UpdateFloor.
            ShadowIntensity = Constant(1.0f);
            ShadowMultiply = Mul(ShadowCatcherNormalized, ShadowIntensity);

            Zero = Constant(0f);
            One = Constant(1.0f);

            ReflectionIntensity = Constant(1.0f);
            ReflectionMultiply = Mul(ReflectionCatcherNormalized, ReflectionIntensity);

            BackgroundShadow = Mul(BackgroundNormalized, Max(Zero, Sub(One, Add(OpacityNormalized, ShadowMultiply))));
            ColorReflection = Max(Zero, Mul(Color, Max(Zero, Min(One, Add(OpacityNormalized, ReflectionMultiply)))));
            ColorFinal = Add(BackgroundShadow, ColorReflection);

            // Tone mapping and bloom exist only with a RIF context; callers rely on their null
            // checks elsewhere.
            if (renderer.RifContext != null)
            {
                ToneMapper = Filter(Rif.ImageFilterType.RIF_IMAGE_FILTER_PHOTO_TONEMAP, 0);
                ToneMapper.SetInputImage(ColorFinal);
            }

            // At construction _filtersData is still null, so IsDenoiserEnabled is false and no
            // denoiser is created here; SetFiltersData or UpdateCompositeSequence creates it
            // later.
            CreateDenoiser();

            if (renderer.RifContext != null)
            {
                Bloom = Filter(Rif.ImageFilterType.RIF_IMAGE_FILTER_BLOOM, BloomStartIteration);
                Bloom.SetInputImage(ColorFinal);
            }

            Final = ColorFinal;
        }

        public void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
            ShadowIntensity.SetValue(shadowIntensity, 1f);
            ReflectionIntensity.SetValue(reflectionIntensity, 1f);
        }

        /// <summary>
        /// Null settings are ignored and the previous ones stay in effect. The bloom threshold is
        /// scaled by exposure, so threshold 0.5 with exposure 2 becomes 1.0. ISO is truncated to an
        /// integer and useISO is always set to 1.
        /// </summary>
        public void SetFiltersData(FiltersData data)
        {
            if (data == null)
                return;

            _filtersData = data;

            if (ToneMapper != null)
            {
                var tm = data.ToneMapper;
                ToneMapper.SetParameter4f("whitepoint", tm.WhitePoint);
                ToneMapper.SetParameter1f("darken", tm.Darken);
                ToneMapper.SetParameter1f("lighten", tm.Lighten);
                ToneMapper.SetParameter1f("exposure", tm.Exposure);
                ToneMapper.SetParameter1f("fstop", tm.FStop);
                ToneMapper.SetParameter1f("focalL", tm.FocalLength);
                ToneMapper.SetParameter1f("vignette", tm.Vignette);
                ToneMapper.SetParameter1f("saturation", tm.Saturation);
                ToneMapper.SetParameter1u("useISO", 1);
                ToneMapper.SetParameter1u("ISO", (int) tm.Iso);
            }

            if (Bloom != null)
            {
                var b = data.Bloom;
                Bloom.SetParameter1f("radius", b.Radius);
                Bloom.SetParameter1f("threshold", b.Threshold * data.ToneMapper.Exposure);
                Bloom.SetParameter1f("weight", b.Weight);
            }

            // Filter settings now exist, so the denoiser can be created if it is enabled and not
            // yet present.
            CreateDenoiser();
        }

        /// <summary>
        /// Null is ignored. A wireframe background feeds the normalized prepass into the shadow
        /// term instead of the background AOV.
        /// </summary>
        public void SetBackgroundData(BackgroundData data)
        {
            if (data == null)
                return;

            _backgroundData = data;

            if (data.BackgroundType == BackgroundType.Wireframe)
                BackgroundShadow.SetColor0(BackgroundPrepassNormalized);
            else
                BackgroundShadow.SetColor0(BackgroundNormalized);
        }

        /// <summary>
        /// The dictionary must contain COLOR, BACKGROUND, OPACITY, SHADOW_CATCHER and
        /// REFLECTION_CATCHER, or the indexer throws KeyNotFoundException.
        /// </summary>
        public override void Update(Dictionary<Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            base.Update(aovs, prepass);

            Color.SetFrameBuffer(aovs[Aov.COLOR]);
            Background.SetFrameBuffer(aovs[Aov.BACKGROUND]);
            BackgroundPrepass.SetFrameBuffer(prepass);
            Opacity.SetFrameBuffer(aovs[Aov.OPACITY]);
            ShadowCatcher.SetFrameBuffer(aovs[Aov.SHADOW_CATCHER]);
            ReflectionCatcher.SetFrameBuffer(aovs[Aov.REFLECTION_CATCHER]);
        }

        /// <summary>
        /// Routing is refreshed first so the base filtering runs with the current enable states and
        /// inputs.
        /// </summary>
        public override void Filter()
        {
            UpdateCompositeSequence();
            base.Filter();
        }

        public override void Compute()
        {
            Final.Compute(this);
        }

        private void CreateDenoiser()
        {
            if (!IsDenoiserEnabled || Denoiser != null)
                return;

            Denoiser = Filter(Rif.ImageFilterType.RIF_IMAGE_FILTER_AI_DENOISE, 1);
            Denoiser.SetParameterString(DenoiserModelsPathParam, DenoiserModelsPath);
            Denoiser.SetParameterImage(ColorImageParam, ColorFinal, true);
            Denoiser.SetParameter1u(UseHDRParam, 1);
            Denoiser.SetEnabled(IsDenoiserActive);
        }

        /// <summary>
        /// Each stage reads the previous enabled one, so the output is the last enabled stage in
        /// the order bloom, denoiser, tone mapper, plain composite. The tone mapper is skipped as
        /// output in color-only mode because ColorFinal already contains it there.
        /// </summary>
        private void UpdateCompositeSequence()
        {
            if (_filtersData == null || _backgroundData == null)
                return;

            if (Denoiser == null && IsDenoiserEnabled)
            {
                CreateDenoiser();
            }
            
            ToneMapper?.SetEnabled(IsToneMapperEnabled);
            Denoiser?.SetEnabled(IsDenoiserActive);
            Bloom?.SetEnabled(IsBloomEnabled);

            if (IsBloomEnabled && Bloom != null)
            {
                Final = Bloom;
            }
            else if (IsDenoiserActive)
            {
                Final = Denoiser;
            }
            else if (IsToneMapperEnabled && !PostEffectsColorOnly)
            {
                Final = ToneMapper;
            }
            else
            {
                Final = ColorFinal;
            }

            // The tone mapper reads only the geometry color, and its result replaces ColorFinal's
            // second input, so the background is added untouched.
            if (PostEffectsColorOnly)
            {
                if (IsToneMapperEnabled)
                {
                    ColorFinal.SetColor1(ToneMapper);
                    ToneMapper.SetInputImage(ColorReflection);
                }
                else
                {
                    ColorFinal.SetColor1(ColorReflection);
                }

                if (IsDenoiserActive)
                {
                    Denoiser.SetParameterImage(ColorImageParam, ColorFinal, true);
                    Bloom?.SetInputImage(Denoiser);
                }
                else
                {
                    Bloom?.SetInputImage(ColorFinal);
                }

                return;
            }

            // Restores ColorReflection as ColorFinal's input, undoing an earlier color-only
            // routing; the tone mapper is then reset to read ColorFinal so it no longer feeds its
            // own input.
            ColorFinal.SetColor1(ColorReflection);

            var inputImg = ColorFinal as RprComposite;

            if (IsToneMapperEnabled)
            {
                ToneMapper.SetInputImage(ColorFinal);
                inputImg = ToneMapper;
            }

            // With no active denoiser, bloom reads the tone-mapped image or the plain composite
            // directly.
            if (IsDenoiserActive)
            {
                Denoiser.SetParameterImage(ColorImageParam, inputImg, true);
                Bloom?.SetInputImage(Denoiser);
            }
            else
            {
                Bloom?.SetInputImage(inputImg);
            }
        }
    }
}
