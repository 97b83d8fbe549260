/*
 * Times named sections of code in milliseconds. Callers wrap the work in Begin and End on the
 * shared Instance. The name defaults to the calling member's name through CallerMemberName, so a
 * Begin and End in the same method update the same Entry. Entries are created on first use, keep
 * collecting samples, and Print writes their statistics through Log.Info.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LANLETRA.ProRender.Framework.Logging
{
    public class Profiler
    {
        /// <summary>
        /// Each entry has only one Stopwatch, so calling Begin again under the same name before End
        /// restarts that timing.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Min starts at long.MaxValue so that the first sample always replaces it.
            /// </summary>
            long Min = long.MaxValue;
            long Max = 0;

            long Total = 0;
            long Average = 0;
            int Samples = 0;
            string Name { get; set; }
            Stopwatch _timer;

            public Entry(string name)
            {
                this.Name = name;
                this._timer = new Stopwatch();
            }

            public void Begin()
            {
                // The stopwatch is reset before Start so each sample counts only the time since
                // this Begin. End reads the elapsed time without stopping the stopwatch.
                _timer.Reset();
                _timer.Start();
            }

            public void End()
            {
                ++Samples;
                // ElapsedMilliseconds drops fractions, so a section that takes less than a
                // millisecond records 0.
                long elapsed = _timer.ElapsedMilliseconds;
                Min = System.Math.Min(Min, elapsed);
                Max = System.Math.Max(Max, elapsed);

                Total += elapsed;
                // This is integer division: a total of 10 over 3 samples gives an average of 3.
                Average = Total / Samples;
            }

            public void Print()
            {
                Log.Info(Name);
                Log.Info("--------------------------------------------------");
                Log.Info("Smp: " + Samples);
                Log.Info("Ttl: " + Total);
                Log.Info("Avg: " + Average);
                Log.Info("Min: " + Min);
                Log.Info("Max: " + Max);
                Log.Info("");
            }
        }

        private Dictionary<string, Entry> _entries;

        private static Profiler _instance;
        public static Profiler Instance
        {
            get
            {
                if (_instance == null) _instance = new Profiler();
                return _instance;
            }
        }
        object _lock = new object();

        Profiler()
        {
            _entries = new Dictionary<string, Entry>();
        }

        /// <summary>
        /// Begin and End both lock, because both may add to the shared dictionary through GetEntry.
        /// </summary>
        public void Begin([CallerMemberName] string name = "")
        {
            lock (_lock)
            {
                GetEntry(name).Begin();
            }
        }

        public void End([CallerMemberName] string name = "")
        {
            lock (_lock)
            {
                GetEntry(name).End();
            }
        }

        public void Print()
        {
            // When no section has been timed, nothing is logged, not even the heading.
            if (_entries.Count <= 0) return;

            Log.Info("Profiler");
            Log.Info("--------------------------------------------------");
            foreach (var entry in _entries.Values)
            {
                entry.Print();
            }
        }

        private Entry GetEntry(string name)
        {
            Entry entry = null;
            // Keys use the default string comparer, so names that differ only in case get separate
            // entries.
            if (!this._entries.TryGetValue(name, out entry))
            {
                entry = new Entry(name);
                _entries.Add(name, entry);
            }

            return entry;
        }

    }
}
