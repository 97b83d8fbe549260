using System;
using System.Diagnostics;

namespace RprArithmeticCompositePatterns
{
    /// <summary>
    /// Used to trace the execution time of a method call
    /// Can be used like
    /// using (new LogPerformance("CalculatePerformance", LogPerformance))
    /// {
    ///     // the code to be measured
    /// }
    /// </summary>
    public class LogPerformance : IDisposable
    {
        private readonly string _blockName;

        private readonly Stopwatch _stopWatch;

        private readonly Action<string, bool> _logger;

        #region CTOR
        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="blockName">The name of the block of code being tracked</param>
        /// <param name="logger">The function to be executed</param>
        public LogPerformance(string blockName, Action<string, bool> logger)
        {
            // Whitespace-only names are rejected as well, with the same exception type as a null
            // name.
            if (string.IsNullOrWhiteSpace(blockName))
            {
                throw new ArgumentNullException("blockName");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            _blockName = blockName;
            _logger = logger;

            // The stopwatch is started last, so the argument checks are not part of the measured
            // time.
            _stopWatch = new Stopwatch();
            _stopWatch.Start();
        }
        #endregion

        #region Clear code
        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // Only the first Dispose logs; any later call does nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _stopWatch.Stop();

                    // ElapsedMilliseconds is whole milliseconds, so a block that runs 0.9 ms
                    // reports 0ms.
                    string message = $"{_blockName} finished. Elapsed: [{_stopWatch.ElapsedMilliseconds}ms]";

                    _logger(message, true);
                }

                disposedValue = true;
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
