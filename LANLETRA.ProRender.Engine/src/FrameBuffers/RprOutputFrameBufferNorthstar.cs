/*
 * Builds the output chain for the Northstar renderer. A compose filter merges the color,
 * background, opacity and shadow-catcher AOVs, and the result passes through contour, bloom, an
 * optional denoiser, tone mapping and gamma correction. Update binds the AOVs and the prepass
 * buffer whenever they change, and UpdateFloor sets shadow and reflection strengths on the
 * composer. Filter turns stages on or off, and Compute evaluates the chain from its last stage.
 * The denoiser is inserted between bloom and tone mapping when it first becomes active and is only
 * toggled after that.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprOutputFrameBufferNorthstar : RprOutputFrameBufferBase
    {
        private RprFrameBufferComposite _color;
        private RprFrameBufferComposite _background;
        private RprFrameBufferComposite _opacity;
        private RprFrameBufferComposite _shadowCatcher;
        private RprFrameBufferComposite _contourPass;
        
        private RprVizComposeFilterComposite _vizComposer;

        private RprComposite _colorOut;
        private RprComposite _colorFinal;

        private RprContourComposite _contour;
        private RprDenoiserComposite _denoiser;
        private RprToneMapComposite _toneMapper;
        private RprBloomComposite _bloom;
        private RprGammaCorrectionComposite _gamma;
        private RprComposite _final;

        /// <summary>
        /// Needs toon filter data with Toon enabled, and device flag 16u must not be enabled on the
        /// context.
        /// </summary>
        private bool IsContourEnabled
        {
            get
            {
                return _filtersData != null &&
                    _filtersData.Toon != null &&
                    _filtersData.Toon.Enabled && !Renderer.Context.IsDeviceEnabled(16u);
            }
        }

        public RprOutputFrameBufferNorthstar(IRprRenderer renderer, IConfig config) : base(renderer, config)
        {
            // Each composite wraps one frame buffer; the names label them, and Update binds the
            // actual buffers later.
            _color = FrameBuffer("FB-Color");
            _background = FrameBuffer("FB-Background");
            _opacity = FrameBuffer("FB-Opacity");
            _shadowCatcher = FrameBuffer("FB-ShadowCatcher");
            _contourPass = FrameBuffer("FB-ContourPass");

            _vizComposer = VizComposeFilter("composited layers");
            _vizComposer.SetColor(_color);
            _vizComposer.SetEnvironment(_background);
            _vizComposer.SetOpacity(_opacity);
            _vizComposer.SetShadows(_shadowCatcher);
            // The starting strengths are 1 for shadows and 0.9 for reflections, the same values
            // UpdateFloor(1, 1) would set.
            _vizComposer.SetShadowsStrenght(1f);
            _vizComposer.SetReflectionsStrenght(0.9f);

            _colorFinal = _vizComposer;
            _colorOut = _colorFinal;

            _contour = Contour(_colorFinal, null);
            // Besides the composed color, the contour stage reads the prepass buffer that Update
            // binds to _contourPass.
            _contour.SetContour(_contourPass);

            _colorFinal = _contour;
            _bloom = Bloom(_colorFinal, null);

            _colorFinal = _bloom;

            // _filtersData is null during construction, so no denoiser is added here and bloom
            // feeds tone mapping until UpdateCompositeSequence inserts one.
            CreateDenoiser(ref _colorFinal);

            _toneMapper = ToneMap(_colorFinal, null);
            _colorFinal = _toneMapper;

            _gamma = GammaCorrection(_colorFinal, "Gamma");
            _final = _gamma;
        }

        public override void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
            _vizComposer.SetShadowsStrenght(shadowIntensity);
            // Reflections are scaled by 0.9 while shadow intensity is used as given, so a
            // reflection intensity of 0.5 becomes 0.45.
            _vizComposer.SetReflectionsStrenght(reflectionIntensity * 0.9f);
        }

        public override void SetFiltersData(FiltersData data)
        {
            // A null argument keeps the previously stored settings.
            if (data == null)
            {
                return;
            }

            _filtersData = data;

            _toneMapper.SetWhitepoint(data.ToneMapper.WhitePoint.r, data.ToneMapper.WhitePoint.g, data.ToneMapper.WhitePoint.b);
            _toneMapper.SetDarken(data.ToneMapper.Darken);
            _toneMapper.SetLighten(data.ToneMapper.Lighten);
            _toneMapper.SetExposureTime(data.ToneMapper.Exposure);
            _toneMapper.SetFstop(data.ToneMapper.FStop);
            _toneMapper.SetFocalL(data.ToneMapper.FocalLength);
            _toneMapper.SetVignette(data.ToneMapper.Vignette);
            _toneMapper.SetSaturation(data.ToneMapper.Saturation);
            _toneMapper.SetUseISO(1u);
            _toneMapper.SetISO(data.ToneMapper.Iso);

            _bloom.SetRadius((float)data.Bloom.Radius);
            // The bloom threshold is scaled by exposure, so 0.5 with exposure 2.0 gives 1.0.
            _bloom.SetThreshold((float)(data.Bloom.Threshold * data.ToneMapper.Exposure));
            _bloom.SetWeight((float)data.Bloom.Weight);

            // Edge color is set even while the contour stage is off, and IsContourEnabled later
            // decides whether the stage runs.
            _contour.SetEdgeColor(data.Toon.EdgeColor);
        }

        public override void SetPostEffectsData(PostEffectsData data)
        {
            if (data == null)
            {
                return;
            }

            _postEffectsData = data;

            if (data.GammaCorrection != null)
            {
                _gamma.SetGamma((float)data.GammaCorrection.DisplayGamma);
            }
        }

        public override void SetBackgroundData(BackgroundData data)
        {
            if (data == null)
            {
                return;
            }

            _backgroundData = data;
        }

        public override void Update(Dictionary<Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            base.Update(aovs, prepass);

            // COLOR is required, and the indexer throws when it is missing.
            _color.SetFrameBuffer(aovs[Aov.COLOR]);
            
            RprAovFrameBuffer background = null;
            // The other AOVs are optional: a missing key leaves null, and that null is bound as
            // the stage's frame buffer.
            aovs.TryGetValue(Aov.BACKGROUND, out background);
            _background.SetFrameBuffer(background);
            
            RprAovFrameBuffer opacity = null;
            aovs.TryGetValue(Aov.OPACITY, out opacity);
            _opacity.SetFrameBuffer(opacity);
            
            RprAovFrameBuffer shadowCatcher = null;
            aovs.TryGetValue(Aov.SHADOW_CATCHER, out shadowCatcher);
            _shadowCatcher.SetFrameBuffer(shadowCatcher);
            
            // The prepass buffer feeds the contour stage rather than the composer.
            _contourPass.SetFrameBuffer(prepass);
        }

        public override void Filter()
        {
            UpdateCompositeSequence();
        }

        public override void Compute()
        {
            _final.Compute(this);
        }

        private void CreateDenoiser(ref RprComposite input)
        {
            if (IsDenoiserActive)
            {
                _denoiser = Denoiser(input, null);
                _denoiser.SetModelsPath(DenoiserModelsPath);
                _denoiser.SetUseHDRParam(1u);

                input = _denoiser;
            }
        }

        /// <summary>
        /// Works like the ref overload but leaves the caller's reference alone, because
        /// UpdateCompositeSequence rewires the tone mapper itself.
        /// </summary>
        private void CreateDenoiser(RprComposite input)
        {
            if (IsDenoiserActive)
            {
                _denoiser = Denoiser(input, null);
                _denoiser.SetModelsPath(DenoiserModelsPath);
                _denoiser.SetUseHDRParam(1u);
            }
        }

        private void UpdateCompositeSequence()
        {
            _toneMapper.SetEnabled(IsToneMapperEnabled);
            _bloom.SetEnabled(IsBloomEnabled);
            _contour.SetEnabled(IsContourEnabled);

            // Runs only on the first Filter call at which the denoiser is active. With a start
            // iteration of 4, it splices in bloom, denoiser, tone map at iteration 4, and later
            // calls only toggle the denoiser.
            if (IsDenoiserActive && _denoiser == null)
            {
                CreateDenoiser(_bloom);

                _toneMapper.SetInput(_denoiser);
            }

            if (_denoiser != null)
            {
                _denoiser.SetEnabled(IsDenoiserActive);
            }
        }
    }
}
