/*
 * Owns a fixed chain of post effects and rebuilds it whenever the settings change. Settings arrive
 * at Initialize or through a PostEffectsDataChanged event, and both paths store the data and call
 * Changed. Apply then disables every effect, lets each one enable itself from the data, and asks
 * for a framebuffer resolve. BeginNormalizeOnly reduces the chain to normalization, and
 * EndNormalizeOnly restores the full chain; Lock serializes these paths.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprPostEffects : RprSystem, IEventHandler<PostEffectsDataChanged>
    {
        private PostEffectsData _data;
        /// <summary>
        /// List order matters: BeginNormalizeOnly takes index 0 as the normalization effect, and
        /// DisableAll runs every Disable before Update runs any FromData.
        /// </summary>
        private List<RprPostEffect> _postEffects = new List<RprPostEffect>();

        public RprPostEffects(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _postEffects.Add(new RprNormalization(Context));
            _postEffects.Add(new RprBloom(Context));
            _postEffects.Add(new RprSimpleToneMapping(Context));
            _postEffects.Add(new RprReinhardToneMapping(Context));
            _postEffects.Add(new RprPhotolinearToneMapping(Context));
            _postEffects.Add(new RprWhiteBalance(Context));
            _postEffects.Add(new RprGammaCorrection(Context));
        }

        public override void Dispose()
        {
            base.Dispose();

            foreach (var postEffect in _postEffects)
            {
                postEffect.Dispose();
            }
        }

        public void BeginNormalizeOnly()
        {
            lock (Lock)
            {
                DisableAll();
                // Index 0 is the normalization effect added first in the constructor, and its
                // FromData always enables it.
                _postEffects[0].FromData(_data);
            }
        }

        public void EndNormalizeOnly()
        {
            lock (Lock)
            {
                // Disables first so the effect enabled by BeginNormalizeOnly is not attached twice.
                DisableAll();
                Update();
            }
        }

        public override void Initialize(SceneData sceneData, IConfig config)
        {
            base.Initialize(sceneData, config);

            _data = sceneData.PostProcess;
            Changed();
        }

        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // Disabling everything first makes the tone-mapping Disable calls, which reset the
                // shared type to None, run before the selected mapping writes its own type.
                DisableAll();
                Update();

                return RefreshFlags.ResolveFrameBuffer;
            }
        }
        
        void IEventHandler<PostEffectsDataChanged>.Handle(PostEffectsDataChanged message)
        {
            lock (Lock)
            {
                _data = message.Data;
                Changed();
            }
        }

        private void DisableAll()
        {
            foreach (var postEffect in _postEffects)
            {
                postEffect.Disable();
            }
        }

        private void Update()
        {
            foreach (var postEffect in _postEffects)
            {
                postEffect.FromData(_data);
            }
        }
    }
}
