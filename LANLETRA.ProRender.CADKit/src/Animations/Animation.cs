/*
 * Renders an animation as a series of still frames and encodes them into a video with an external
 * ffmpeg process. Start sets a per-frame completion override on the renderer, prepares a folder
 * for intermediate frames beside the output file, lets the subclass set up its first frame and
 * starts rendering. Each RenderComplete saves the frame buffer as a numbered PNG. It then either
 * moves the subclass to the next frame and restarts the renderer or, after the last frame,
 * launches the encoder. Status and progress are published as AnimationStatusChanged after every
 * step, and Dispose undoes the renderer overrides and removes the frames unless the model keeps
 * them.
 */
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.Render;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LANLETRA.ProRender.Framework.Utilities;

namespace LANLETRA.ProRender.CADKit.Animations
{
    /// <summary>
    /// Subclasses supply the duration, the first scene state and each following scene state; the
    /// base class runs the render loop through the event handlers it subscribes in its constructor.
    /// </summary>
    public abstract class Animation : IDisposable,
        IEventHandler<RenderIterationComplete>, IEventHandler<RenderComplete>
    {
        /// <summary>
        /// Executable name, resolved against the directory of the executing assembly in
        /// EncodeVideo.
        /// </summary>
        private const string VideoEncoder = "ffmpeg";

        private const string FramesPath = "frames";

        /// <summary>
        /// Keeps its default value until the first render iteration sets Rendering; after that it
        /// is changed by errors, by the encoder's start and by the encoder's exit.
        /// </summary>
        private AnimationStatus _status;

        /// <summary>
        /// Set only at the end of Start, so render events that arrive earlier, including those from
        /// ordinary renders, are ignored by both handlers.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Count of frames saved so far, which is also the 1-based number put into the next frame's
        /// file name.
        /// </summary>
        private int _renderedFrames;
        private int _totalFrames;
        private string _fileName;
        private string _framesPath;
        /// <summary>
        /// Encoder that is running; null before encoding starts and after CloseEncodeProcess.
        /// </summary>
        private Process _encodeProcess;

        /// <summary>
        /// Called once from Start, after the completion override and frame folder are set up and
        /// before the renderer starts, to put the scene into its first frame.
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// Length in seconds; the constructor multiplies it by the frame rate.
        /// </summary>
        protected abstract float GetDuration();

        /// <summary>
        /// Called after each saved frame except the last, before the renderer restarts, to move the
        /// scene on by one frame.
        /// </summary>
        protected abstract void NextFrame();

        protected RprRenderer Renderer { get; }

        protected FrameBuffer FrameBuffer { get; }

        protected IDataService Data { get; }

        protected IEventAggregator Events { get; }

        protected AnimationModel Model { get; }

        protected float FrameProgress { get; private set; }

        /// <summary>
        /// Fraction of frames saved, from 0 to 1.
        /// </summary>
        protected float TotalProgress { get; private set; }

        private readonly AnimationTimeRemaining _estimatedTimeRemaining = new AnimationTimeRemaining();

        public Animation(RprRenderer renderer, FrameBuffer frameBuffer, IDataService data, IEventAggregator events)
        {
            Renderer = renderer;
            FrameBuffer = frameBuffer;
            Data = data;
            Events = events;

            // The handlers receive every render's events from here on; the _started check in each
            // of them filters out renders this animation did not start.
            Events.Subscribe(this);

            Model = data.GetModel<AnimationModel>();

            _fileName = Path.GetFileNameWithoutExtension(Model.Data.FullOutputPath);
            // Example: an output named clip.avi gives a clip_frames folder in the same directory,
            // which later holds clip_0001.png, clip_0002.png and so on.
            _framesPath = Path.Combine(Path.GetDirectoryName(Model.Data.FullOutputPath), _fileName + "_frames");

            // GetDuration runs while this base constructor is still executing, so an override can
            // rely only on state set above, such as Model. Example: 2.5 s at 24 fps gives ceil(60)
            // = 60 frames, 0.1 s gives ceil(2.4) = 3, and a zero duration still yields 1 frame.
            _totalFrames = (int) Math.Max(1.0, Math.Ceiling(GetDuration() * Model.FramesPerSecond));

            _estimatedTimeRemaining.Initialize(_totalFrames);
        }

        public virtual void Dispose()
        {
            // Unsubscribe first so no render event reaches this object while the renderer is reset
            // below.
            Events.Unsubscribe(this);

            // Undo the no-wait mode and completion override that Start applied, then restart the
            // renderer.
            Renderer.SetNoWait(false);
            Renderer.SetCompletionOverride(null);
            Renderer.Restart();

            CloseEncodeProcess();

            if (!Model.KeepFrames)
            {
                DeleteIntermediateFramesDirectory();
            }
        }

        public void Start()
        {
            // The copy is changed, not the scene's own settings; auto-save is turned off so the
            // renderer does not save each frame by itself.
            var completion = Data.SceneData.RenderCompletion.Copy();

            completion.AutoSave.Enabled = false;

            // Any other completion type keeps the settings copied from the scene.
            switch (Model.FrameCompletionType)
            {
                case FrameCompletionType.Time:
                    completion.Type = CompletionType.Time;
                    completion.TimeLimit.TimeSpan = Model.Data.FrameCompletion.Time;
                    break;

                case FrameCompletionType.Iterations:
                    completion.Type = CompletionType.Iterations;
                    completion.PassLimit.LimitCount = Model.Data.FrameCompletion.Iterations;
                    break;
            }

            Renderer.SetCompletionOverride(completion);

            if (!CreateIntermediateFramesDirectory())
            {
                _status = AnimationStatus.IoError;
                Changed($"Unable to create a directory for rendered frames at '{_framesPath}'");
            }

            Initialize();

            // Stop followed by Start begins a fresh render under the override; no-wait mode stays
            // on for the whole animation and is cleared in Dispose.
            Renderer.SetNoWait(true);
            Renderer.Stop();
            Renderer.Start();

            _started = true;
        }

        public void RetryEncode()
        {
            EncodeVideo();
        }

        public void OpenOutputDirectory()
        {
            string outputPath = Model.Data.FullOutputPath;

            if (!File.Exists(outputPath))
            {
                return;
            }

            Process.Start("explorer.exe", @"/select, " + outputPath);
        }

        public void Handle(RenderIterationComplete message)
        {
            // Ignore iterations from renders this animation did not start.
            if (!Renderer.IsStarted || !_started)
            {
                return;
            }

            if (_status != AnimationStatus.Rendering)
            {
                // This is the first iteration.
                _status = AnimationStatus.Rendering;
                // The time estimate is measured from the first iteration, not from the call to
                // Start.
                _estimatedTimeRemaining.Start();
            }

            FrameProgress = message.Progress;

            Changed();
        }

        public void Handle(RenderComplete message)
        {
            if (!Renderer.IsStarted || !_started)
            {
                return;
            }

            try
            {
                // Example: after the 3rd of 60 frames, TotalProgress is 3 / 60 = 0.05 and the file
                // name ends in 0003.
                _renderedFrames++;
                TotalProgress = (float) _renderedFrames / _totalFrames;

                // Write the intermediate frame as a .PNG file.
                string frameStr = _renderedFrames.ToString("D4");
                // The name matches the %04d input pattern that EncodeVideo gives the encoder.
                string filePath = Path.Combine(_framesPath, _fileName + "_" + frameStr + ".png");

                FrameBuffer.WriteToFile(filePath, ImageFormat.Png);

                _estimatedTimeRemaining.FrameComplete();

                // After the last frame the renderer is not restarted; the encoder runs on its own
                // and its exit sets the final status.
                if (_renderedFrames >= _totalFrames)
                {
                    EncodeVideo();
                }
                else
                {
                    // Provide the renderer with new scene data and start again.
                    NextFrame();

                    Renderer.Restart();
                }

                Changed();
            }
            catch (Exception e)
            {
                // On failure the renderer is not restarted here, and the error text is published
                // with the IoError status.
                Log.Error("Error creating intermediate animation frame", e, true);

                _status = AnimationStatus.IoError;
                Changed(e.Message);
            }
        }

        /// <summary>
        /// Runs when the encoder process exits, whatever its exit code; the result is judged only
        /// by whether the output file exists.
        /// </summary>
        private void OnEncodeProcessExit(object sender, System.EventArgs e)
        {
            CloseEncodeProcess();

            // Check that the output video file exists to determine whether encoding succeeded.
            _status = File.Exists(Model.Data.FullOutputPath) ? AnimationStatus.Complete : AnimationStatus.EncodeError;

            Changed();
        }

        /// <summary>
        /// Publishes a snapshot of status, progress and time estimate; errorMessage stays null
        /// unless a caller passes text.
        /// </summary>
        private void Changed(string errorMessage = null)
        {
            Events.Publish(new AnimationStatusChanged(_status, FrameProgress, TotalProgress,
                _renderedFrames, _totalFrames, _estimatedTimeRemaining.ToString(), errorMessage));
        }

        /// <summary>
        /// Returns true when a folder free of old frames is ready. A previous run's folder is
        /// deleted first; if that fails, success still holds when the folder is gone or empty, and
        /// false is returned when old files remain.
        /// </summary>
        private bool CreateIntermediateFramesDirectory()
        {
            try
            {
                if (!DeleteIntermediateFramesDirectory())
                {
                    return !Directory.Exists(_framesPath) || Directory.GetFiles(_framesPath).Length == 0;
                }
                
                Directory.CreateDirectory(_framesPath);
            }
            catch (Exception e)
            {
                Log.Error("Error creating intermediate animation frame directory", e, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the folder is gone or never existed, and false when deletion threw.
        /// </summary>
        private bool DeleteIntermediateFramesDirectory()
        {
            if (!Directory.Exists(_framesPath))
            {
                return true;
            }

            try
            {
                Directory.Delete(_framesPath, true);

                // Wait in 50 ms steps until the folder has really disappeared, so a
                // CreateDirectory that follows does not run against a folder still being removed.
                while (Directory.Exists(_framesPath))
                {
                    Thread.Sleep(50);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error deleting intermediate animation frame directory", e, true);
                return false;
            }

            return true;
        }

        private void EncodeVideo()
        {
            try
            {
                // The video always gets an .avi extension, whatever extension the output path has.
                string videoFileName = Path.ChangeExtension(Model.Data.FullOutputPath, "avi");
                string inputPath = Path.Combine(_framesPath, _fileName + "_");
                string encoderPath = Path.Combine(IoUtilities.GetExecutingDirectory(), VideoEncoder);
                // -r sets the input frame rate to the model's rate, -y overwrites an existing
                // video, the input pattern reads clip_0001.png, clip_0002.png and so on, and -q:v
                // 3 sets the encoder's quality scale.
                string encoderArgs =
                    $"-r {Model.FramesPerSecond} -y -i \"{inputPath}%04d.png\" -q:v 3 \"{videoFileName}\"";

                _encodeProcess = new Process();
                // Must be set before Start, otherwise Process never raises Exited.
                _encodeProcess.EnableRaisingEvents = true;
                _encodeProcess.Exited += OnEncodeProcessExit;
                _encodeProcess.StartInfo.FileName = encoderPath;
                _encodeProcess.StartInfo.Arguments = encoderArgs;
                // With the shell not used, CreateNoWindow stops a console window from appearing.
                _encodeProcess.StartInfo.UseShellExecute = false;
                _encodeProcess.StartInfo.CreateNoWindow = true;
                _encodeProcess.Start();

                _status = AnimationStatus.Encoding;
                Changed();
            }
            catch (Exception e)
            {
                // Releases a process object that was created but could not start.
                CloseEncodeProcess();
                _status = AnimationStatus.EncodeError;
                Changed();

                Log.Error("Error during video file creation", e, true);
            }
        }

        /// <summary>
        /// Returns at once when no encoder is held, so Dispose, the exit handler and the failure
        /// path can all call it.
        /// </summary>
        private void CloseEncodeProcess()
        {
            if (_encodeProcess == null)
            {
                return;
            }

            _encodeProcess.Close();
            _encodeProcess.Dispose();
            _encodeProcess = null;
        }
    }
}
