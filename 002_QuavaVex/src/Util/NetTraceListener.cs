/*
 * Listens to System.Net trace output, joins partial writes into whole lines, and groups the lines
 * by the bracketed number that follows the trace id. Text is kept for at most MaxTrackedIds such
 * ids, and the least recently used is dropped first. An id's text is logged as a warning when its
 * status line carries a code listed in ToLog or when an "Exception in" line arrives. It is
 * forgotten once its block looks complete. All tracked state is guarded by a lock on
 * TrackedResults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;

namespace QuavaVex.Util {
    public class NetTraceListener : TraceListener {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("NetTrace");

        public const int MaxTrackedIds = 16;    // do we need more?

        // additional errors to log beyond the always-on set
        public static HashSet<string> ToLog { get; } = new HashSet<string>();

        public Dictionary<string, StringBuilder> TrackedResults = new Dictionary<string, StringBuilder>();
        /// <summary>
        /// Tracked ids in order of last use, oldest first; kept in step with the keys of
        /// TrackedResults.
        /// </summary>
        private List<string> _olderToNewerIds = new List<string>();

        // socket stuff
        protected static Regex FindId = new Regex(": \\d+ : \\[(\\d+)\\]", RegexOptions.Compiled);
        public static Regex FindStatus = new Regex(" Received status line: Version=[\\d.]+, StatusCode=(\\d+)", RegexOptions.Compiled);
        /// <summary>
        /// The last id first seen on a line that does not begin with "System.Net.";
        /// DumpMessageForLastNonSocket logs it.
        /// </summary>
        private string lastSystemNetId;

        private void AddMessageById(string id, string messageToAdd, out StringBuilder messageSofar) {
            // A blank id is never tracked and yields a null builder.
            if (string.IsNullOrWhiteSpace(id)) {
                messageSofar = null;
                return;
            }
            lock (TrackedResults) {
                if (TrackedResults.TryGetValue(id, out messageSofar)) {
                    messageSofar?.Append(messageToAdd);
                    // For a known id, the text is appended and the id moved to the end of the
                    // usage order, so it is evicted last.
                    if (_olderToNewerIds.Last() != id) {
                        // move to latest (reuse)
                        _olderToNewerIds.Remove(id);
                        _olderToNewerIds.Add(id);
                    }
                }
                else {
                    if (messageToAdd?.StartsWith("System.Net.") == false) {
                        // index any System.Net lines so that we can log if there is an error
                        // but a recognizable socket ID is not also seen
                        lastSystemNetId = id;
                    }
                    // With 16 ids tracked, a 17th new id first drops the least recently used one,
                    // which keeps the count at 16.
                    if (MaxTrackedIds <= _olderToNewerIds.Count) {
                        // filled too many, drop the oldest
                        TrackedResults.Remove(_olderToNewerIds.First());
                        _olderToNewerIds.RemoveAt(0);
                    }
                    _olderToNewerIds.Add(id);
                    messageSofar = new StringBuilder(messageToAdd);
                    if (!string.IsNullOrWhiteSpace(id)) {
                        TrackedResults[id] = messageSofar;
                    }
                }
            }
        }

        private void RemoveMessageById(string id) {
            lock (TrackedResults) {
                _olderToNewerIds.Remove(id);
                TrackedResults.Remove(id);
                if (lastSystemNetId == id) {
                    lastSystemNetId = null;
                }
            }
        }

        private void RemoveAllMessages() {
            lock (TrackedResults) {
                _olderToNewerIds.Clear();
                TrackedResults.Clear();
                lastSystemNetId = null;
            }
        }

        private void DumpMessageForLastNonSocket() {
            lock (TrackedResults) {
                StringBuilder messageSofar;
                if (lastSystemNetId != null && TrackedResults.TryGetValue(lastSystemNetId, out messageSofar)) {
                    _logger.Warn(messageSofar?.ToString());
                    // RemoveMessageById takes the same lock again, which Monitor allows on the
                    // thread that already holds it.
                    RemoveMessageById(lastSystemNetId);
                }
            }
        }

        private StringBuilder partialLine = new StringBuilder();
        /// <summary>
        /// Pieces from Write accumulate until WriteLine ends the line, so the parts of a line are
        /// matched as one message.
        /// </summary>
        public override void Write(string message) {
            lock (partialLine) {
                partialLine.Append(message);
            }
        }

        public override void WriteLine(string message) {
            lock (partialLine) {
                partialLine.Append(message);
                partialLine.Append("\r\n");
                // Takes the finished line with its CRLF and resets the buffer inside the same
                // lock.
                message = partialLine.ToString();
                partialLine.Clear();
            }

            var idMatch = FindId.Match(message);
            if (idMatch.Success && 2 <= idMatch.Groups.Count) {
                string id = idMatch.Groups[1].Value;
                if (!string.IsNullOrEmpty(id)) {
                    AddMessageById(id, message, out var messageSofar);
                    // A block counts as finished when it ends in an empty line or reports a
                    // content length; finished ids are dropped below.
                    bool done = message.EndsWith("\r\n\r\n") || message.Contains("] ContentLength=");
                    var statusMatch = FindStatus.Match(message);
                    // The status group is empty when no status line matched, so only a code
                    // present in ToLog logs the whole text gathered for this id.
                    if (2 <= statusMatch.Groups.Count) {
                        string status = statusMatch.Groups[1].Value;
                        if (!string.IsNullOrEmpty(status) && ToLog.Contains(status)) {
                            _logger.Warn(messageSofar?.ToString());
                        }
                    }
                    else if (true == message?.Contains("System.Net.")) {
                        // the handling below for socket lines is getting spammy and may preclude net logging
                        if (true == message?.Contains("Exception in")) {
                            // an error without a socket?  happens with CancellationRequested
                            DumpMessageForLastNonSocket();
                            // Logs the last non-"System.Net." id first, then this id's own text,
                            // and marks this id finished.
                            _logger.Warn(messageSofar?.ToString());
                            done = true;
                        }
                    }
                    if (done) {
                        RemoveMessageById(id);
                    }
                }
            }
        }
    }
}
