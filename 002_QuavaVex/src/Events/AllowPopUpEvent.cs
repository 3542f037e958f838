/*
 * Payloads and Prism events for browser pop-ups. BrowserPopUpInfo carries a CefSharp pop-up
 * request, and BrowserPopUpAllowedInfo names an allowed target URL with its browser logger id. The
 * two change events carry a long and a string.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using CefSharp;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Events
{
    public class BrowserPopUpInfo
    {
        public IWebBrowser ParentBrowser { get; set; }
        public CefSharp.WindowOpenDisposition Disposition { get; set; }
        public string FrameName { get; set; }
        public string Url { get; set; }
        public IWindowInfo WindowInfo { get; set; }
        public IBrowserSettings BrowserSettings { get; set; }
        public bool DelayedPopupOpen { get; private set; }
        public string BrowserLoggerId { get; set; }

        public BrowserPopUpInfo(IWindowInfo inWindowInfo)
        {
            this.DelayedPopupOpen = false;
        }

        /// <summary>
        /// Marks the pop-up for delayed opening. When window info is given, it keeps a new
        /// WindowInfo filled by a shallow property copy, not the caller's instance.
        /// </summary>
        public void SetDelayedPopupOpen(IWindowInfo inWindowInfo)
        {
            this.DelayedPopupOpen = true;
            if (null != inWindowInfo)
            {
                this.WindowInfo = new WindowInfo();
                this.WindowInfo.ShallowCopyProperties(inWindowInfo);
            }
        }
    }

    public class BrowserPopUpAllowedInfo
    {
        public string TargetUrl { get; set; }
        public string BrowserLoggerId { get; set; }

        public BrowserPopUpAllowedInfo(string targetUrl, string loggerId)
        {
            TargetUrl = targetUrl;
            BrowserLoggerId = loggerId;
        }
    }

    public class PopUpEvent : PubSubEvent<BrowserPopUpInfo>
    {
    }

    public class PopUpAllowedEvent : PubSubEvent<BrowserPopUpAllowedInfo>
    {
    }

    public class AllowPopupsChangedEvent : PubSubEvent<long>
    {
    }

    public class AllowListChangedEvent : PubSubEvent<string>
    {
    }
}
