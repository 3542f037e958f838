/*
 * Receives CefSharp render-process notifications but acts on only one of them. An uncaught
 * JavaScript exception is written to the log at Error level, while focused-node and context events
 * are ignored.
 */
using System.Text;
using CefSharp;
using NLog;

namespace QuavaVex.Controls.BrowserControlSupport
{
    internal class RenderProcessMessageHandler : CefSharp.IRenderProcessMessageHandler
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("RenderProcessMessageHandler");

        void IRenderProcessMessageHandler.OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        void IRenderProcessMessageHandler.OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        void IRenderProcessMessageHandler.OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        void IRenderProcessMessageHandler.OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException jsException)
        {
            // Builds one line for the message and one indented line per stack frame. For example,
            // "js exception: x is not defined" may be followed by "  at load(app.js:12:5)".
            StringBuilder sb = new StringBuilder();
            sb.Append("js exception: ");
            sb.Append(jsException.Message);
            sb.AppendLine();

            foreach (JavascriptStackFrame item in jsException.StackTrace)
            {
                sb.Append($"  at {item.FunctionName}({item.SourceName}:{item.LineNumber}:{item.ColumnNumber})");
                sb.AppendLine();
            }

            _logger.Error(sb.ToString());
        }

        public RenderProcessMessageHandler() : base()
        {
        }
    }
}
