/*
 * Defines the messages the renderer publishes through its event aggregator: lifecycle notices,
 * per-iteration progress, completion, autosave requests and errors. Types derived from
 * RendererEvent carry the publishing RprRenderer. RenderComplete and RenderCompletionChanged carry
 * nothing, RenderAutoSave carries the autosave settings, and RenderError carries a user message
 * that is built once, at construction.
 */
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Core
{
    public abstract class RendererEvent
    {
        public RprRenderer Renderer { get; }

        public RendererEvent(RprRenderer renderer)
        {
            Renderer = renderer;
        }
    }

    public class RendererInitialized : RendererEvent
    {
        public RendererInitialized(RprRenderer renderer) : base(renderer)
        {
        }
    }

    public class RendererTerminating : RendererEvent
    {
        public RendererTerminating(RprRenderer renderer) : base(renderer)
        {
        }
    }

    public class RenderComplete
    {
    }

    public class RenderCompletionChanged
    {
    }

    public class RenderAutoSave
    {
        public AutoSaveData SaveData { get; }
        public RenderAutoSave(AutoSaveData saveData)
        {
            SaveData = saveData;
        }
    }

    public class RenderIterationStarted : RendererEvent
    {
        public RenderIterationStarted(RprRenderer renderer) : base(renderer)
        {
        }
    }

    public class RenderIterationComplete : RendererEvent
    {
        public int Iteration { get; }

        /// <summary>
        /// Fraction of the completion limit that has been reached. It is not clamped, so a
        /// time-limited render can report more than 1.
        /// </summary>
        public float Progress { get; }

        public bool Interactive { get; }


        public RenderIterationComplete(RprRenderer renderer, int iteration, float progress, bool interactive) : base(renderer)
        {
            Iteration = iteration;
            Progress = progress;
            Interactive = interactive;
        }
    }

    public class RenderIterationCancelled : RendererEvent
    {
        public RenderIterationCancelled(RprRenderer renderer) : base(renderer)
        {
        }
    }

    public class RenderError
    {
        public string Name { get; }

        public string Message { get; }

        public bool IsCritical { get; }


        public RenderError(string name, bool isCritical)
        {
            Name = name;
            IsCritical = isCritical;
            // This must be set after Name and IsCritical, because GetMessage reads both.
            Message = GetMessage();
        }


        /// <summary>
        /// Builds the text shown to the user: a header line, a blank line, then the error name. For
        /// example, name "Invalid image" with isCritical false gives "…encountered an error:"
        /// followed by "Invalid image". Critical errors also get closing advice to save and
        /// restart.
        /// </summary>
        private string GetMessage()
        {
            string message = "Radeon ProRender has encountered a";
            // Picks the article: critical gives "encountered a critical error:", and non-critical
            // joins "a" and "n error:" into "encountered an error:".
            message += IsCritical ? " critical error:" : "n error:";
            message += "\n\n";

            message += Name;

            if (IsCritical)
            {
                message += "\n\nIt is recommended that you save a copy of your work and restart.";
            }

            return message;
        }
    }
}
