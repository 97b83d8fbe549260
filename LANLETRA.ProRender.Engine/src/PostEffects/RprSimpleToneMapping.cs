/*
 * Configures simple tone mapping on this effect's own handle. FromData attaches it only when the
 * tone mapping type is Simple, and Enable writes exposure and contrast. It has no Disable
 * override, so it leaves the context's tone mapping type as it is.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprSimpleToneMapping : RprPostEffect
    {
        public RprSimpleToneMapping(IRprContext context) : base(context, Rpr.PostEffectType.SIMPLE_TONEMAP)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Simple)
            {
                Enable(data);
                return true;
            }
            return false;
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            var tonemappingData = data.ToneMapping.Simple;

            Rpr.PostEffectSetParameter1f(Ptr, "exposure", (float)tonemappingData.Exposure);
            Rpr.PostEffectSetParameter1f(Ptr, "contrast", (float)tonemappingData.Contrast);
        }
    }
}
