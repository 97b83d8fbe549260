/*
 * Keeps the renderer's native lights in step with the latest LightsData. A LightsDataChanged event
 * stores the data under the lock, marks the system changed and republishes it as RprLightsChanged.
 * Apply then removes stale lights, creates missing ones and pushes data to each tracked light, in
 * that order, and requests a render restart.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.Lights
{
    public class RprLights : RprSystem, IEventHandler<LightsDataChanged>
    {
        /// <summary>
        /// Tracked lights keyed by LightData.Id; AddLight attaches each one to the scene before
        /// storing it.
        /// </summary>
        private Dictionary<string, RprLight> _lights;
        private LightsData _data;

        public RprLights(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            _lights = new Dictionary<string, RprLight>();
        }

        public override void Dispose()
        {
            foreach (RprLight light in _lights.Values)
            {
                light.Dispose();
            }

            base.Dispose();
        }

        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // Removal runs first. A light whose type changed is therefore disposed before
                // AddLights finds its id missing and rebuilds it with the new type. Updating comes
                // last so new lights also receive their data.
                RemoveLights();
                AddLights();
                UpdateLights();
            }
            return RefreshFlags.RestartRender;
        }

        void IEventHandler<LightsDataChanged>.Handle(LightsDataChanged message)
        {
            lock (Lock)
            {
                _data = message.Data;
                Changed();
                Events.Publish(new RprLightsChanged(_data));
            }
        }

        private void RemoveLights()
        {
            // Indexes the incoming lights by id. Dictionary.Add throws on a duplicate id, so ids
            // in LightsData must be unique.
            Dictionary<string, LightData> lights = new Dictionary<string, LightData>();

            foreach (LightData light in _data.Lights)
            {
                lights.Add(light.Id, light);
            }

            // Lights to drop are collected first, because removing from _lights while enumerating
            // its Values would invalidate the enumerator.
            List<RprLight> lightsToRemove = new List<RprLight>();

            foreach (RprLight light in _lights.Values)
            {
                // A light is dropped when its id is gone, or when the same id now carries a
                // different type, such as id "a" changing from Point to Spot.
                if (!lights.ContainsKey(light.Id) || lights[light.Id].Type != light.Type)
                {
                    lightsToRemove.Add(light);
                }
            }

            foreach (RprLight light in lightsToRemove)
            {
                light.Dispose();
                _lights.Remove(light.Id);
            }
        }

        private void AddLights()
        {
            foreach (LightData data in _data.Lights)
            {
                if (!_lights.ContainsKey(data.Id))
                {
                    AddLight(data);
                }
            }
        }

        private void UpdateLights()
        {
            foreach (LightData data in _data.Lights)
            {
                // A light type with no case in AddLight is never tracked, so TryGetValue skips it
                // here.
                if (_lights.TryGetValue(data.Id, out RprLight light))
                {
                    light.FromData(data);
                }
            }
        }

        private void AddLight(LightData data)
        {
            RprLight light = null;

            switch (data.Type)
            {
                case LightType.Directional:
                    light = new RprDirectionalLight(Context);
                    break;

                case LightType.Point:
                    light = new RprPointLight(Context);
                    break;

                case LightType.Spot:
                    light = new RprSpotLight(Context);
                    break;

                case LightType.Rectangle:
                    light = new RprRectangleLight(Context, Renderer.Systems.Materials);
                    break;

                case LightType.Disc:
                    light = new RprDiscLight(Context, Renderer.Systems.Materials);
                    break;

                case LightType.Cylinder:
                    light = new RprCylinderLight(Context, Renderer.Systems.Materials);
                    break;

                case LightType.Sphere:
                    light = new RprSphereLight(Context, Renderer.Systems.Materials);
                    break;

                case LightType.Ies:
                    light = new RprIesLight(Context);
                    break;
            }

            // A type with no matching case leaves light null, and nothing is attached or tracked.
            if (light != null)
            {
                Context.Scene.AttachLight(light);
                _lights.Add(data.Id, light);
            }
        }
    }
}
