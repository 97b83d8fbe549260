/*
 * Base class for post effects tied to a render context. A subclass reads its settings in FromData
 * and calls Enable, which creates the native effect on first use and attaches it. Disable detaches
 * the effect but keeps its handle. Dispose detaches before base disposal runs.
 */
using System;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public abstract class RprPostEffect : RprObject
    {
        private PostEffectType _type;

        public abstract bool FromData(PostEffectsData data);

        protected IRprContext Context { get; private set; }

        public RprPostEffect(IRprContext context, PostEffectType type)
        {
            Context = context;
            _type = type;
        }
        
        public override void Dispose()
        {
            // Detach first so the effect leaves the context before base disposal.
            Disable();

            base.Dispose();
        }

        public virtual void Disable()
        {
            if (Ptr != IntPtr.Zero)
            {
                Rpr.ContextDetachPostEffect(Context.Ptr, Ptr);
            }
        }

        protected virtual void Enable(PostEffectsData data)
        {
            if (Ptr == IntPtr.Zero)
            {
                // The effect is created only while the handle is zero, so later Enable calls
                // reattach the same effect.
                Rpr.ContextCreatePostEffect(Context.Ptr, _type, out _ptr);
            }

            Rpr.ContextAttachPostEffect(Context.Ptr, Ptr);
        }
    }
}
