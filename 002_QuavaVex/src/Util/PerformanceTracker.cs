/*
 * Times app phases with one shared stopwatch. The singleton starts timing a "Startup" sequence on
 * first access. TrackEvent reports the milliseconds elapsed since that start, or since the last
 * Restart, to metrics and the debug log. Restart zeroes the clock and names a new sequence.
 */
using QuavaVex.Models;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuavaVex.Util
{
    class PerformanceTracker
    {
        private string _sequenceName;
        private Stopwatch _sw;
        private static PerformanceTracker _instance;
        public static PerformanceTracker Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Timing begins here, on first access, not at process start.
                    _instance = new PerformanceTracker("Startup");
                }
                return _instance;
            }
        }
        NLog.Logger _logger = NLog.LogManager.GetLogger("Performance");

        private PerformanceTracker(string sequenceName)
        {
            _sw = new Stopwatch();
            _sw.Start();
            _sequenceName = "Performance_" + sequenceName;
        }

        public bool IsPreloaded { get; set; }

        public void TrackEvent(string name)
        {
            var elapsed = _sw.ElapsedMilliseconds;
            // c_int2 records whether the run was marked preloaded, so preloaded and normal timings
            // can be told apart.
            Metrics.Instance.TrackDiagnostic(_sequenceName, new Dictionary<string, string>()
            {
                { "c_str1", name },
                { "c_int1", elapsed.ToString() },
                { "c_int2", IsPreloaded ? "1" : "0" },
            });
            _logger.Debug("{0}.{1}={2}", _sequenceName, name, elapsed);
        }

        public void Restart()
        {
            Restart("Startup");
        }

        public void Restart(string sequenceName)
        {
            _sw.Restart();
            _sequenceName = "Performance_" + sequenceName;
        }
    }
}
