// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsBrowserInitialized { get; }
        bool IsLoading { get; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        IDisplayHandler DisplayHandler { get; set; }
        IDownloadHandler DownloadHandler { get; set; }
        IDragHandler DragHandler { get; set; }
        IFocusHandler FocusHandler { get; set; }
        IJsDialogHandler JsDialogHandler { get; set; }
        IKeyboardHandler KeyboardHandler { get; set; }
        ILifeSpanHandler LifeSpanHandler { get; set; }
        ILoadHandler LoadHandler { get; set; }
        IMediaAccessHandler MediaAccessHandler { get; set; }
        IContextMenuHandler MenuHandler { get; set; }
        IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        IRequestHandler RequestHandler { get; set; }
        IResourceRequestHandlerFactory ResourceRequestHandlerFactory { get; set; }
        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        event EventHandler<LoadErrorEventArgs> LoadError;
        event EventHandler<StatusMessageEventArgs> StatusMessage;
        void Load(string url);
        IBrowser GetBrowser();
    }

    public interface IBrowser : IDisposable
    {
        IFrame MainFrame { get; }
        int Identifier { get; }
        bool IsDisposed { get; }
        bool IsLoading { get; }
        IFrame GetFrame(long identifier);
        IBrowserHost GetHost();
        void Reload(bool ignoreCache = false);
        void StopLoad();
        void AddWordToDictionary(string word);
        void ReplaceMisspelling(string word);
    }

    public interface IBrowserHost : IDisposable
    {
        void StartDownload(string url);
        void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0);
        void CloseDevTools();
        IntPtr GetWindowHandle();
    }

    public interface IFrame : IDisposable
    {
        string Url { get; }
        string Name { get; }
        long Identifier { get; }
        bool IsMain { get; }
        bool IsValid { get; }
        bool IsDisposed { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank");
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank");
        Task<string> GetSourceAsync();
        Task<string> GetTextAsync();
        IRequest CreateRequest(bool initializePostData = true);
        void LoadRequest(IRequest request);
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync = false);
    }

    public interface IResourceRequestHandlerFactory
    {
        bool HasHandlers { get; }
    }

    public interface ICookieManager
    {
        bool IsDisposed { get; }
        bool SetCookie(string url, Cookie cookie, ISetCookieCallback callback = null);
        bool VisitAllCookies(ICookieVisitor visitor);
    }

    public interface IRequestContext : IDisposable
    {
        bool SetPreference(string name, object value, out string error);
    }

    public interface IContextMenuParams
    {
        ContextMenuType TypeFlags { get; }
        ContextMenuMediaType MediaType { get; }
        ContextMenuMediaState MediaStateFlags { get; }
        ContextMenuEditState EditStateFlags { get; }
        List<string> DictionarySuggestions { get; }
        int XCoord { get; }
        int YCoord { get; }
        bool IsEditable { get; }
        bool HasImageContents { get; }
        string LinkUrl { get; }
        string UnfilteredLinkUrl { get; }
        string SourceUrl { get; }
        string PageUrl { get; }
        string FrameUrl { get; }
        string SelectionText { get; }
        string MisspelledWord { get; }
    }

    public interface IWindowInfo
    {
        int X { get; set; }
        int Y { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom);
    }

    public interface IDragData { IList<string> FileNames { get; } }
    public interface IBrowserSettings : IDisposable { }
    public interface IJavascriptCallback : IDisposable { Task<JavascriptResponse> ExecuteAsync(params object[] parms); }
    public interface IMenuModel { }
    public interface IPopupFeatures { }
    public interface IDomNode { }
    public interface ISslInfo { }
}
