/*
 * Wraps the normalization post effect, which has no settings of its own: FromData always runs the
 * inherited Enable with the given data and reports true.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprNormalization : RprPostEffect
    {
        public RprNormalization(IRprContext context) : base(context, Rpr.PostEffectType.NORMALIZATION)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            Enable(data);
            return true;
        }
    }
}
