// Stand-in for the CefSharp browser engine, which renders nothing here.
using System;
using System.Windows.Forms;
using CefSharp.Internals;

namespace CefSharp.WinForms
{
    public interface IWinFormsWebBrowser : IWebBrowser { }

    // A blank control: no engine starts, so the browser never becomes initialized and no event is raised.
    public class ChromiumWebBrowser : Control, IWinFormsWebBrowser
    {
        public ChromiumWebBrowser(string address = "")
        {
            Address = address;
        }

        public string Address { get; private set; }
        public bool IsBrowserInitialized => false;
        public bool IsLoading => false;
        public IBrowserSettings BrowserSettings { get; set; } = new NoBrowserSettings();
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IDisplayHandler DisplayHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IDragHandler DragHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IMediaAccessHandler MediaAccessHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IResourceRequestHandlerFactory ResourceRequestHandlerFactory { get; set; }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler IsBrowserInitializedChanged;

        public void Load(string url) => Address = url;
        public IBrowser GetBrowser() => null;
        public void SetAsPopup() { }

        private class NoBrowserSettings : IBrowserSettings
        {
            public void Dispose() { }
        }
    }
}

namespace CefSharp.WinForms.Internals
{
    public class DefaultFocusHandler : IFocusHandler
    {
        public virtual void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        public virtual bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source) => false;
        public virtual void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next) { }
    }
}
