/*
 * Describes what a print preview shows: Type selects HTML text, a PDF value or a live browser
 * host, alongside a title and footer.
 */
using System;
using CefSharp;

namespace QuavaVex.Util.Commands
{
    public class PrintPreviewParameters
    {
        public enum ContentType
        {
            HTML,
            PDF,
            Browser
        }

        public ContentType Type { get; set; }
        public IWebBrowser BrowserHost { get; set; }
        public String Html { get; set; }
        public String Pdf { get; set; }
        public string Title { get; set; }
        public string Footer { get; set; }
    }
}
