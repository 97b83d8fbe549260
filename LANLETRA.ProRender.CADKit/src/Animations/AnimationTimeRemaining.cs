/*
 * Estimates how long an animation render has left, using the times of recently finished frames.
 * Call Initialize with the frame count first, then Start before the first FrameComplete, because
 * Start creates the stopwatch that FrameComplete reads. Each FrameComplete stores the frame's
 * time, counts the frame down, recomputes the estimate and restarts timing. ToString turns the
 * stored estimate into text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LANLETRA.ProRender.CADKit.Animations
{
    public class AnimationTimeRemaining
    {
        /// <summary>
        /// Only the last 10 frame times are averaged, so the estimate follows recent changes in
        /// frame speed.
        /// </summary>
        private const int FrameWindowSize = 10;

        private Stopwatch _stopwatch;

        private Queue<TimeSpan> _frameTimeWindow = new Queue<TimeSpan>();

        private int _framesRemaining;

        private TimeSpan _timeRemaining;

        public void Initialize(int totalFrames)
        {
            _frameTimeWindow.Clear();
            _framesRemaining = totalFrames;
        }

        public void Start()
        {
            _stopwatch = Stopwatch.StartNew();
        }

        public void FrameComplete()
        {
            // The stopwatch restarts at the end of each call, so this is the time since Start or
            // the previous FrameComplete.
            _frameTimeWindow.Enqueue(_stopwatch.Elapsed);
            if (_frameTimeWindow.Count > FrameWindowSize)
            {
                _frameTimeWindow.Dequeue();
            }
            _framesRemaining--;

            _timeRemaining = EstimateTimeRemaining();

            _stopwatch = Stopwatch.StartNew();
        }

        public override string ToString()
        {
            // No frame has finished yet, so there is no average to show.
            if (_frameTimeWindow.Count <= 0)
            {
                return "Calculating...";
            }

            if (_framesRemaining <= 0)
            {
                return "Render complete";
            }

            var time = _timeRemaining;
            if (time.TotalMinutes < 1)
            {
                return "Less than 1 minute";
            }

            var ret = "";

            // For 2 h 5 min this gives "2 hours, 5 minutes", and for exactly 1 h it gives "1
            // hour". Minutes is the 0–59 part, not the total.
            var hours = (int)Math.Floor(time.TotalHours);
            if (hours > 0)
            {
                ret += $"{hours} hour{(hours > 1 ? "s" : "")}{(time.Minutes > 0 ? ", " : "")}";
            }

            if (time.Minutes > 0)
            {
                ret += $"{time.Minutes} minute{(time.Minutes > 1 ? "s" : "")}";
            }

            return ret;
        }

        private TimeSpan EstimateTimeRemaining()
        {
            // For example, an average of 3000 ms with 25 frames left gives 75000 ms, which
            // ToString shows as "1 minute".
            return TimeSpan.FromMilliseconds(CalculateAverageFrameTime() * _framesRemaining);
        }

        private double CalculateAverageFrameTime()
        {
            var sum = 0d;
            foreach (var frame in _frameTimeWindow)
            {
                sum += frame.TotalMilliseconds;
            }
            // This is only reached after an Enqueue, so Count is at least 1.
            return sum / _frameTimeWindow.Count;
        }
    }
}
