/*
 * Wraps one native Rpr rendering context. The constructor first sets the global trace folder.
 * Initialize then takes device flags from the config, registers the plugin DLL that sits next to
 * the executable, prepares the shader cache folder and creates the native context; if a
 * multi-device or non-default choice fails, it retries once with the first GPU. The prepass and
 * main scenes are created, and the fixed render parameters applied, only when that succeeds;
 * otherwise Status is Error and both scenes stay null. Callers then switch scenes with
 * BeginPrepass and BeginPass, render, tune the ray-cast epsilon, and borrow a lazily built OpenGL
 * context through AcquireGL under one lock.
 */
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Framework.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SharpGL;

using IConfig = LANLETRA.ProRender.Framework.Config.IConfig;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprContext : RprObject, IRprContext, IDisposable
    {
        /// <summary>
        /// Static and shared by every instance, because tracing is configured on the global zero
        /// context rather than on one context; GetTracePath reads it back.
        /// </summary>
        private static string _tracePath;

        /// <summary>
        /// Creation-flag bitmask fixed in Initialize, possibly replaced by the first-GPU flag on a
        /// retry; IsDeviceEnabled tests bits against it.
        /// </summary>
        private uint _deviceFlags;
        private RprObjectIdPool _objectIds = new RprObjectIdPool();

        // the default ray-cast epsilon triangle intersection testing, a slower but more precise intersection test
        private const float DefaultRayCastEpsilon = 0.0001f;

        // max ray-cast epsilon for triangle intersection testing, a faster but less precise intersection test
        private const float MaxRayCastEpsilon = 0.01f;

        // min ray-cast epsilon for triangle intersection testing
        private const float MinRayCastEpsilon = 0.000001f;

        // The distance from the camera at which the max ray-cast epsilon will be used
        private const float MaxRayCastEpsilonDistance = 10000f;

        // want to get a sense of how far away the boundary of our explicit and implicit bounds are to inform
        // what our raycast epsilon are
        private const float SceneBoundary = 0.0019997999f;

        /// <summary>
        /// Both scenes are created only after a successful Initialize, so they stay null when
        /// Status is Error.
        /// </summary>
        public IRprScene Scene { get; private set; }
        public IRprScene PrepassScene { get; private set; }

        // indicates whether RPR shader cache folder already existed
        public bool ShaderCachePathExists { get; private set; }

        public bool IsUsingCpu { get; private set; }

        /// <summary>
        /// Whether all GPUs used in this context are whitelisted.
        /// </summary>
        public bool AllDevicesWhiteListed { get; private set; }

        /// <summary>
        /// Set once in the constructor: Ready when Initialize returns true, Error when it returns
        /// false. Exceptions thrown inside Initialize, such as a failed plugin registration, leave
        /// the constructor instead of producing Error.
        /// </summary>
        public RprContextStatus Status { get; }

        /// <summary>
        /// The context always runs the Tahoe plugin (see Initialize), never the hybrid one.
        /// </summary>
        public bool IsHybrid => false;

        /// <summary>
        /// Created on first use, sized from the scene resolution given to the constructor.
        /// </summary>
        public RprGLContext GLContext
        {
            get
            {
                lock (_glLock)
                {
                    // Builds the GL context on the first call only, inside the lock, so concurrent
                    // first callers still share one instance.
                    return _glContext ?? (_glContext = new RprGLContext(_sceneData));
                }
            }
        }

        private readonly SceneData _sceneData;
        private readonly object _glLock = new object();
        private RprGLContext _glContext;

        public RprContext(SceneData sceneData, IConfig config)
        {
            _sceneData = sceneData;
            // Trace settings are applied before the native context exists, since SetTracePath
            // works on the global context; a null path switches tracing off.
            SetTracePath(config.Renderer.EnableTrace ? config.Renderer.TracePath : null);
            bool is_inited = Initialize(sceneData, config);
            this.Status = is_inited ? RprContextStatus.Ready : RprContextStatus.Error;

            // On failure the scenes are never made and the parameters below are never sent, so
            // BeginPrepass and BeginPass do nothing.
            if (this.Status == RprContextStatus.Error)
                return;

            this.PrepassScene = new RprScene(this);
            this.Scene = new RprScene(this);

            // Fixed render settings applied to every successfully created context; the values go
            // straight through to the native API.
            Rpr.ContextSetParameter1u(this.Ptr, "transparentbackground", 1u);
            Rpr.ContextSetParameter1u(this.Ptr, "imagefilter.type", 3u);
            Rpr.ContextSetParameter1f(this.Ptr, "imagefilter.gaussian.radius", 1.5f);
            Rpr.ContextSetParameter1f(this.Ptr, "radianceclamp", 10.0f);
        }

        public override void Dispose()
        {
            // Scenes are released before the base object and before the native context they were
            // created from.
            this.Scene.Dispose();
            this.PrepassScene.Dispose();
            base.Dispose();
            Rpr.ObjectDelete(ref _ptr);
        }

        public void Render()
        {
            var timer = Stopwatch.StartNew();
            // Blocks for the native render call; the stopwatch covers only this call, and the
            // elapsed time goes to the detailed debug log.
            Rpr.ContextRender(Ptr);
            Log.DetailedDebug($"Context Render took {timer.GetElapsedSeconds(6)} seconds", false);
        }

        public void AbortRender()
        {
            Rpr.ContextAbortRender(Ptr);
        }

        public void AcquireGL(Action<OpenGL> action)
        {
            // The same lock guards lazy creation in GLContext; reading GLContext here re-enters
            // that lock on the same thread, which a C# lock allows.
            lock (_glLock)
            {
                var context = GLContext;
                context.MakeCurrent();
                try
                {
                    action(context.GL);
                }
                finally
                {
                    // Runs even when the action throws, so the GL context is not left current on
                    // this thread after AcquireGL returns.
                    context.MakeNothingCurrent();
                }
            }
        }

        public void ExportScene(string fileName)
        {
            // Exports only Scene, never PrepassScene.
            Rpr.Check(RprLoadStore.Export(fileName, Ptr, Scene.Ptr, 0, null, IntPtr.Zero));
        }

        public void BeginPrepass()
        {
            // Null when context creation failed, in which case the call does nothing.
            if (this.PrepassScene == null)
            {
                return;
            }
            this.PrepassScene.SetActive(); 
        }

        public void BeginPass()
        {
            if (this.PrepassScene == null)
            {
                return;
            }

            this.Scene.SetActive();
        }

        public uint GetObjectId()
        {
            return _objectIds.Get();
        }

        public void ReturnObjectId(uint id)
        {
            _objectIds.Return(id);
        }

        /// <summary>
        /// Whether a renderer device is in use.
        /// </summary>
        public bool IsDeviceEnabled(uint flag)
        {
            // True only when every bit of flag is set. With flags GPU0|CPU, asking for GPU0 gives
            // true and GPU0|GPU1 gives false; a zero flag always gives true.
            return (_deviceFlags & flag) == flag;
        }

        /// <summary>
        /// Updates the ray-cast epsilon based on the camera distance.
        /// </summary>
        public void UpdateRayCastEpsilon(float cameraDistance)
        {
            // get some sense of how far away the boundary of our explicit and implicit bounds are to inform
            // what our raycast epsilon are
            float l = (cameraDistance + SceneBoundary) / MaxRayCastEpsilonDistance;
            // l is the camera distance as a fraction of MaxRayCastEpsilonDistance, nudged by
            // SceneBoundary. A distance of 5000 gives about 0.5 and 20000 about 2, so far cameras
            // ask Maths.Lerp to go past the max, and the clamp below bounds e by the min and max
            // constants.
            float e = Maths.Lerp(MinRayCastEpsilon, MaxRayCastEpsilon, l);
            e = Maths.Clamp(e, MinRayCastEpsilon, MaxRayCastEpsilon);
            Rpr.ContextSetParameter1f(this.Ptr, "raycastepsilon", e);
        }

        public void SetRayCastEpsilon(float e)
        {
            // Caller values outside the min and max epsilons are pulled back into that range
            // before they reach the native parameter.
            e = Maths.Clamp(e, MinRayCastEpsilon, MaxRayCastEpsilon);
            Rpr.ContextSetParameter1f(this.Ptr, "raycastepsilon", e);
        }

        public void ResetRayCastEpsilon()
        {
            // Restores the fixed default, which lies between the min and max constants.
            Rpr.ContextSetParameter1f(this.Ptr, "raycastepsilon", DefaultRayCastEpsilon);
        }
        
        public void SetIterations(uint iterations)
        {
            Rpr.ContextSetParameter1u(this.Ptr, "iterations", iterations);
        }

        public unsafe IntPtr GetCLContext()
        {
            IntPtr c;
            long p;
            // The native call writes one pointer-sized value straight into the local c through its
            // address, and the written size in p is not used; the device and command-queue getters
            // below follow the same pattern.
            Rpr.ContextGetInfo(Ptr, Rpr.ContextInfo.CL_CONTEXT, IntPtr.Size, new IntPtr((void*)&c), out p);
            return c;
        }

        public unsafe IntPtr GetCLDevice()
        {
            IntPtr c;
            long p;
            Rpr.ContextGetInfo(Ptr, Rpr.ContextInfo.CL_DEVICE, IntPtr.Size, new IntPtr((void*)&c), out p);
            return c;
        }

        public unsafe IntPtr GetCLCommandQueue()
        {
            IntPtr c;
            long p;
            Rpr.ContextGetInfo(Ptr, Rpr.ContextInfo.CL_COMMAND_QUEUE, IntPtr.Size, new IntPtr((void*)&c), out p);
            return c;
        }

        /// <summary>
        /// Sets the path to dump traces for the context.
        /// </summary>
        public static void SetTracePath(string path)
        {
            // Tracing is switched off first and switched back on only after the folder is set, so
            // the folder is in place before tracing starts; a null or whitespace path leaves
            // tracing off.
            Rpr.ContextSetParameter1u(IntPtr.Zero, "tracing", 0u);

            if (string.IsNullOrWhiteSpace(path))
            {
                _tracePath = null;
                return;
            }

            // A missing folder is created here; any IOException from Directory.CreateDirectory
            // reaches the caller, which includes the constructor.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            Rpr.ContextSetParameterString(IntPtr.Zero, "tracingfolder", path);
            _tracePath = path;

            Rpr.ContextSetParameter1u(IntPtr.Zero, "tracing", 1u);
        }

        /// <summary>
        /// Gets the path to dump traces for the context.
        /// </summary>
        public static string GetTracePath() => _tracePath;

        public static string GetShaderCachePath(IConfig config)
        {
            // Appends a folder named API_ followed by the number that Initialize also passes to
            // Rpr.CreateContext, formatted as eight uppercase hex digits.
            return Path.Combine(config.Renderer.ShaderCachePath, $"API_{1061889.ToString("X8")}");
        }

        public static string ContextGetStringParameterInfo(IntPtr context, int paramIndex, Rpr.Parameter paramInfo)
        {
            IntPtr valuePtr = IntPtr.Zero;

            try
            {
                long paramSize;
                // The first call passes size zero and no buffer only to learn the byte count. The
                // second call fills a buffer of exactly that size, which is read as a
                // null-terminated ANSI string; the finally block frees it whether or not reading
                // succeeds.
                Rpr.ContextGetParameterInfo(context, paramIndex, paramInfo, 0, IntPtr.Zero, out paramSize);

                valuePtr = Marshal.AllocHGlobal((int)paramSize);
                Rpr.ContextGetParameterInfo(context, paramIndex, paramInfo, paramSize, valuePtr, out paramSize);

                return Marshal.PtrToStringAnsi(valuePtr);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (valuePtr != IntPtr.Zero) Marshal.FreeHGlobal(valuePtr);
            }
        }

        public static unsafe uint ContextGetUintParameterInfo(IntPtr context, int paramIndex, Rpr.Parameter paramInfo)
        {
            var values = new uint[1];
            long valueSize;
            // The one-element array is pinned so that the native call can write the value straight
            // into it.
            fixed (uint* valuesPtr = &values[0])
                Rpr.ContextGetParameterInfo(context, paramIndex, paramInfo, sizeof(int), (IntPtr)valuesPtr, out valueSize);
            return values[0];
        }

        public static unsafe float ContextGetFloatParameterInfo(IntPtr context, int paramIndex, Rpr.Parameter paramInfo)
        {
            var values = new float[1];
            long valueSize;
            fixed (float* valuesPtr = &values[0])
                Rpr.ContextGetParameterInfo(context, paramIndex, paramInfo, sizeof(int), (IntPtr)valuesPtr, out valueSize);
            return values[0];
        }

        public unsafe void PrintParameterInfo()
        {
            long size;
            long[] paramCount = new long[1];
            // The parameter count comes back as a 64-bit value, written into a pinned one-element
            // array.
            fixed (long* paramCountPtr = &paramCount[0])
                Rpr.ContextGetInfo(this.Ptr, Rpr.ContextInfo.PARAMETER_COUNT, sizeof(long), (IntPtr)paramCountPtr, out size);

            // Each index is read for its name and type, and then for its value according to that
            // type; types other than FLOAT, STRING and UINT leave valStr null.
            for (var paramIndex = 0; paramIndex < paramCount[0]; paramIndex++)
            {
                var name = ContextGetStringParameterInfo(this.Ptr, paramIndex, Rpr.Parameter.NAME_STRING);
                var type = (Rpr.ParameterType)ContextGetUintParameterInfo(this.Ptr, paramIndex, Rpr.Parameter.TYPE);
                string valStr = null;
                switch (type)
                {
                    case Rpr.ParameterType.FLOAT:
                        var f = ContextGetFloatParameterInfo(this.Ptr, paramIndex, Rpr.Parameter.VALUE);
                        valStr = f.ToString();
                        break;

                    case Rpr.ParameterType.STRING:
                        var s = ContextGetStringParameterInfo(this.Ptr, paramIndex, Rpr.Parameter.VALUE);
                        valStr = s;
                        break;

                    case Rpr.ParameterType.UINT:
                        var u = ContextGetUintParameterInfo(this.Ptr, paramIndex, Rpr.Parameter.VALUE);
                        valStr = u.ToString();
                        break;
                }
            }
        }

        private bool Initialize(SceneData sceneData, IConfig config)
        {
            // Computed first, because CreateContext takes this folder as its cache path.
            var cachePath = GetShaderCachePath(config);

            // A default device setting in the config becomes the first GPU here; IsUsingCpu and
            // AllDevicesWhiteListed are both derived from this mask.
            _deviceFlags = RprDevices.GetCreationFlags(config);
            // AllWhiteListed reads the cached device list, so the first context built in a process
            // also probes every GPU slot through temporary contexts.
            this.AllDevicesWhiteListed = RprDevices.AllWhiteListed(_deviceFlags);
            this.IsUsingCpu = (_deviceFlags & (uint)Rpr.CreationFlags.ENABLE_CPU) != 0;

            var plugin = Path.Combine(IoUtilities.GetExecutingDirectory(), "Tahoe64.dll");

            // The plugin must sit in the executing directory; a -1 from registration becomes an
            // exception, which the constructor does not catch.
            int id = Rpr.RegisterPlugin(plugin);
            if (id == -1)
            {
                throw new Exception($"\"Tahoe64.dll\" not registered by \"{plugin}\" path");
            }

            int[] pluginIds = new int[1];
            pluginIds[0] = id;

            // Records whether the cache folder existed before this call, then creates it if it was
            // missing.
            this.ShaderCachePathExists = Directory.Exists(cachePath);

            if (!this.ShaderCachePathExists)
            {
                Directory.CreateDirectory(cachePath);
            }

            try
            {
                Rpr.CreateContext(1061889, pluginIds, pluginIds.Length, (Rpr.CreationFlags)_deviceFlags, IntPtr.Zero, cachePath, out _ptr);
                Rpr.ContextSetActivePlugin(Ptr, id);
            }
            catch (Exception e)
            {
                // A failure with only the first GPU requested is final. For any other mask, the
                // config's DeviceFlags is overwritten with the first-GPU flag and Initialize runs
                // again. That second pass computes exactly this flag, so the recursion stops after
                // one retry, and the changed config stays in place for later readers.
                if (_deviceFlags == (uint)Rpr.CreationFlags.ENABLE_GPU0)
                {
                    Log.Error("Unable to create ProRender context", e, true);
                    return false;
                }
                else
                {
                    // this is possible because GPU could be found but in fact not compatible (e.g. Radeon E5870)
                    // fall back to the default GPU if unable to create context
                    Log.Warning("Unable to create ProRender context - reverting to default GPU", e, true);
                    config.Renderer.DeviceFlags = (uint)Rpr.CreationFlags.ENABLE_GPU0;
                    return Initialize(sceneData, config);
                }                   
            }

            // Logs every discovered device, marks uncertified ones, and shows whether each
            // device's flag bit is in the mask actually used.
            var renderDevices = RprDevices.GetRenderDevices(true);

            foreach (var renderDevice in renderDevices)
            {
                Log.Info(renderDevice.Name + (!renderDevice.IsWhiteListed ? " (uncertified)" : "") + ", enabled = " + IsDeviceEnabled(renderDevice.Flag), true);
            }

            Log.Info("ProRender context initialized", true);
            return true;
        }
    }
}
