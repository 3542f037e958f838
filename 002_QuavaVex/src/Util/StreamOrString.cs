/*
 * Holds a body as either a stream or a string and turns a stream into a string on first demand;
 * ServerRequestData carries one canned HTTP response for the test web server.
 */
using System.IO;

namespace QuavaVex.Util
{
    public class StreamOrString
    {
        private Stream _stream;
        private string _string;

        public StreamOrString(Stream inStream)
        {
            _stream = inStream;
        }

        public StreamOrString(string inString)
        {
            _string = inString;
        }

        public StreamOrString()
        {
        }

        /// <summary>
        /// Counts characters of the decoded string, not bytes, and consumes any pending stream.
        /// </summary>
        public long Length
        {
            get
            {
                EnsureString();
                return _string.Length;
            }
        }

        /// <summary>
        /// Reads the stream to its end once and drops it, so GetStream returns null afterwards;
        /// with neither value set, the string becomes empty.
        /// </summary>
        private void EnsureString()
        {
            if (null != _stream)
            {
                _string = new StreamReader(_stream).ReadToEnd();
                _stream = null;
            }
            if (null == _string)
            {
                _string = "";
            }
        }

        public string GetString()
        {
            EnsureString();
            return _string;
        }

        public Stream GetStream()
        {
            return _stream;
        }
    }

    public class ServerRequestData
    {
        public string content { get;  set; }
        public string mimeType { get;  set; }
        public int statusCode { get; set; }
        public int delayMs { get; set; }
        public long ETagReuseCount { get; set; }
        /// <summary>
        /// True when ETagReuseCount is above zero; the constructor never sets that count, so this
        /// starts false.
        /// </summary>
        public bool IsUsingEtag { get { return 0 < ETagReuseCount; } }
        public System.Collections.Specialized.NameValueCollection headers { get; set; }

        public ServerRequestData(string inContent = "", string inMimeType = "text/plain",
            int inStatusCode = (int)System.Net.HttpStatusCode.OK, int inDelayMs = 0,
            System.Collections.Specialized.NameValueCollection inHeaders = null)
        {
            content = inContent;
            mimeType = inMimeType;
            statusCode = inStatusCode;
            delayMs = inDelayMs;
            headers = inHeaders;
        }
    }
}
