/*
 * Finds other running copies of this executable in the same Windows session and kills them, and
 * can shut down the current app afterwards. A WMI lookup of each candidate's parent id keeps this
 * process's own children off the list, and the outcome is reported once per sign-in through the
 * log and a metrics event.
 */
using QuavaVex.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace QuavaVex.Util
{
    public static class ProcessSupport
    {
        private static LimitedLogger _logger = new LimitedLogger("ProcessSupport");

        private static bool IsChildProcess(int inChildId, int inParentId)
        {
            int ppid = 0;
            // Reads ParentProcessId from the WMI Win32_Process entry whose handle equals the
            // child's id.
            using (var proc = new ManagementObject("win32_process.handle='" + inChildId.ToString() + "'"))
            {
                proc.Get();
                ppid = Convert.ToInt32(proc["ParentProcessId"]);
            }

            return ppid == inParentId;
        }

        /// <summary>
        /// Seeks out and shutsdown any other processes with the same name as us, the executable name and not a visual studio debug process
        /// </summary>
        /// <returns>True if other processes were found</returns>
        public static bool ShutdownMultipleCyvinixProcesses(bool canRecover = true)
        {
            bool otherProcessFound = false;
            string currentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName.Replace(".vshost", ""); // debug vs release could differ by just the VS dispay of the process name
            var thisProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Each candidate has the current name and session, is not this process or one of its
            // direct children, and has not exited; for example, two leftover copies in this
            // session are both killed and otherProcessFound becomes true.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(currentProcessName).Where(p => p.Id != thisProcess.Id && p.SessionId == thisProcess.SessionId && !IsChildProcess(p.Id, thisProcess.Id) && !p.HasExited))
            {
                process.Kill();
                otherProcessFound = true;
            }
            // LogOnce keys on the caller and line with an empty id, so only the first call per
            // sign-in, and only while Error is enabled, returns true and sends the metric.
            if (_logger.LogOnce(
                NLog.LogLevel.Error,
                "ProcessSupport.ShutdownMultipleCyvinixProcesses - other processes found: {0}  shutting down the current process: {1}",
                otherProcessFound,
                (otherProcessFound && !canRecover),
                null, null, null))
            {
                Models.Metrics.Instance.TrackDiagnostic("ProcessSupport_Shutdown", new Dictionary<string, string> { { "c_str1", otherProcessFound ? "Other CYVINIX processes shutdown" : "No other CYVINIX processes found" }, { "c_str2", otherProcessFound && !canRecover ? "Shutting down this process." : "Continuing" } });
            }
            if (otherProcessFound && !canRecover)
            {
                // The app shuts itself down, with exit code -1, only when duplicates were killed
                // and canRecover is false.
                System.Windows.Application.Current.Shutdown(-1);
            }

            return otherProcessFound;
        }
    }
}
