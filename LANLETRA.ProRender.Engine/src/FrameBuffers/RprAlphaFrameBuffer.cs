/*
 * Builds one alpha value per pixel from three render AOVs. Normalized opacity is added to the
 * shadow-catcher and reflection-catcher channels, each scaled by its own intensity, and the sum is
 * capped at 1. The composite graph is built once in the constructor. Update must run before
 * Compute so the three frame-buffer inputs point at the current AOV buffers. UpdateFloor changes
 * the two intensities in place without rebuilding the graph.
 */
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprAlphaFrameBuffer : RprCompositeFrameBuffer
    {
        public const string CompositeName = "alpha";

        private RprFrameBufferComposite Opacity;
        private RprFrameBufferComposite ShadowCatcher;
        private RprFrameBufferComposite ReflectionCatcher;

        private RprNormalizeComposite OpacityNormalized;
        private RprNormalizeComposite ShadowCatcherNormalized;
        private RprNormalizeComposite ReflectionCatcherNormalized;

        /// <summary>
        /// Intensity constants are kept as fields so UpdateFloor can change their value after the
        /// graph is built; both start at 1, leaving the catcher channels unscaled.
        /// </summary>
        private RprConstantComposite ShadowIntensity;
        private RprArithmeticComposite ShadowMultiply;
        private RprConstantComposite ReflectionIntensity;
        private RprArithmeticComposite ReflectionMultiply;
        
        private RprArithmeticComposite Final;

        public RprAlphaFrameBuffer(IRprRenderer renderer) : base(renderer, CompositeName, false)
        {
            Opacity = FrameBuffer();
            ShadowCatcher = FrameBuffer();
            ReflectionCatcher = FrameBuffer();

            OpacityNormalized = Normalize(Opacity, Core.Rpr.Aov.OPACITY);
            ShadowCatcherNormalized = Normalize(ShadowCatcher, Core.Rpr.Aov.SHADOW_CATCHER);
            ReflectionCatcherNormalized = Normalize(ReflectionCatcher, Core.Rpr.Aov.REFLECTION_CATCHER);

            ShadowIntensity = Constant(1.0f);
            ShadowMultiply = Mul(ShadowCatcherNormalized, ShadowIntensity);
            ReflectionIntensity = Constant(1.0f);
            ReflectionMultiply = Mul(ReflectionCatcherNormalized, ReflectionIntensity);

            // Example: opacity 0.6, shadow catcher 0.5 at intensity 1 and reflection 0 sum to 1.1,
            // which Min clamps to 1.
            Final = Min(Add(Add(OpacityNormalized, ShadowMultiply), ReflectionMultiply), Constant(1.0f));
        }

        public void UpdateFloor(float shadowIntensity, float reflectionIntensity)
        {
            ShadowIntensity.SetValue(shadowIntensity, 1.0f);
            ReflectionIntensity.SetValue(reflectionIntensity, 1.0f);
        }

        public override void Update(Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            // Resizes the composites to this buffer's current scaled size before the inputs are
            // rebound.
            base.Update(aovs, prepass);

            // Indexes the dictionary directly, so it must hold all three AOVs or a
            // KeyNotFoundException is thrown.
            Opacity.SetFrameBuffer(aovs[Core.Rpr.Aov.OPACITY]);
            ShadowCatcher.SetFrameBuffer(aovs[Core.Rpr.Aov.SHADOW_CATCHER]);
            ReflectionCatcher.SetFrameBuffer(aovs[Core.Rpr.Aov.REFLECTION_CATCHER]);
        }

        public override void Compute()
        {
            // Evaluates the whole graph and writes its result into this buffer.
            Final.Compute(this);
        }
    }
}
