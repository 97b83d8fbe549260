/*
 * Gives systems access to the native and RIF contexts, the other systems, a shared render lock and
 * the iteration count. It also offers calls to pause, resume, restart and continue rendering.
 */
using LANLETRA.ProRender.Engine.Core.Rif;
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public interface IRprRenderer
    {
        IRprContext Context { get; }

        RifContext RifContext { get; }

        IRprRendererSystems Systems { get; }

        Object RenderLock { get; }

        int Iteration { get; }

        bool IsUsingCpu { get; }

        void ContinueRefresh();

        void ContinueWaits();

        void Pause();

        void Resume();

        void Restart();
    }
}
