/*
 * Prism event announcing a download's old and new file path, keyed by session id.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class DownloadRenamedArgs
    {
        public string OriginalPath { get; set; }
        public string NewPath { get; set; }
        public string SessionId { get; set; }
    }

    public class DownloadRenamed : PubSubEvent<DownloadRenamedArgs>
    { }
}
