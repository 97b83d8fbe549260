/*
 * Drives photolinear tone mapping, which is set through context parameters rather than through
 * this effect's handle. FromData enables it only when the tone mapping type is Photolinear. Enable
 * selects that type on the context and writes sensitivity, exposure and f-stop, and Disable resets
 * the type to None.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprPhotolinearToneMapping : RprPostEffect
    {
        public RprPhotolinearToneMapping(IRprContext context) : base(context, Rpr.PostEffectType.TONE_MAP)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Photolinear)
            {
                Enable(data);
                return true;
            }
            return false;
        }

        public override void Disable()
        {
            base.Disable();

            // The type lives on the shared context, so this reset also clears a type written by
            // another tone mapping. RprPostEffects disables every effect before any is re-enabled,
            // so the reset lands before the chosen type is written.
            Rpr.ContextSetParameter1u(Context.Ptr, "tonemapping.type", (uint)ToneMappingType.None);
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            var tonemappingData = data.ToneMapping.Photolinear;

            Rpr.ContextSetParameter1u(Context.Ptr, "tonemapping.type", (uint)ToneMappingType.Photolinear);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.sensitivity", (float)tonemappingData.Sensitivity);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.exposure", (float)tonemappingData.Exposure);
            Rpr.ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.fstop", (float)tonemappingData.FStop);
        }
    }
}
