/*
 * Converts a stopwatch's elapsed ticks to seconds using its frequency, rounded to six decimals by
 * default.
 */
using System;
using System.Diagnostics;

namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class StopwatchExtensions
    {
        public static double GetElapsedSeconds(this Stopwatch stopwatch, int decimals = 6)
        {
            return Math.Round((double)stopwatch.ElapsedTicks / Stopwatch.Frequency, decimals);
        }
    }
}
