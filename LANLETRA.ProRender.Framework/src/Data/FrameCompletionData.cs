/*
 * Describes when a single frame counts as finished, either after a time span or after a number of
 * iterations, as chosen by Type. Both limits are kept whatever Type is, so switching mode keeps
 * the other value. The defaults are iterations mode with 100 iterations, and one minute for time
 * mode.
 */
using LANLETRA.ProRender.Framework.Localization;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum FrameCompletionType
    {
        [LocalizedDescription("FrameCompletionTimeDescription")]
        Time,

        [LocalizedDescription("FrameCompletionIterationsDescription")]
        Iterations
    }

    public class FrameCompletionData : IEquatable<FrameCompletionData>
    {
        public FrameCompletionType Type;

        public TimeSpan Time;
        public uint Iterations;

        public FrameCompletionData()
        {
            Type = FrameCompletionType.Iterations;
            Time = TimeSpan.FromMinutes(1);
            Iterations = 100;
        }

        public FrameCompletionData(FrameCompletionData other)
        {
            Type = other.Type;
            Time = other.Time;
            Iterations = other.Iterations;
        }

        public bool Equals(FrameCompletionData other)
        {
            return Type == other.Type &&
                   Time == other.Time &&
                   Iterations == other.Iterations;
        }
    }
}
