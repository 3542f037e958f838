using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using CefSharp;
using QuavaVex.Util;
using Xunit;

namespace QuavaVex.Tests
{
    public class CefHandlerTests
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
            public string Method { get; set; } = "GET";
            public NameValueCollection Headers { get; set; } = new NameValueCollection();
            public string ReferrerUrl => "";
            public TransitionType TransitionType => default(TransitionType);
            public ResourceType ResourceType => default(ResourceType);
            public IPostData PostData => null;
        }

        private class Callback : ICallback
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public bool Continued;
            public bool IsDisposed { get; private set; }
            public void Continue() { Continued = true; Done.Set(); }
            public void Cancel() { Done.Set(); }
            public void Dispose() { IsDisposed = true; }
        }

        private class Response : IResponse
        {
            public NameValueCollection Headers { get; set; }
            public string MimeType { get; set; }
            public int StatusCode { get; set; }
            public string StatusText { get; set; }
        }

        [Fact]
        public void EmbedScheme_ServesALocalImageWithoutOfferingItToOtherOrigins()
        {
            // The editor page shows a picture the user inserts through the embed scheme; a name not in the zip is read from disk.
            var name = "embed-local-" + Guid.NewGuid().ToString("N") + ".png";
            File.WriteAllBytes(name, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            try
            {
                var handler = new CefHandler.WaolZipResourceSchemeHandler();
                var callback = new Callback();
                handler.ProcessRequestAsync(new Request { Url = "waol-embed://quavavex.htmlresources.zip/" + name }, callback);
                Assert.True(callback.Done.Wait(10000));
                Assert.True(callback.Continued);

                var response = new Response();
                handler.GetResponseHeaders(response, out long length, out string redirect);
                Assert.Equal("image/png", response.MimeType);
                Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
            }
            finally
            {
                File.Delete(name);
            }
        }
    }
}
