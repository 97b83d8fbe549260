/*
 * Groups the renderer's subsystems into one composite system: core, images, lights, cameras,
 * materials, post effects, frame buffers, model, floor and background. Each subsystem is built
 * with the same renderer and event aggregator and registered as a child of this RprSystem. The
 * renderer calls Initialize, Refresh and Dispose on this object, and reaches individual subsystems
 * through the typed properties, for example Systems.FrameBuffers.
 */
using LANLETRA.ProRender.Engine.Background;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Engine.PostEffects;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Engine.Floor;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Lights;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprRendererSystems : RprSystem, IRprRendererSystems
    {
        public RprCore Core { get; }

        public RprImages Images { get; }

        public RprLights Lights { get; }

        public RprCameras Cameras { get; }

        public IRprMaterials Materials { get; }

        public RprPostEffects PostEffects { get; }

        public RprFrameBuffers FrameBuffers { get; }

        public RprModel Model { get; }

        public RprFloor Floor { get; }

        public RprBackground Background { get; }


        public RprRendererSystems(RprRenderer renderer, IEventAggregator events) : 
            base(renderer, events)
        {
            // Children are registered in this order. Each property is assigned inside its AddChild
            // call, so it is set before the next subsystem is built.
            AddChild( Core = new RprCore(renderer, events) );
            AddChild( Images = new RprImages(renderer, events) );
            AddChild( Lights = new RprLights(renderer, events) );
            AddChild( Cameras = new RprCameras(renderer, events) );
            AddChild( Materials = new RprMaterials(renderer, events) );
            AddChild( PostEffects = new RprPostEffects(renderer, events) );
            AddChild( FrameBuffers = new RprFrameBuffers(renderer, events) );
            AddChild(Model = new RprModel(renderer, events) );
            AddChild( Floor = new RprFloor(renderer, events) );
            AddChild( Background = new RprBackground(renderer, events) );
        }
    }
}
