// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
        public DateTime Creation { get; set; }
        public DateTime LastAccess { get; set; }
    }

    public class DownloadItem
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string OriginalUrl { get; set; }
        public string FullPath { get; set; }
        public string SuggestedFileName { get; set; }
        public string MimeType { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsInProgress { get; set; }
        public long ReceivedBytes { get; set; }
        public long TotalBytes { get; set; }
    }

    public class WebPluginInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class JavascriptException
    {
        public string Message { get; set; }
        public IList<JavascriptStackFrame> StackTrace { get; set; }
    }

    public class JavascriptStackFrame
    {
        public string FunctionName { get; set; }
        public string SourceName { get; set; }
        public int LineNumber { get; set; }
        public int ColumnNumber { get; set; }
    }

    public struct DraggableRegion { }

    public class PdfPrintSettings
    {
        public bool Landscape { get; set; }
        public bool HeaderFooterEnabled { get; set; }
        public string HeaderFooterTitle { get; set; }
        public string HeaderFooterUrl { get; set; }
        public CefPdfPrintMarginType MarginType { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
    }

    public class WindowInfo : IWindowInfo
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public uint Style { get; set; }
        public IntPtr ParentWindowHandle { get; set; }
        public IntPtr WindowHandle { get; set; }
        public bool WindowlessRenderingEnabled { get; set; }

        public void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom)
        {
            ParentWindowHandle = parentHandle;
            X = left; Y = top; Width = right - left; Height = bottom - top;
        }
    }

    public class ResourceRequestHandlerFactory : IResourceRequestHandlerFactory
    {
        public IDictionary<string, ResourceRequestHandlerFactoryItem> Handlers { get; } = new Dictionary<string, ResourceRequestHandlerFactoryItem>();
        public bool HasHandlers => Handlers.Count > 0;
    }

    public class ResourceRequestHandlerFactoryItem { }
}
