/*
 * Sends every download through one shared HttpClient, built on a WebRequestHandler that uses
 * cached responses when available and sends no cookies. Results reach callers through callbacks.
 * The string download passes the body and the response to its handler. The stream download passes
 * a name and the stream to its handler and also returns the stream task.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuavaVex.Util
{
    public class HttpClientWrapper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("HttpClientWrapper");
        /// <summary>
        /// Static, so every call reuses the same client and its connections.
        /// </summary>
        private static HttpClient _requestClient = new HttpClient(new WebRequestHandler() { CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable), UseCookies = false });

        /// <summary>
        /// Being async void, this cannot be awaited, so the handler is the only route for the
        /// result. Failures of the request, the read, the handler or a cancellation are caught
        /// below and logged as warnings.
        /// </summary>
        public static async void DownloadStringWithHttpResponse(string url, Action<string, System.Net.Http.HttpResponseMessage> handler, CancellationTokenSource cancelationSource = null)
        {
            try
            {
            if (cancelationSource != null)
            {
                var response = await _requestClient.GetAsync(url, cancelationSource.Token);
                await response.Content.ReadAsStringAsync().ContinueWith((stringTask) => {
                    handler?.Invoke(stringTask.Result, response);
                },cancelationSource.Token);
            }
            else
            {
                var response = await _requestClient.GetAsync(url);
                await response.Content.ReadAsStringAsync().ContinueWith((stringTask) => {
                    handler?.Invoke(stringTask.Result, response);
                });
            }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "DownloadStringWithHttpResponse failed.");
            }
        }

        public static Task<Stream> DownloadStream(string url, Action<String, Stream> handler, string origionalName = null, CancellationTokenSource cancelationSource = null)
        {
            // Without a name, the URL itself is what the handler receives as the name.
            if (string.IsNullOrWhiteSpace(origionalName))
            {
                origionalName = url;
            }
            var response = _requestClient.GetStreamAsync(url);

            if (cancelationSource != null)
            {
                // The continuation passes continueTask.Result to the handler; the same task is
                // returned to the caller, who can await the stream directly.
                response.ContinueWith( (continueTask) => {
                    handler?.Invoke(origionalName, continueTask.Result);
                }, cancelationSource.Token);
            }
            else
            {
                response.ContinueWith((continueTask) => {
                    handler?.Invoke(origionalName, continueTask.Result);
                });
            }
            return response;
        }

        public static HttpClient Client { get { return _requestClient; } }
    }
}
