using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using CefSharp;
using NLog;
using System;

namespace QuavaVex.Util
{
    internal class BrowserProcessHandler : IBrowserProcessHandler
    {
        private static NLog.Logger _logger = LogManager.GetLogger("BrowserProcessHandler.cs");

        private ICookieManager cookieManager = null;

        void IBrowserProcessHandler.OnContextInitialized()
        {
            // Started (defaulted) on UI thread
            try
            {
                this.StartOnUiThread(
                    () =>
                    {
                        try
                        {
                            // This must be called some time after Cef init, proven to be fine after main page, login sure
                            if (cookieManager == null || cookieManager.IsDisposed)
                            {
                                cookieManager = Cef.GetGlobalCookieManager();
                            }
                        }
                        catch (Exception cKex)
                        {
                            _logger.Error(cKex, "Caught exception while setting cookie path.");
                            Metrics.Instance.TrackDiagnostic(Metrics.DlBeaconEvents.CookieSetPathException.ToString());
                        }
                    }, false);

                using (IRequestContext rqc = Cef.GetGlobalRequestContext())
                {
                    // redundency for setting plugin allow (it is called in setupcef as well, but it might want to move here due to it's ining
                    // on initism (or some bool needed), currently it's in the setup order, but coulb be like a flickr etc and not have it, we'll see)
                    string error = null;
                    rqc.SetPreference("profile.default_content_setting_values.plugins", 1, out error);
                }
            }
            catch (Exception browProsEx)
            {
                _logger.Error(browProsEx, "Caught exception while setting cookie path.");
                Metrics.Instance.TrackDiagnostic(Metrics.DlBeaconEvents.CookieSetPathException.ToString());
            }
        }

        void IBrowserProcessHandler.OnScheduleMessagePumpWork(long delay)
        {
            // If you wish to implement a fixed message pump (CefSettings.ExternalMessagePump == true) then you
            // will need to call Cef.DoMessageLoopWork() in time for delay milliseconds in the future
        }

        public virtual void Dispose() { }
    }
}
