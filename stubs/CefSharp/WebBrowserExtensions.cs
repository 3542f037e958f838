// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;
using System.Text;
using System.Threading.Tasks;

namespace CefSharp
{
    // The engine never creates a browser here, so the calls that need one do nothing or answer that nothing ran.
    public static class WebBrowserExtensions
    {
        public static IFrame GetMainFrame(this IWebBrowser browser) => browser.GetBrowser()?.MainFrame;
        public static IBrowserHost GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser()?.GetHost();

        public static void LoadHtml(this IWebBrowser browser, string html, string url) => browser.Load(url);

        public static void LoadHtml(this IWebBrowser browser, string html, bool base64Encode = false) =>
            browser.Load(base64Encode ? "data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)) : "data:text/html," + Uri.EscapeDataString(html));

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null) =>
            browser.GetMainFrame()?.EvaluateScriptAsync(script)
            ?? Task.FromResult(new JavascriptResponse { Success = false, Message = "The browser is not initialized." });

        public static void ExecuteScriptAsyncWhenPageLoaded(this IWebBrowser browser, string script, bool oneTime = true) =>
            browser.GetMainFrame()?.ExecuteJavaScriptAsync(script);

        public static Task<string> GetTextAsync(this IWebBrowser browser) => browser.GetMainFrame()?.GetTextAsync() ?? Task.FromResult(string.Empty);
        public static Task<bool> PrintToPdfAsync(this IWebBrowser browser, string path, PdfPrintSettings settings = null) => Task.FromResult(false);
        public static Task<double> GetZoomLevelAsync(this IWebBrowser browser) => Task.FromResult(0.0);
        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel) { }

        public static void ShowDevTools(this IWebBrowser browser, IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0) =>
            browser.GetBrowserHost()?.ShowDevTools(windowInfo, inspectElementAtX, inspectElementAtY);

        public static void Reload(this IWebBrowser browser, bool ignoreCache = false) => browser.GetBrowser()?.Reload(ignoreCache);
        public static void Stop(this IWebBrowser browser) => browser.GetBrowser()?.StopLoad();
        public static void Back(this IWebBrowser browser) { }
        public static void Forward(this IWebBrowser browser) { }
        public static void Copy(this IWebBrowser browser) { }
        public static void Cut(this IWebBrowser browser) { }
        public static void Paste(this IWebBrowser browser) { }
        public static void Undo(this IWebBrowser browser) { }
        public static void Redo(this IWebBrowser browser) { }
        public static void SelectAll(this IWebBrowser browser) { }
        public static void Print(this IWebBrowser browser) { }
        public static void ViewSource(this IWebBrowser browser) { }
        public static void Find(this IWebBrowser browser, int identifier, string searchText, bool forward, bool matchCase, bool findNext) { }
        public static void StopFinding(this IWebBrowser browser, bool clearSelection) { }
    }
}
