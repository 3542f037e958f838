/*
 * Runs an HttpListener on a thread-pool loop and answers each request from a queue of canned
 * ServerRequestData responses, for use in tests. ServeData loads the queue and arms a
 * CountdownEvent of the same size; callers report each handled URL through CountDownOnDataHandled,
 * and WaitforData blocks on that countdown. Responses are taken from the front of the queue until
 * one remains, which then answers every later request. Optional ETag handling answers repeat
 * requests with 304, and a counter under syncObj records how many requests completed.
 */
using QuavaVex.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace QuavaVex.Util
{
  public class TestWebServer
    {
        /// <summary>
        /// Guards webRequestCount only.
        /// </summary>
        object syncObj = new object();
        // for tests that want to wait for a request to be handled.

        CountdownEvent _WebRequestCountdown = null;

        public const string filePrefix = "file://";
        public const string errorPrefix = "error://";
        public const string redirectPrefix = "redirect://";


      
        /// <summary>
        /// Specify the number of fetches in use by the web server ETag handler logic.
        /// This will affect the exact number of web requests performed when downloading MgsTab.  The etag requests reuse the same response over u to 10 times.
        /// </summary>
        public int EtagReuseCount { get; set; } = 0;
        /// <summary>
        /// ETag handling is on for any positive EtagReuseCount; it is read per request, so a change
        /// takes effect on the next request.
        /// </summary>
        private bool IsEtagInUse { get { return (0 < EtagReuseCount); } }




        object _requestDataLock = new object();
        /// <summary>
        /// The front entry answers the next request; handlers running in parallel on the thread
        /// pool read and trim it under _requestDataLock.
        /// </summary>
        private List<ServerRequestData> _requestData;
        public static readonly string[] TestPrefixes = new[] { @"http://localhost:8000/index/", @"https://localhost:8001/index/" };
        /// <summary>
        /// Static, so the last constructed server decides the prefixes that any server re-registers
        /// in Run after Close.
        /// </summary>
        public static string[] InUsePrefixes { get;  private set; } = null;
        private static TestWebServer _instance = null;

        /// <summary>
        /// Call this with the url that requests are being made agains in order to know when the last request has been
        /// handled.
        /// </summary>
        /// <param name="url"></param>
        public static void CountDownOnDataHandled(string url)
        {
            // Signals only the singleton's countdown, only while it has counts left, and only for
            // URLs starting with one of TestPrefixes, once per call; the count check keeps Signal
            // off a finished countdown, where it would throw.
            if (TestWebServer._instance != null
                && TestWebServer._instance._WebRequestCountdown != null
                && 0 < TestWebServer._instance._WebRequestCountdown.CurrentCount
                && !string.IsNullOrEmpty(url))
            {
                foreach (var testPrefix in TestWebServer.TestPrefixes)
                {
                    if (url.StartsWith(testPrefix))
                    {
                        TestWebServer._instance._WebRequestCountdown.Signal();
                        break;

                    }
                }
            }
        }


        /// <summary>
        /// Use the webserver to return a list of specified content for each request
        /// </summary>
        public void ServeData(List<ServerRequestData> requestData)
        {
            // The countdown is replaced before the support check, so it is armed with one count
            // per response even if the method then throws.
            SetWaitForNServerReturns(requestData.Count());

            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later.");
            }
            // The list is kept by reference and consumed in place by the handlers, so a caller's
            // list shrinks as requests arrive; the params overload passes a copy.
            _requestData = requestData;

        }

        public void ServeData(params ServerRequestData[] requestData)
        {
            ServeData(requestData.ToList());
        }

        /// <summary>
        /// Replaces any earlier countdown; n of 0 gives an already-set event, so WaitforData
        /// returns at once and IsWaitingForData is false.
        /// </summary>
        public void SetWaitForNServerReturns(int n)
        {
            _WebRequestCountdown = new CountdownEvent(n);
        }

        public void WaitforData(int ms = 3000)
        {
            if (_WebRequestCountdown != null)
            {
               // Returns after ms milliseconds even if fewer signals arrived; the timeout result
               // is discarded.
               _WebRequestCountdown.Wait(ms);
            }
        }

        public bool IsWaitingForData()
        {
            return (_WebRequestCountdown != null && !_WebRequestCountdown.IsSet);
        }

        /// <summary>
        /// Throws ArgumentException when InUsePrefixes is null, or empty while the listener has no
        /// prefixes; for example new TestWebServer() with no arguments passes an empty array and
        /// throws here.
        /// </summary>
        void ReRegisterPrefixes()
        {
            // URI prefixes are required,
            // for example "http://localhost:8000/index/".
            if (InUsePrefixes == null ||
                (InUsePrefixes.Length == 0 &&
                _listener.Prefixes.Count == 0))
                throw new ArgumentException("prefixes");

            if(InUsePrefixes != null)
            foreach (string s in InUsePrefixes)
            {
                _listener.Prefixes.Add(s);
            }

        }

        HttpListener _listener = new HttpListener();
        

        public TestWebServer(params string[] prefixes)
        {
            InUsePrefixes = prefixes;
            ReRegisterPrefixes();
        }

        public static TestWebServer Instance
        {
            get
            {
                if (null == _instance)
                {
                    // Created on first read with both TestPrefixes, which also overwrites the
                    // static InUsePrefixes.
                    _instance = new TestWebServer(TestPrefixes);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Closes the listener when the server is garbage-collected.
        /// </summary>
        ~TestWebServer()
        {
            _listener?.Close();
        }


       

        void IncWebRequestCount()
        {
            lock (syncObj)
            {
                webRequestCount++;
            }
        }
        /// <summary>
        /// Counts requests that reach the finally block, including 304 and 500 responses.
        /// </summary>
        long webRequestCount = 0;
        /// <summary>
        /// Incremented with Interlocked.Increment once per request while ETags are on.
        /// </summary>
        int etagCount = 0;
        public long GetWebRequestCount()
        {
            long ret = 0;
            lock (syncObj)
            {
                ret = webRequestCount;
            }
            return ret;
        }

       

        /// <summary>
        /// After Close, builds a fresh listener from InUsePrefixes. The loop blocks in GetContext
        /// on one pool thread and hands each context to its own work item; Stop or Close ends the
        /// loop, either through IsListening turning false or through GetContext throwing into the
        /// outer catch.
        /// </summary>
        public void Run()
        {
            if (null == _listener)
            {
                _listener = new HttpListener();
                ReRegisterPrefixes();
            }
            _listener.Start();
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    while (_listener.IsListening)
                    {
                       

                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            int statusCode = 200;

                            try
                            {

                                // Get the ETag if we're using our test engine logic
                                var requestHeaders = ctx.Request.Headers;

                                string requestEtag = "";
                                string currentEtag = "";
                                if (IsEtagInUse)
                                {
                                    // If the header is set this will become something like "715BAA22EB55D41:0\0" 
                                    try
                                    {
                                        // A missing header leaves requestEtag null, which never
                                        // equals the numeric current ETag.
                                        requestEtag = requestHeaders["If-None-Match"];
                                    }
                                    catch (Exception)
                                    {

                                    }


                                    // Etag number n maps to n - n % EtagReuseCount, so with a
                                    // count of 3, requests 1 to 6 get ETags "0", "0", "3", "3",
                                    // "3", "6"; a request whose If-None-Match equals the current
                                    // value gets 304 with no body.
                                    var etagNumber = Interlocked.Increment(ref etagCount);
                                    var delta = etagNumber - (etagNumber % this.EtagReuseCount);
                                    currentEtag = delta.ToString();
                                    // Added before the 304 decision, so these headers go out on
                                    // every response while ETags are on, 304s included.
                                    ctx.Response.AppendHeader("Cache-Control", "no-cache");
                                    ctx.Response.AppendHeader("ETag", currentEtag);
                                }

                                if (!IsEtagInUse || requestEtag != currentEtag)
                                {
                                    ServerRequestData requestData;
                                    lock (_requestDataLock)
                                    {
                                        // The last entry is never removed, so it answers every
                                        // request after the queue runs down; with no list at all,
                                        // requestData is null and the request is served as empty
                                        // content.
                                        requestData = _requestData?.FirstOrDefault();
                                        if (1 < _requestData?.Count)
                                        {
                                            _requestData?.RemoveAt(0);
                                        }
                                    }

                                    if (null != requestData?.mimeType)
                                    {
                                        ctx.Response.ContentType = requestData.mimeType;
                                    }
                                    // The entry's status is the starting value; the prefixes below
                                    // can change it.
                                    statusCode = requestData?.statusCode ?? (int)HttpStatusCode.OK;
                                    if (null != requestData?.headers?.AllKeys)
                                    {
                                        foreach (var key in requestData.headers.AllKeys)
                                        {
                                            ctx.Response.AppendHeader(key, requestData.headers.Get(key));
                                        }
                                    }
                                    byte[] buf = Encoding.UTF8.GetBytes(requestData?.content ?? "");
                                    // The delay happens after the entry is chosen but before any
                                    // response is written.
                                    if (0 < requestData?.delayMs)
                                    {
                                        Thread.Sleep(requestData?.delayMs ?? 10);
                                    }

                                    if (requestData?.content?.StartsWith(errorPrefix) == true)
                                    {
                                        if ((int)HttpStatusCode.OK == statusCode)
                                        {
                                            statusCode = (int)HttpStatusCode.InternalServerError;
                                        }
                                    }
                                    else if (requestData?.content?.StartsWith(redirectPrefix) == true)
                                    {
                                        string location = HttpUtility.UrlDecode(requestData.content.Substring(redirectPrefix.Length));
                                        ctx.Response.RedirectLocation = location;
                                        statusCode = (int)HttpStatusCode.TemporaryRedirect;
                                    }
                                    else if (requestData?.content?.StartsWith(filePrefix) == true)
                                    {
                                        // Status is set before streaming because the response
                                        // headers go out with the first body write.
                                        ctx.Response.StatusCode = statusCode;
                                        using (FileStream fs = new FileStream(requestData?.content.Substring(filePrefix.Length), FileMode.Open))
                                        {
                                        long bytesLeft = fs.Length;
                                        ctx.Response.ContentLength64 = bytesLeft;
                                        buf = new byte[10 * 1024];
                                        long bytesHandled = 0;
                                        while (bytesHandled < bytesLeft)
                                        {
                                            var toHandle = fs.Read(buf, 0, 10 * 1024);
                                            ctx.Response.OutputStream.Write(buf, 0, toHandle);
                                            bytesHandled += toHandle;
                                        }
                                        fs.Close();
                                        }
                                        ctx.Response.OutputStream.Close();
                                    }
                                    else
                                    {
                                        // Empty content echoes the query string as
                                        // "key=v1,v2&key2=v", e.g. ?a=1&b=2 returns "a=1&b=2",
                                        // plus " ETag: " and the counter when ETags are on. With
                                        // no query args and ETags off, result stays null, GetBytes
                                        // throws and the catch answers 500.
                                        if (string.IsNullOrEmpty(requestData?.content))
                                        {
                                            // This is only for testing query args. Write the query args back as content
                                            string result = null;
                                            for (int queryStringIndex = 0; queryStringIndex < ctx.Request.QueryString.Count; queryStringIndex++)
                                            {
                                                if (null == result)
                                                {
                                                    result = ctx.Request.QueryString.GetKey(queryStringIndex) + "=" + string.Join(",", ctx.Request.QueryString.GetValues(queryStringIndex));
                                                }
                                                else
                                                {
                                                    result = result + "&" + ctx.Request.QueryString.GetKey(queryStringIndex) + "=" + string.Join(",", ctx.Request.QueryString.GetValues(queryStringIndex));
                                                }
                                            }

                                            if (IsEtagInUse)
                                            {
                                                // Append the etag as well
                                                result = result + " ETag: " + etagCount.ToString();
                                            }

                                            buf = Encoding.UTF8.GetBytes(result);
                                        }
                                        // Get a response stream and write the response to it.

                                        ctx.Response.StatusCode = statusCode;
                                        ctx.Response.ContentLength64 = buf.Length;
                                        ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                                        ctx.Response.OutputStream.Close();
                                    }

                                }
                                else if (IsEtagInUse)
                                {
                                    // Matching ETag: only the status changes, and the finally
                                    // block sends it with no body.
                                    statusCode = ((int)System.Net.HttpStatusCode.NotModified);
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure in handling, including a missing file or a null
                                // echo, becomes a 500.
                                statusCode = (int)HttpStatusCode.InternalServerError;
                            }
                            finally
                            {
                                ctx.Response.StatusCode = statusCode;
                                // The description is the HttpStatusCode name, e.g. 304 gives
                                // "NotModified".
                                ctx.Response.StatusDescription = ((System.Net.HttpStatusCode)statusCode).ToString();
                                ctx.Response.Close();
                                // Counted after the response is closed, once for every request.
                                IncWebRequestCount();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch
                {
                    // ignore
                }
            });
        }

        /// <summary>
        /// Stops listening, which ends the accept loop; Run can start the same listener again.
        /// </summary>
        public void Stop()
        {
            _listener?.Stop();
        }

        /// <summary>
        /// Stops and discards the listener, so the next Run creates a new one and re-adds
        /// InUsePrefixes.
        /// </summary>
        public void Close()
        {
            if (null != _listener)
            {
                _listener.Stop();
            }
            _listener = null;
        }
    }
}
