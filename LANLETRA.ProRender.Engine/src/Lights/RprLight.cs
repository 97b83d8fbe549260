/*
 * Base for scene lights. It keeps the context and the last applied LightData. New data is applied
 * by setting intensity and then transform, and subclasses provide both steps.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
    public abstract class RprLight : RprObject
    {
        private IRprContext _context;
        private LightData _data;

        public string Id => _data?.Id;
        /// <summary>
        /// Before any data is applied, Id is null and Type falls back to Directional.
        /// </summary>
        public LightType Type => _data?.Type ?? LightType.Directional;

        public RprLight(IRprContext context)
        {
            _context = context;
        }

        public override void Dispose()
        {
            _context.Scene.DetachLight(this);
            base.Dispose();
        }

        public virtual void FromData(LightData data)
        {
            _data = data;
            SetIntensity(data);
            SetTransform(data);
        }

        protected abstract void SetIntensity(LightData data);

        protected abstract void SetTransform(LightData data);
    }
}
