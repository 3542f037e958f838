using System.Diagnostics;

namespace QuavaVex.Util
{
    /// <summary>
    /// Filter that NetTracer puts on every listener of the System.Net trace sources. NetTracer opens
    /// the sources to all levels; this lets our own listener see the requested levels and every
    /// other listener only what its source allowed before, then asks that listener's own filter.
    /// </summary>
    public class NetTraceFilter : TraceFilter
    {
        private readonly TraceFilter originalFilter;
        private readonly SourceLevels web, httpListener, sockets, cache;

        public NetTraceFilter(
            TraceListener listener,
            SourceLevels originalWebTraceLevel,
            SourceLevels webTraceLevel,
            SourceLevels originalHttpListenerTraceLevel,
            SourceLevels httpListenerTraceLevel,
            SourceLevels originalSocketsTraceLevel,
            SourceLevels socketsTraceLevel,
            SourceLevels originalCacheTraceLevel,
            SourceLevels cacheTraceLevel,
            bool isNetTraceListener)
        {
            originalFilter = listener.Filter;
            web = isNetTraceListener ? webTraceLevel : originalWebTraceLevel;
            httpListener = isNetTraceListener ? httpListenerTraceLevel : originalHttpListenerTraceLevel;
            sockets = isNetTraceListener ? socketsTraceLevel : originalSocketsTraceLevel;
            cache = isNetTraceListener ? cacheTraceLevel : originalCacheTraceLevel;
        }

        public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage, object[] args, object data1, object[] data)
        {
            SourceLevels level;
            switch (source)
            {
                case "System.Net.HttpListener": level = httpListener; break;
                case "System.Net.Sockets": level = sockets; break;
                case "System.Net.Cache": level = this.cache; break;
                default: level = web; break;
            }
            if (((int)level & (int)eventType) == 0)
                return false;
            return originalFilter == null || originalFilter.ShouldTrace(cache, source, eventType, id, formatOrMessage, args, data1, data);
        }
    }
}
