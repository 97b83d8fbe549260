/*
 * Builds the output chain for the hybrid renderer. The color AOV goes through bloom, tone mapping
 * and gamma correction, and a denoiser is spliced in between bloom and tone mapping once it
 * becomes active. The Set*Data methods store settings or push them into the stages. Update binds
 * the color AOV whenever the AOVs change, Filter turns stages on or off for the current iteration,
 * and Compute evaluates the chain from its last stage.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprOutputFrameBufferHybrid : RprOutputFrameBufferBase
    {
        private RprFrameBufferComposite _color;
        private RprNormalizeComposite _colorNormalized;

        private RprComposite _colorOut;
        private RprComposite _colorFinal;

        private RprDenoiserComposite _denoiser;
        private RprToneMapComposite _toneMapper;
        private RprBloomComposite _bloom;
        private RprGammaCorrectionComposite _gamma;
        private RprComposite _final;

        public RprOutputFrameBufferHybrid(IRprRenderer renderer, IConfig config) : base(renderer, config)
        {
            _color = FrameBuffer(null);
            _colorNormalized = Normalize(_color, Aov.COLOR, null);

            _colorFinal = _color;
            _colorOut = _colorFinal;

            _bloom = Bloom(_colorFinal, null);
            _colorFinal = _bloom;

            // During construction _filtersData is still null, so IsDenoiserActive is false and
            // bloom feeds tone mapping directly. The denoiser is added later by
            // UpdateCompositeSequence.
            CreateDenoiser(ref _colorFinal);

            _toneMapper = ToneMap(_colorFinal, null);
            _colorFinal = _toneMapper;

            _gamma = GammaCorrection(_colorFinal, "Gamma");
            _final = _gamma;
        }

        /// <summary>
        /// This chain has no stage for the floor catchers, so the floor intensities have no effect
        /// here.
        /// </summary>
        public override void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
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
            // Exposure sets the tone mapper's exposure time and also scales the bloom threshold
            // below.
            _toneMapper.SetExposureTime(data.ToneMapper.Exposure);
            _toneMapper.SetFstop(data.ToneMapper.FStop);
            _toneMapper.SetFocalL(data.ToneMapper.FocalLength);
            _toneMapper.SetVignette(data.ToneMapper.Vignette);
            _toneMapper.SetSaturation(data.ToneMapper.Saturation);
            // ISO mode is always requested, so the ISO value that follows applies.
            _toneMapper.SetUseISO(1u);
            _toneMapper.SetISO(data.ToneMapper.Iso);

            _bloom.SetRadius((float)data.Bloom.Radius);
            // The threshold is multiplied by exposure, so a threshold of 0.5 with exposure 2.0
            // gives 1.0.
            _bloom.SetThreshold((float)(data.Bloom.Threshold * data.ToneMapper.Exposure));
            _bloom.SetWeight((float)data.Bloom.Weight);
        }

        public override void SetPostEffectsData(PostEffectsData data)
        {
            if (data == null)
            {
                return;
            }

            _postEffectsData = data;

            // Gamma keeps its previous value when no gamma correction data is present.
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

            // The indexer throws if the COLOR AOV is missing, so callers must always supply it.
            _color.SetFrameBuffer(aovs[Aov.COLOR]);
        }

        public override void Filter()
        {
            UpdateCompositeSequence();
        }

        public override void Compute()
        {
            // Computing the gamma stage pulls the result through every stage before it.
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
        /// Works like the ref overload but leaves the caller's reference alone, because here the
        /// tone mapper is rewired separately.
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

            // Runs once: after the denoiser exists this branch is skipped, and the denoiser is
            // only enabled or disabled from then on. With a start iteration of 4, it is created on
            // the first Filter call at iteration 4.
            if (IsDenoiserActive && _denoiser == null)
            {
                CreateDenoiser(_bloom);

                // Tone mapping now reads the denoiser, which reads bloom, so the chain becomes
                // bloom, denoiser, tone map, gamma.
                _toneMapper.SetInput(_denoiser);
            }

            if (_denoiser != null)
            {
                _denoiser.SetEnabled(IsDenoiserActive);
            }
        }
    }
}
