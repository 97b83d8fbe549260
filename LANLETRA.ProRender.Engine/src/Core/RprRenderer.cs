/*
 * Runs a ProRender render on a dedicated background thread and exposes start, stop, pause and
 * restart controls to other threads. Initialize copies the scene data, creates the native context,
 * a denoiser context when rendering on GPU, and the subsystem tree, then starts Update. Update
 * loops: it refreshes the systems, renders a prepass and an iteration, checks completion, then
 * waits. The control methods only set flags and release the thread's waits, and the loop acts on
 * them in its next pass. RenderLock serialises refreshes, passes, export and disposal, and
 * completion is judged against either a time limit or an iteration limit, with autosave events
 * along the way.
 */
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Engine.Core.Rif;
using System;
using System.Threading;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprRenderer : IRprRenderer, IEventHandler<SceneDataChanged>
    {
        #region Properties

        public IRprContext Context { get; private set; }

        public RifContext RifContext { get; private set; }

        public bool DenoiserEnabled { get; private set; }

        public IRprRendererSystems Systems { get; private set; }

        public bool IsInitialized { get; private set; }

        public bool IsStarted { get; private set; }

        public bool IsPaused { get; private set; }

        /// <summary>
        /// False while waiting to start, while paused, and once the completion limit has been
        /// reached.
        /// </summary>
        public bool IsRendering { get => IsStarted && !IsPaused && !IsComplete; }

        public bool IsComplete { get => _completionMatched; }

        public bool IsInteractive { get => _interactiveController.Interactive; }

        public bool IsUsingCpu { get => Context.IsUsingCpu; }

        protected IEventAggregator Events { get; }

        /// <summary>
        /// An override set by SetCompletionOverride wins over the scene's completion settings.
        /// Setting the override to null falls back to the scene's settings.
        /// </summary>
        private CompletionData CompletionData => _overrideCompletionData ?? _completionData;

        public int Iteration { get; private set; }

        public object RenderLock => _renderLock;

        /// <summary>
        /// When the frame buffers ask for a prepass, one runs before each iteration while Iteration
        /// is 0 to 20, which covers the first 21 passes.
        /// </summary>
        private bool PrepassRequired => Systems.FrameBuffers.PrepassRequired && Iteration <= PrepassIterations;

        #endregion

        private const int PrepassIterations = 20;

        /// <summary>
        /// The longest time, in milliseconds, that the loop waits for render syncs between
        /// iterations.
        /// </summary>
        private int _renderWaitTimeout = 500;

        private Thread _thread;
        private AutoResetEvent _refreshWait;
        /// <summary>
        /// Counts down once per registered render sync. ContinueRender signals it, and the loop
        /// resumes early when it reaches zero. With no syncs registered it starts at zero and never
        /// blocks.
        /// </summary>
        private CountdownEvent _renderWait;
        private int _renderSyncCount = 0;

        private RprInteractiveController _interactiveController;

        private CompletionData _completionData;
        private CompletionData _overrideCompletionData;
        private bool _completionMatched = false;

        private DateTime _lastAutoSaveTime = DateTime.Now;

        private DateTime _renderStartTime = DateTime.Now;
        private DateTime _renderPauseTime = DateTime.Now;

        private bool _running = false;
        /// <summary>
        /// Restart sets this flag from any thread. The loop clears the frame buffers and zeroes
        /// Iteration only when it next runs while started and unpaused.
        /// </summary>
        private bool _restart = false;
        /// <summary>
        /// Start sets this flag, and the loop turns it into IsStarted after its next refresh.
        /// </summary>
        private bool _starting = false;
        private bool _noWait = false;

        private SceneData _sceneData;


        /// <summary>
        /// Static, so every renderer instance shares one lock.
        /// </summary>
        private static object _renderLock = new object();


        public RprRenderer(IEventAggregator events)
        {
            Events = events;

            _interactiveController = new RprInteractiveController(this);
        }

        /// <summary>
        /// Releases the subsystems, then the context and the denoiser context, then the wait
        /// handles. Any failure is logged rather than thrown, and the event subscription is removed
        /// regardless.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Systems.Dispose();
                Context.Dispose();
                RifContext?.Dispose();

                Systems = null;
                Context = null;

                _refreshWait.Dispose();
                _renderWait.Dispose();

                _refreshWait = null;
                _renderWait = null;
            }
            catch(Exception e)
            {
                Log.Error("Error while disposing renderer", e);
            }
            finally
            {
                Events.Unsubscribe(this);
            }

            Log.Info("Renderer shut down");
            Log.MemoryUsage();
        }

        public void Initialize(SceneData sceneData, IConfig config)
        {
            if(IsInitialized)
            {
                return;
            }

            lock(RenderLock)
            {
                // Keeps a private copy of the scene data, so later edits reach the renderer only
                // through Handle.
                _sceneData = sceneData.Copy();

                Events.Subscribe(this);

                Context = new RprContext(_sceneData, config);

                /*
                 * Denoiser is automatically turned off if using CPU
                 */
                if(!Context.IsUsingCpu)
                {
                    // The denoiser builds its RIF context on the OpenCL context, device and
                    // command queue that the GPU context already uses.
                    DenoiserEnabled = true;
                    
                    IntPtr clContext = Context.GetCLContext();
                    IntPtr clDevice = Context.GetCLDevice();
                    IntPtr clQueue = Context.GetCLCommandQueue();

                    RifCL.CreateContextFromOpenClContext(Rif.Rif.RIF_API_VERSION, clContext, clDevice, clQueue, null, out IntPtr rifContext);

                    RifContext = new RifContext(rifContext);
                }
                else
                {
                    Log.Warning("Denoiser off. Reason: denoiser not supported for CPU render");
                    RifContext = null;
                    DenoiserEnabled = false;
                }
                

                // The systems are built only after Context and RifContext have been set.
                Systems = new RprRendererSystems(this, Events);

                ResetRenderCompletion();
                ResetAutosaveTime();

                Systems.Initialize(_sceneData, config);

                IsInitialized = true;

                Events.Publish(new RendererInitialized(this));

                /*
                 * Thread setup
                 */
                IsStarted = false;
                // The thread starts idle. It blocks on the refresh wait until Start or a continue
                // call releases it.
                IsPaused = false;

                _running = true;

                _refreshWait = new AutoResetEvent(false);
                // Uses the sync count registered so far. ResetWaits reapplies the current count on
                // every loop.
                _renderWait = new CountdownEvent(_renderSyncCount);

                _thread = new Thread(Update);
                // A background thread does not keep the process alive.
                _thread.IsBackground = true;
                _thread.Name = "RadeonProRender";
                _thread.Start();

                Log.Info("Renderer initialized");
            }
        }

        public void Terminate(int timeout)
        {
            if(!IsInitialized)
            {
                return;
            }

            Profiler.Instance.Print();

            Events.Publish(new RendererTerminating(this));

            /*
            * Thread cleanup
            */
            _running = false;

            // With _running cleared, releasing both waits lets the loop reach its exit check
            // instead of staying blocked.
            IsStarted = false;
            IsInitialized = false;

            if(_thread == null)
            {
                return;
            }

            ContinueWaits();

            // If the thread does not finish within the timeout it is aborted, so disposal does not
            // wait on it indefinitely.
            if (!_thread.Join(timeout))
            {
                _thread.Abort();
            }

            _thread = null;

            // Disposal takes RenderLock, so it cannot run during a pass or a refresh on another
            // thread.
            lock(RenderLock)
            {
                Dispose();
            }
        }

        public void Start()
        {
            if(IsStarted)
            {
                return;
            }

            // IsStarted is not set here. The loop sets it after its next refresh, then goes round
            // once more before rendering.
            _starting = true;

            ResetRenderCompletion();
            ResetAutosaveTime();

            Iteration = 0;

            // A paused renderer is resumed, so the pause span is discounted. Otherwise the waits
            // are released to wake the loop.
            if(IsPaused)
            {
                Resume();
            }
            else
            {
                ContinueWaits();
            }
        }

        public void Stop()
        {
            if(!IsStarted)
            {
                return;
            }

            // Stopping leaves the frame buffers untouched. Restart only flags them to be cleared
            // when rendering next runs.
            IsStarted = false;
            IsPaused = false;

            Restart();
        }

        public void Pause()
        {
            if(IsPaused)
            {
                return;
            }

            // The pause start is recorded so that Resume can shift the clocks by the length of the
            // pause.
            _renderPauseTime = DateTime.Now;

            IsPaused = true;
        }

        public void Resume()
        {
            if(!IsPaused)
            {
                return;
            }

            // Shifts the start and autosave clocks by the pause length, so paused time counts
            // toward neither limit. For example, starting at 0 s, pausing at 60 s and resuming at
            // 180 s moves the start to 120 s, leaving 60 s elapsed.
            TimeSpan pauseSpan = DateTime.Now - _renderPauseTime;
            _renderStartTime += pauseSpan;
            _lastAutoSaveTime += pauseSpan;

            IsPaused = false;

            ContinueWaits();
        }

        public void Restart()
        {
            ResetRenderCompletion();
            ResetAutosaveTime();

            _restart = true;
        }

        public void Abort()
        {
            // Takes no lock, so it can be called while another thread's pass holds RenderLock.
            Context.AbortRender();
        }

        /// <summary>
        /// Renders one pass on the calling thread, with an optional refresh first.
        /// </summary>
        public void RenderImmediate(bool refresh)
        {
            lock(RenderLock)
            {
                if(refresh)
                {
                    Refresh();

                    /*
                     * Additional add: we need to clear the frame buffers to prevent
                     * EditorRenderer from rendering 20 times before displaying the
                     * live frame buffer
                     */
                    Systems.FrameBuffers.Clear();
                }

                // Passing immediate skips the cancellation check in RenderIteration, so this pass
                // is counted even when the renderer is stopped or paused.
                Render(true);
            }
        }

        public void SetCompletionOverride(CompletionData data)
        {
            lock(RenderLock)
            {
                _overrideCompletionData = data;
                // Resets the time and completion state, so the new criteria are judged from now.
                ResetRenderCompletion();
            }
        }

        public void SetNoWait(bool noWait)
        {
            // When true, Wait returns at once and the loop renders iterations back to back.
            _noWait = noWait;
        }

        public void SetInteractiveMode(RprInteractiveController.Mode mode)
        {
            _interactiveController.SetMode(mode);
        }

        public void SetInteractive(bool interactive, float scale = 1.0f)
        {
            _interactiveController.Set(interactive, scale);
        }

        public void ContinueRefresh()
        {
            _refreshWait?.Set();
        }

        public void ContinueRender()
        {
            if(_renderWait == null)
            {
                return;
            }

            // CountdownEvent.Signal throws once the count is zero, so extra calls are ignored
            // instead.
            if(_renderWait.CurrentCount <= 0)
            {
                return;
            }

            _renderWait.Signal();
        }

        public void ContinueWaits()
        {
            if(_refreshWait == null || _renderWait == null)
            {
                return;
            }

            // Releases both waits: the refresh event and every outstanding render sync.
            _refreshWait.Set();

            int count = _renderWait.CurrentCount;

            if(count > 0)
            {
                _renderWait.Signal(count);
            }
        }

        public void AddRenderSync()
        {
            // The new count takes effect when ResetWaits next rebuilds the countdown at the top of
            // the loop.
            _renderSyncCount++;
        }

        public void SetRenderWaitTimeout(int timeout)
        {
            _renderWaitTimeout = timeout;
        }

        public void RemoveRenderSync()
        {
            _renderSyncCount--;
        }

        /// <summary>
        /// Writes the main scene, with its material system, as glTF. Runs under RenderLock, so it
        /// never overlaps a pass; a failure throws RprException.
        /// </summary>
        public unsafe void ExportSceneAsGltf(string fileName)
        {
            lock(RenderLock)
            {
                var materialSystem = Systems.Materials.System;
                // The scene handle is copied into a local so its address can be passed as a
                // one-element scene array, which is why the count is 1.
                var scene = Context.Scene.Ptr;
                RprGLTF.ExportToGLTF(fileName, Context.Ptr, materialSystem.Ptr, materialSystem.XPtr, new IntPtr(&scene), 1);
            }
        }

        public void Handle(SceneDataChanged message)
        {
            _sceneData = message.Data.Copy();

            CompletionData completionData = _sceneData.RenderCompletion.Copy();

            // Nothing else happens when the completion settings are unchanged.
            if(completionData.Equals(_completionData))
            {
                return;
            }

            if(_completionData != null)
            {
                if(completionData.Type != _completionData.Type)
                {
                    // Switching between a time limit and an iteration limit restarts the time
                    // clock and clears the completed flag.
                    ResetRenderCompletion();
                }

                if(completionData.AutoSave != _completionData.AutoSave)
                {
                    // A changed autosave setting restarts the autosave cycle from now.
                    _lastAutoSaveTime = DateTime.Now;
                }
            }

            _completionData = completionData;
            // Passing IsPaused keeps the current pause out of the elapsed time. As a result,
            // raising a limit can clear IsComplete and lowering a limit can set it.
            _completionMatched = AreCompletionCriteriaMet(IsPaused);

            Events.Publish(new RenderCompletionChanged());
        }

        private void ResetRenderCompletion()
        {
            _renderStartTime = DateTime.Now;
            _renderPauseTime = DateTime.Now;
            _completionMatched = false;
        }

        private void ResetAutosaveTime()
        {
            _lastAutoSaveTime = DateTime.Now;
        }

        /// <summary>
        /// Called after each rendered iteration. Once a match is found it sticks until
        /// ResetRenderCompletion. While paused, nothing is checked or saved.
        /// </summary>
        private bool CheckCompletionCriteria()
        {
            if(_completionMatched)
            {
                return true;
            }

            if(IsPaused)
            {
                return false;
            }

            AutoSaveData autosave = CompletionData.AutoSave;

            // On completion, an autosave is requested alongside RenderComplete when autosave is
            // enabled.
            if(AreCompletionCriteriaMet())
            {
                _completionMatched = true;

                Events.Publish(new RenderComplete());

                if(autosave.Enabled)
                {
                    Events.Publish(new RenderAutoSave(autosave));
                }

                Log.Info($"Render complete - iterations: {Iteration}");

                return true;
            }

            // Otherwise a periodic autosave fires every MinuteCycle minutes. For example, with 5,
            // the first fires after 5 minutes of unpaused time, and then the autosave clock
            // restarts.
            TimeSpan autoSaveTimer = DateTime.Now - _lastAutoSaveTime;

            if(autosave.Enabled && autoSaveTimer.TotalMinutes >= autosave.MinuteCycle)
            {
                ResetAutosaveTime();

                Events.Publish(new RenderAutoSave(autosave));
            }

            return false;
        }

        private bool AreCompletionCriteriaMet(bool paused = false)
        {
            switch(CompletionData.Type)
            {
                case CompletionType.Time:
                {
                    // With no iterations there is no average to extrapolate from, and this check
                    // also avoids dividing by zero.
                    if(Iteration <= 0)
                    {
                        return false;
                    }

                    // While paused, the start is pushed forward by the pause so far, so paused
                    // time is not counted.
                    DateTime start = paused ? (_renderStartTime + (DateTime.Now - _renderPauseTime)) : _renderStartTime;
                    TimeSpan span = DateTime.Now - start;

                    // Adds one average iteration length, so the render completes once another
                    // iteration is expected to reach the limit. For example, 10 s over 5
                    // iterations becomes 12 s, which meets a 12 s limit.
                    span += TimeSpan.FromMilliseconds(span.TotalMilliseconds / Iteration);

                    return span >= CompletionData.TimeLimit.TimeSpan;
                }
                case CompletionType.Iterations:
                {
                    return Iteration >= CompletionData.PassLimit.LimitCount;
                }
            }

            // Completion types not handled above never complete.
            return false;
        }

        /// <summary>
        /// Body of the render thread. It runs until _running is cleared or an exception escapes.
        /// </summary>
        private void Update()
        {
            try
            {
                while(_running)
                {
                    // Rearms both waits before this pass's refresh and render, so only continue
                    // calls made after this point release the next wait.
                    ResetWaits();
                    Refresh();

                    if (_starting)
                    {
                        IsStarted = true;
                        _starting = false;
                        // Goes round again so that a fresh refresh runs before the first
                        // iteration.
                        continue;
                    }

                    // A pending restart is applied only while rendering is active, so the buffers
                    // are cleared just before the next iteration rather than while stopped.
                    if(_restart && IsStarted && !IsPaused)
                    {
                        Systems.FrameBuffers.Clear();

                        _restart = false;
                        Iteration = 0;
                    }

                    if(IsStarted && !IsPaused && !IsComplete)
                    {
                        Render();

                        // Completion is checked after each iteration. Once it matches, IsComplete
                        // turns true and the next Wait blocks on the refresh event.
                        CheckCompletionCriteria();

                        Wait();
                    }
                    else
                    {
                        // The idle state: sleeps until a refresh or continue call sets the event.
                        _refreshWait.WaitOne();
                    }
                }
            }
            catch(ThreadAbortException e)
            {
                Log.Error("Render thread aborted", e);
            }
            catch(RprException e)
            {
                // Any escaping exception ends the render thread after publishing a RenderError.
                // Exception types not caught specifically are always reported as critical.
                Events.Publish(new RenderError(e.ErrorName, e.IsCritical));

                Log.Error("ProRender error during render update", e);
            }
            catch(RifException e)
            {
                Events.Publish(new RenderError(e.ErrorName, e.IsCritical));

                Log.Error("ProRender error during render update", e);
            }
            catch(Exception e)
            {
                Events.Publish(new RenderError("Unknown error", true));

                Log.Error("Error during render update", e);
            }
            finally
            {
                // Marks the renderer as stopped and the loop as finished, whatever ended the
                // thread.
                IsStarted = false;
                _running = false;
            }
        }

        private void BeginPrepass()
        {
            Context.BeginPrepass();
            Systems.FrameBuffers.BeginPrepass();
        }

        private void BeginPass()
        {
            Context.BeginPass();
            Systems.FrameBuffers.BeginPass();
        }

        private void RenderPrepass()
        {
            if(!PrepassRequired)
            {
                return;
            }

            BeginPrepass();
            Context.Render();
        }

        private void RenderIteration(bool immediate = false)
        {
            Events.Publish(new RenderIterationStarted(this));

            BeginPass();
            Context.Render();

            if (!immediate)
            {
                // A stop, pause or restart that arrived during the pass discards it: Iteration is
                // not advanced and no progress is published.
                if (!IsStarted || IsPaused || _restart)
                {
                    Events.Publish(new RenderIterationCancelled(this));
                    return;
                }
            }

            Iteration++;

            IterationComplete();
        }

        private void Render(bool immediate = false)
        {
            lock(RenderLock)
            {
                try
                {
                    // Both passes run within one RenderLock hold, so a refresh cannot slip in
                    // between the prepass and the iteration.
                    RenderPrepass();
                    RenderIteration(immediate);
                }
                catch(RprException e)
                {
                    // An aborted pass counts as a cancellation: the iteration count restarts at
                    // zero and the loop continues. Any other error propagates to Update and ends
                    // the thread.
                    if(e.Status == Rpr.Status.ERROR_ABORTED)
                    {
                        Iteration = 0;

                        Events.Publish(new RenderIterationCancelled(this));

                        return;
                    }

                    throw e;
                }
            }
        }

        private void IterationComplete()
        {
            // The frame buffers are resolved before progress is computed and published.
            Systems.FrameBuffers.Resolve();

            float progress = CalculateRenderProgress();

            Events.Publish(new RenderIterationComplete(this, Iteration, progress, _interactiveController.Interactive));
        }

        private int UpdateInternalIterations()
        {
            int start = PrepassIterations;
            int stop = PrepassIterations;
            int max = 10;

            uint iterations = (uint) Math.Max(Math.Min(Math.Round(((Iteration - start) / (float) stop) * max), max), 1);

            /*
             * If we have a limit iteration completion type and we are about to go over that count we want to limit the
             * iteration attempt
             */
            if(CompletionData.Type == CompletionType.Iterations)
            {
                uint limit = CompletionData.PassLimit.LimitCount;
                if( (Iteration + iterations) > limit)
                {
                    iterations = limit - (uint)Iteration;
                }
            }

            Context.SetIterations(iterations);

            return (int) iterations;
        }

        private float CalculateRenderProgress()
        {
            float progress = 0f;

            switch(CompletionData.Type)
            {
                case CompletionType.Time:
                {
                    TimeSpan span = DateTime.Now - _renderStartTime;

                    double limit = CompletionData.TimeLimit.TimeSpan.TotalMilliseconds;
                    // Elapsed time over the limit, not clamped. For example, 30 s into a 60 s
                    // limit gives 0.5. A zero or negative limit reports 1.
                    progress = limit <= 0 ? 1f : (float) (span.TotalMilliseconds / limit);

                    break;
                }
                case CompletionType.Iterations:
                {
                    uint limit = CompletionData.PassLimit.LimitCount;
                    // For example, 25 iterations of a 100-iteration limit gives 0.25.
                    progress = Iteration / (float)limit;

                    break;
                }
            }

            return progress;
        }

        private void Refresh()
        {
            lock(RenderLock)
            {
                RprSystem.RefreshFlags flags = Systems.Refresh();

                // The interactive controller is updated before the restart decision, because a
                // change of interactive state also forces a restart.
                _interactiveController.Update(flags);

                // Restart only sets a flag. The buffers are cleared when the loop next renders.
                if (_interactiveController.Changed || flags.HasFlag(RprSystem.RefreshFlags.RestartRender))
                {
                    Restart();
                }
                else if(flags.HasFlag(RprSystem.RefreshFlags.ResolveFrameBuffer))
                {
                    // When no further iterations are coming, a resolve request re-resolves and
                    // republishes the current image so that changes still appear.
                    if(IsPaused || IsComplete)
                    {
                        IterationComplete();
                    }
                }
            }
        }

        private void Wait()
        {
            if(_noWait)
            {
                return;
            }

            // When not rendering, waits indefinitely for a refresh or continue call. When
            // rendering, waits for all render syncs, up to the timeout.
            if(!IsStarted || IsPaused || IsComplete)
            {
                _refreshWait.WaitOne();
                return;
            }

            _renderWait.Wait(_renderWaitTimeout);
        }

        private void ResetWaits()
        {
            // Both waits are null after Dispose, so the loop skips rearming them.
            if(_refreshWait == null || _renderWait == null)
            {
                return;
            }

            _refreshWait.Reset();
            _renderWait.Reset(_renderSyncCount);
        }
    }
}
