/*
 * Drives Reinhard tone mapping through context parameters. FromData enables it only for
 * ToneMappingType.Reinhard. Enable writes the tone mapping type and the burn, prescale and
 * postscale settings, and Disable resets the type to None, as the photolinear effect does.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprReinhardToneMapping : RprPostEffect
    {
        public RprReinhardToneMapping(IRprContext context) : base(context, Rpr.PostEffectType.TONE_MAP)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Reinhard)
            {
                Enable(data);
                return true;
            }
            return false;
        }

        public override void Disable()
        {
            base.Disable();

            Rpr.ContextSetParameter1u(Context.Ptr, "tonemapping.type", (uint)ToneMappingType.None);
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            var tonemappingData = data.ToneMapping.Reinhard;

            // The type is written as the literal 5u rather than cast from ToneMappingType, unlike
            // the None value written in Disable.
            Rpr.ContextSetParameter1u(Context.Ptr, "tonemapping.type", 5u);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.burn", (float)tonemappingData.Burn);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.prescale", (float)tonemappingData.PreScale);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.postscale", (float)tonemappingData.PostScale);
        }
    }
}
