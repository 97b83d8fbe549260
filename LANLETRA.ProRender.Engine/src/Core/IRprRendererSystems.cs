/*
 * Extends IRprSystem with one property per engine system. Materials is exposed as IRprMaterials,
 * and the others as concrete classes. RprBackground reads Systems.Materials to build its
 * environment sphere.
 */
using LANLETRA.ProRender.Engine.Background;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Floor;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Lights;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.PostEffects;
using LANLETRA.ProRender.Engine.Shapes;

namespace LANLETRA.ProRender.Engine.Core
{
    public interface IRprRendererSystems : IRprSystem
    {
        RprBackground Background { get; }

        RprCameras Cameras { get; }

        RprCore Core { get; }

        RprFloor Floor { get; }

        RprFrameBuffers FrameBuffers { get; }

        RprImages Images { get; }

        RprLights Lights { get; }

        IRprMaterials Materials { get; }

        RprModel Model { get; }

        RprPostEffects PostEffects { get; }
    }
}
