/*
 * Applies display gamma from the post-effect settings. FromData enables it unconditionally and
 * reports true, and Enable writes the value as a parameter of the whole context rather than of
 * this effect's handle.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprGammaCorrection : RprPostEffect
    {
        public RprGammaCorrection(IRprContext context) : base(context, Rpr.PostEffectType.GAMMA_CORRECTION)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            Enable(data);
            return true;
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            float gamma = (float)data.GammaCorrection.DisplayGamma;
            // A gamma of exactly 1 is sent as 1.0001, and every other value passes through
            // unchanged.
            if (gamma == 1)
            {
                gamma = 1.0001f;
            }
            Rpr.ContextSetParameter1f(Context.Ptr, "displaygamma", gamma);
        }
    }
}
