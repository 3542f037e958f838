/*
 * Detects whether the previous run of the app ended cleanly by comparing startup and shutdown
 * timestamps, stored as UTC ticks under a per-user registry key. StartupEvent runs its check once
 * per process: it reports the previous session as a success or failure metric, then stamps the new
 * startup time. ShutdownEvent stamps the shutdown time. A later startup sees success only if
 * ShutdownEvent ran after the previous StartupEvent.
 */
using QuavaVex.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuavaVex.Util
{
    internal class CrashRateTracker
    {
        public enum FailedShutdownReason
        {
            Unknown = 0,
            Crash = 1
        }

        private bool _crashRateMetricSent = false;
        private static CrashRateTracker _instance = null;
        private NLog.Logger _logger = NLog.LogManager.GetLogger("CrashRate");

        /// <summary>
        /// The getter is synchronized, so concurrent first calls still create a single instance.
        /// </summary>
        public static CrashRateTracker Instance
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_instance == null)
                {
                    _instance = new CrashRateTracker();
                }
                return _instance;
            }
        }

        private CrashRateTracker()
        {
        }

        public void StartupEvent()
        {
            // The flag makes repeated calls in the same process neither re-report nor overwrite
            // the startup stamp.
            if (!_crashRateMetricSent)
            {
                _crashRateMetricSent = true;

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\DesktopGold"))
                {
                    // The `as long?` cast yields null, and so 0, for a missing value or for a
                    // value not stored as a QWord.
                    long lastStartupTicks = (key.GetValue("LastRun.StartupTS") as long?) ?? 0L;
                    long lastShutdownTicks = (key.GetValue("LastRun.ShutdownTS") as long?) ?? 0L;
                    // Example: startup 100 and shutdown 150 means the last run reached
                    // ShutdownEvent. An equal or older shutdown with a nonzero startup means it
                    // did not. Both zero, as on a first run, reports nothing.
                    if (lastShutdownTicks > lastStartupTicks)
                    {
                        Models.Metrics.Instance.TrackEvent("LastSessionShutdownSuccess");
                        _logger.Warn("Last session shutdown success. startupTS={0}, shutdownTS={1}", lastStartupTicks, lastShutdownTicks);
                    }
                    else if (lastStartupTicks != 0L)
                    {
                        FailedShutdownReason reason = FailedShutdownReason.Unknown;
                        // An exception timestamp newer than the last startup makes the reason
                        // Crash instead of Unknown.
                        if (((key.GetValue("LastException.TS") as long?) ?? 0L) > lastStartupTicks)
                        {
                            reason = FailedShutdownReason.Crash;
                        }
                        string reasonAsString = Enum.GetName(typeof(FailedShutdownReason), reason);
                        Models.Metrics.Instance.TrackEvent("LastSessionShutdownFailure", new Dictionary<string, string> { { "c_str1", reasonAsString } });
                        _logger.Warn("Last session shutdown failure. startupTS={0}, shutdownTS={1}, reason={2}", lastStartupTicks, lastShutdownTicks, reasonAsString);
                    }

                    // Written after the comparison, so it describes the current session for the
                    // next startup's check.
                    key.SetValue("LastRun.StartupTS", DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
                }
            }
        }

        public void ShutdownEvent()
        {
            long ticks = DateTime.UtcNow.Ticks;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\DesktopGold"))
            {
                key.SetValue("LastRun.ShutdownTS", ticks, RegistryValueKind.QWord);
            }
            _logger.Warn("Logged shutdownTS={0}", ticks);
        }
    }
}
