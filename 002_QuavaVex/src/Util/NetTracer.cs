/*
 * Turns on System.Net's built-in tracing through reflection, routes it to a NetTraceListener, and
 * undoes all of it on Dispose. Start reads the codes to log from a preference into
 * NetTraceListener.ToLog and creates a single shared tracer. The constructor finds the internal
 * logging class and waits for it to initialize. It then records the original switch levels,
 * listener filters and enabled flag, attaches the listener to the web, HTTP listener, sockets and
 * cache trace sources, and finally sets the enabled flag. Stop disposes the shared tracer, which
 * restores what was recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using QuavaVex.Models;

namespace QuavaVex.Util {
    /// <summary>
    /// Provides an HttpWebRequest tracing mechanism.
    /// </summary>
    public class NetTracer : IDisposable {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("NetTracer");

        /// <summary>
        /// The shared tracer, created by Start and cleared by Stop.
        /// </summary>
        private static NetTracer _instance = null;

        /// <summary>
        /// Gets the current HttpWebRequest NetTracer instance.
        /// </summary>
        public NetTracer Instance {
            // Reading this property also starts tracing, and it can return null while ToLog stays
            // empty.
            get { return Start(); }
        }

        /// <summary>
        /// Starts tracing HttpWebRequests with the default parameters.
        /// </summary>
        /// <returns>An instance of <see cref="NetTracer"/>.</returns>
        public static NetTracer Start() {
            // ToLog is filled only while it is empty, so the preference is read once; Stop does
            // not clear it.
            if (NetTraceListener.ToLog.Any() != true) {
                // the config string gives items to log, always logged are the "socket" errors
                var netLogCodes = PrefCache.Instance.GetPref("TestConfog.NetLogErrors", "408,-socketErrors-", true);
                // Entries are comma separated and blank ones are skipped, so the default adds two
                // entries: "408" and "-socketErrors-".
                foreach (var item in netLogCodes.Split(',')) {
                    if (!string.IsNullOrWhiteSpace(item)) {
                        NetTraceListener.ToLog.Add(item);
                    }
                }
            }

            // always start tracing if -socketErrors- is requested
            if (_instance == null && NetTraceListener.ToLog.Any()) {
                // Only one tracer is made and later calls return it; null is returned while ToLog
                // has no entries.
                _instance = new NetTracer(SourceLevels.Information, SourceLevels.Information, SourceLevels.Error, SourceLevels.Error);
            }

            return _instance;
        }

        /// <summary>
        /// Stops tracing HttpWebRequests.
        /// </summary>
        public static void Stop() {
            if (_instance != null) {
                // Clearing the field after Dispose lets a later Start build a fresh tracer.
                _instance.Dispose();
                _instance = null;
            }
        }

        /// <summary>
        /// One NetTraceListener, attached to all four trace sources.
        /// </summary>
        public TraceListener[] listener { get; private set; }


        private Type logging;
        private FieldInfo isEnabledField;

        private TraceSource webTraceSource;

        private TraceSource httpListenerTraceSource;

        private TraceSource socketsTraceSource;

        private TraceSource cacheTraceSource;

        private bool wasEnabled;

        /// <summary>
        /// Each listener's filter as it was before this tracer replaced it, restored on Dispose.
        /// </summary>
        private Dictionary<TraceListener, TraceFilter> originalTraceSourceFilters;

        private SourceLevels originalWebTraceLevel;

        private SourceLevels originalHttpListenerTraceLevel;

        private SourceLevels originalSocketsTraceLevel;

        private SourceLevels originalCacheTraceLevel;

        private bool isDisposed;


        /// <summary>
        /// Adds our listener to the source and opens the source switch to all levels. It then gives
        /// every listener on the source a NetTraceFilter built from the recorded and requested
        /// levels for all four sources, plus whether the listener is ours.
        /// </summary>
        private void AttachNetTracer(
            TraceSource source,
            SourceLevels webTraceLevel,
            SourceLevels httpListenerTraceLevel,
            SourceLevels socketsTraceLevel,
            SourceLevels cacheTraceLevel) {
            source.Listeners.AddRange(listener);
            source.Switch.Level = SourceLevels.All;

            foreach (TraceListener traceListener in source.Listeners) {
                // A listener shared by several sources is seen once per source; wrapping it again
                // would record the NetTraceFilter as its original and lose the real filter on
                // Dispose.
                if (!originalTraceSourceFilters.ContainsKey(traceListener)) {
                    // Make sure we don't already record it, otherwise we lose the original filter
                    originalTraceSourceFilters.Add(traceListener, traceListener.Filter);
                    traceListener.Filter = new NetTraceFilter(
                        traceListener,
                        originalWebTraceLevel,
                        webTraceLevel,
                        originalHttpListenerTraceLevel,
                        httpListenerTraceLevel,
                        originalSocketsTraceLevel,
                        socketsTraceLevel,
                        originalCacheTraceLevel,
                        cacheTraceLevel,
                        listener.Contains(traceListener));
                }
            }
        }

        protected NetTracer(
            SourceLevels webTraceLevel,
            SourceLevels httpListenerTraceLevel,
            SourceLevels socketsTraceLevel,
            SourceLevels cacheTraceLevel) {
            listener = new TraceListener[] { new NetTraceListener() };
            // System.Net's internal logging class, whose private static fields hold the trace
            // sources and flags read below.
            logging = typeof(WebRequest).Assembly.GetType("System.Net.Logging");
            FieldInfo isInitializedField = logging.GetField(
                "s_LoggingInitialized",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (!(bool)isInitializedField.GetValue(null)) {
                // Someone may get here before System.Net has created the logging. Create a fake
                // WebRequest to force initialization
                WebRequest.Create("https://www.portal.example");

                // Now wait for the logging to be initiated
                var t = new Thread(
                    delegate () {
                        while (!(bool)isInitializedField.GetValue(null)) {
                            Thread.Sleep(100);
                        }
                    });
                // The wait runs on a separate thread that is joined at once, so the constructor
                // blocks until the flag is set; the loop polls every 100 ms.
                t.Start();
                t.Join();
            }

            isEnabledField = logging.GetField("s_LoggingEnabled", BindingFlags.Static | BindingFlags.NonPublic);

            webTraceSource = (TraceSource)logging.GetField("s_WebTraceSource", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            httpListenerTraceSource = (TraceSource)logging.GetField("s_HttpListenerTraceSource", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            socketsTraceSource = (TraceSource)logging.GetField("s_SocketsTraceSource", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            cacheTraceSource = (TraceSource)logging.GetField("s_CacheTraceSource", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

            // Captured before the flag is set at the end of the constructor, so Dispose can put
            // back the prior state.
            wasEnabled = (bool)isEnabledField.GetValue(null);

            originalTraceSourceFilters = new Dictionary<TraceListener, TraceFilter>();
            // The original levels must be read before AttachNetTracer sets each switch to All,
            // because they are handed to NetTraceFilter and restored on Dispose.
            originalWebTraceLevel = webTraceSource.Switch.Level;
            originalHttpListenerTraceLevel = httpListenerTraceSource.Switch.Level;
            originalSocketsTraceLevel = socketsTraceSource.Switch.Level;
            originalCacheTraceLevel = cacheTraceSource.Switch.Level;

            AttachNetTracer(
                webTraceSource,
                webTraceLevel,
                httpListenerTraceLevel,
                socketsTraceLevel,
                cacheTraceLevel);
            AttachNetTracer(
                httpListenerTraceSource,
                webTraceLevel,
                httpListenerTraceLevel,
                socketsTraceLevel,
                cacheTraceLevel);
            AttachNetTracer(
                socketsTraceSource,
                webTraceLevel,
                httpListenerTraceLevel,
                socketsTraceLevel,
                cacheTraceLevel);
            AttachNetTracer(
                cacheTraceSource,
                webTraceLevel,
                httpListenerTraceLevel,
                socketsTraceLevel,
                cacheTraceLevel);

            // Enabled only after every source has been recorded and attached.
            isEnabledField.SetValue(null, true);
        }


        public void Dispose() {
            // Repeat calls do nothing; the flag is set first, so a restore that throws is not
            // retried.
            if (!isDisposed) {
                isDisposed = true;

                try {
                    webTraceSource.Switch.Level = originalWebTraceLevel;
                    httpListenerTraceSource.Switch.Level = originalHttpListenerTraceLevel;
                    socketsTraceSource.Switch.Level = originalSocketsTraceLevel;
                    cacheTraceSource.Switch.Level = originalCacheTraceLevel;
                    if (listener != null) {
                        foreach (TraceListener traceListener in listener) {
                            webTraceSource.Listeners.Remove(traceListener);
                            httpListenerTraceSource.Listeners.Remove(traceListener);
                            socketsTraceSource.Listeners.Remove(traceListener);
                            cacheTraceSource.Listeners.Remove(traceListener);
                        }
                    }

                    // Puts back each listener's own filter, including listeners that were already
                    // on the sources.
                    foreach (KeyValuePair<TraceListener, TraceFilter> keyValuePair in originalTraceSourceFilters) {
                        keyValuePair.Key.Filter = keyValuePair.Value;
                    }

                    isEnabledField.SetValue(null, wasEnabled);
                }
                catch (Exception exc) {
                    // The error is written to the console and then rethrown to the caller.
                    Console.WriteLine(exc);
                    throw;
                }
            }
        }
    }
}
