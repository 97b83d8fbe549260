/*
 * Configures the bloom post effect from the post-effect settings and attaches it only when bloom
 * is switched on. FromData is the entry point: it calls Enable, which runs the base setup and then
 * writes radius, threshold and weight onto this effect's own handle.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprBloom : RprPostEffect
    {
        public RprBloom(IRprContext context) : base(context, Rpr.PostEffectType.BLOOM)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            if (data.Bloom.Enabled)
            {
                Enable(data);
                return true;
            }
            return false;
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            var bloomData = data.Bloom;

            // The settings are narrowed to float for the single-float parameter setter.
            Rpr.PostEffectSetParameter1f(Ptr, "radius", (float)bloomData.Radius);
            Rpr.PostEffectSetParameter1f(Ptr, "threshold", (float)bloomData.Threshold);
            Rpr.PostEffectSetParameter1f(Ptr, "weight", (float)bloomData.Weight);
        }
    }
}
