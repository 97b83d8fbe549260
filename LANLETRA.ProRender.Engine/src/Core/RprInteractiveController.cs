/*
 * Decides when the renderer runs in interactive mode and pushes that state into the core and
 * frame-buffer systems. The renderer calls Update with the flags from each refresh, then reads
 * Changed to decide whether to restart the render. In Auto mode, system flags start and stop
 * interactivity and a one-second timer ends it. In Manual mode, the controller follows the value
 * given to Set. In Disabled mode, interactivity is forced off on every update.
 */
using System.Diagnostics;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprInteractiveController
    {
        public enum Mode
        {
            Disabled,
            Auto,
            Manual,
        }

        /// <summary>
        /// Milliseconds that Auto mode stays interactive after the most recent start.
        /// </summary>
        private const int Duration = 1000;

        public bool Interactive { get; private set; }

        /// <summary>
        /// True only when the last Update flipped Interactive. A scale change on its own leaves it
        /// false.
        /// </summary>
        public bool Changed { get; private set; }

        public float Scale { get; private set; } = 1f;


        private RprRenderer Renderer { get; }


        private Mode _mode = Mode.Auto;

        /// <summary>
        /// Requested values from Set. Interactive and Scale hold what was last applied to the
        /// systems.
        /// </summary>
        private bool _interactive;
        private Stopwatch _timer = new Stopwatch();
        private float _scale = 1f;


        public RprInteractiveController(RprRenderer renderer)
        {
            Renderer = renderer;
        }
        

        public void SetMode(Mode mode)
        {
            _mode = mode;
        }

        public void Set(bool interactive, float scale = 1f)
        {
            _interactive = interactive;
            _scale = scale;
        }

        public void Update(RprSystem.RefreshFlags flags)
        {
            bool interactive = Interactive;

            switch (_mode)
            {
                case Mode.Auto: UpdateAuto(flags); break;
                case Mode.Manual: UpdateManual(); break;
                case Mode.Disabled: Stop(); break;
            }

            Changed = Interactive != interactive;
        }

        private void UpdateAuto(RprSystem.RefreshFlags flags)
        {
            // Start resets the timer every time, so repeated start flags keep interactivity alive.
            // For example, flags at 0 ms and 800 ms end it at the first Update at or after 1800
            // ms, not at 1000 ms.
            if(flags.HasFlag(RprSystem.RefreshFlags.StartInteractiveMode))
            {
                Start();
            }

            if(flags.HasFlag(RprSystem.RefreshFlags.StopInteractiveMode))
            {
                Stop();
            }

            // A stopped timer keeps its elapsed value. Once the timer has expired, every update
            // calls Stop again, and Stop returns early while nothing has changed.
            if(_timer.ElapsedMilliseconds >= Duration)
            {
                Stop();
            }
        }

        private void UpdateManual()
        {
            if(_interactive)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
        

        private void Start()
        {
            // Keeps Disabled mode from turning interactivity on, even though a flag asked for it.
            if(_mode == Mode.Disabled)
            {
                return;
            }

            SetInteractive(true);
            _timer.Reset();
            _timer.Start();
        }

        private void Stop()
        {
            SetInteractive(false);
            _timer.Stop();
        }

        private void SetInteractive(bool interactive)
        {
            // Skips the native calls when neither the state nor the requested scale has changed.
            if (Interactive == interactive && _scale == Scale)
            {
                return;
            }

            Renderer.Systems.Core.SetInteractive(interactive);

            // Auto mode toggles the frame buffers' own interactive setting. Manual mode drives
            // them by scale instead, restoring 1 when leaving interactive mode.
            if (_mode == Mode.Auto)
            {
                Renderer.Systems.FrameBuffers.SetInteractive(interactive);
            }
            else
            {
                if (interactive)
                {
                    Renderer.Systems.FrameBuffers.SetScale(_scale);
                }
                else
                {
                    Renderer.Systems.FrameBuffers.SetScale(1f);
                }
            }

            Interactive = interactive;
            Scale = _scale;
        }
    }
}
