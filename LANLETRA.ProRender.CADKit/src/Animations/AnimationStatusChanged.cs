namespace LANLETRA.ProRender.CADKit.Animations
{
    /// <summary>
    /// Progress report of a running animation. Progress values run from 0 to 1; ErrorMessage is
    /// null unless the animation has an error to show.
    /// </summary>
    public class AnimationStatusChanged
    {
        public AnimationStatus Status { get; }

        public float FrameProgress { get; }

        public float TotalProgress { get; }

        public int RenderedFrames { get; }

        public int TotalFrames { get; }

        public string TimeRemaining { get; }

        public string ErrorMessage { get; }

        public AnimationStatusChanged(AnimationStatus status, float frameProgress, float totalProgress, int renderedFrames,
            int totalFrames, string timeRemaining, string errorMessage)
        {
            Status = status;
            FrameProgress = frameProgress;
            TotalProgress = totalProgress;
            RenderedFrames = renderedFrames;
            TotalFrames = totalFrames;
            TimeRemaining = timeRemaining;
            ErrorMessage = errorMessage;
        }
    }
}
