/*
 * Systems form a tree through AddChild. Each one is initialized with scene data and config, and
 * Refresh reports what to do through RprSystem.RefreshFlags.
 */
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public interface IRprSystem : IDisposable
    {
        void AddChild(IRprSystem system);

        void Initialize(SceneData sceneData, IConfig config);

        RprSystem.RefreshFlags Refresh();
    }
}
