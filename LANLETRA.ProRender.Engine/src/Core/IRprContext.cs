using System;
using SharpGL;

namespace LANLETRA.ProRender.Engine.Core
{
    /// <summary>
    /// Wraps a render context together with its main and prepass scenes.
    /// </summary>
    public interface IRprContext : IRprObject
    {
        bool IsUsingCpu { get; }

        bool AllDevicesWhiteListed { get; }

        IRprScene Scene { get; }

        /// <summary>
        /// Can be null; callers in this file check it before use.
        /// </summary>
        IRprScene PrepassScene { get; }

        bool ShaderCachePathExists { get; }

        RprContextStatus Status { get; }

        bool IsHybrid { get; }

        /// <summary>
        /// The offscreen OpenGL context that GL views and textures share.
        /// </summary>
        RprGLContext GLContext { get; }

        /// <summary>
        /// Runs action with the GL context current, one caller at a time.
        /// </summary>
        void AcquireGL(Action<OpenGL> action);

        /// <summary>
        /// Writes the scene to a ProRender scene file (.frs); a failure throws RprException.
        /// </summary>
        void ExportScene(string fileName);

        IntPtr GetCLCommandQueue();

        IntPtr GetCLContext();

        IntPtr GetCLDevice();

        uint GetObjectId();

        bool IsDeviceEnabled(uint flag);

        void PrintParameterInfo();

        void BeginPrepass();

        void BeginPass();

        void Render();

        void AbortRender();

        void ResetRayCastEpsilon();

        void SetIterations(uint iterations);

        void ReturnObjectId(uint id);

        void UpdateRayCastEpsilon(float cameraDistance);

        void SetRayCastEpsilon(float e);
    }
}
