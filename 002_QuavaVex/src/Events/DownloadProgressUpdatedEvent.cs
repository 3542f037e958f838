/*
 * Prism event reporting a download's percentage and completion, keyed by session id.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class DownloadProgressUpdateArgs
    {
        public bool IsComplete { get; set; }
        public int PercentComplete { get; set; }
        public string SessionId { get; set; }
    }

    public class DownloadProgressUpdated : PubSubEvent<DownloadProgressUpdateArgs>
    { }
}
