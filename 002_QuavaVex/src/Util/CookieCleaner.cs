/*
 * Decides, for each cookie a CefSharp visit passes in, whether to delete it, and signals once the
 * last cookie has been seen. A caller-supplied delegate chooses by domain and name; without one, a
 * fixed keep rule applies. WaitForAllCookies blocks until the final cookie arrives or ten seconds
 * pass.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using QuavaVex.Models;
using QuavaVex.Util;
using CefSharp;
using NLog;

namespace QuavaVex.Util
{
    class CookieCleaner : ICookieVisitor, IDisposable
    {
        /// <summary>
        /// When null, Visit falls back to the hard-coded keep rule instead of asking the caller.
        /// </summary>
        private DeleteCookieDelegate _deleteCookieDelegate;
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("CookieCleaner.cs");
        private static string[] _oathAuthCookies = new string[] { "OTH", "OTHP", "BX", "A1", "A3", "A1S" };
        
        /// <summary>
        /// Manual reset, so once set it stays signaled and any later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent gotAllCookies = new ManualResetEvent(false);

        public CookieCleaner(DeleteCookieDelegate deleteCookieDelegate)
        {
            _deleteCookieDelegate = deleteCookieDelegate;
        }

        bool ICookieVisitor.Visit(Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            try
            {
                if (cookie != null)
                {
                    if (_deleteCookieDelegate != null)
                    {
                        deleteCookie = _deleteCookieDelegate(cookie.Domain, cookie.Name);
                    }
                    else
                    {
                        // There is no delegate, so delete everything but login.lanravex.com cookies and the oauth cookies on the lanravex.com domain.
                        deleteCookie = true;
                        // EndsWith also matches subdomains of the login host, while the other
                        // domain must match exactly; names are compared case-sensitively against
                        // the list.
                        if (cookie.Domain.EndsWith("login.lanravex.com") || (cookie.Domain == @".lanravex.com" && _oathAuthCookies.Any(n => cookie.Name == n)))
                        {
                            deleteCookie = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception deleteCookie keeps whatever value it already had, and the visit
                // still goes on.
                _logger.Error(e, "Caught exception while visiting cookies.");
                Metrics.Instance.TrackDiagnostic(Metrics.DlBeaconEvents.CookieVisitorException.ToString());
            }
            
            // count is zero-based, so with total 5 the last cookie arrives with count 4.
            if (count >= total - 1)
            {
                gotAllCookies.Set();
            }

            // Returning true asks CefSharp to keep visiting the remaining cookies.
            return true;
        }

        public void WaitForAllCookies()
        {
            try
            {
                // The result of WaitOne is ignored, so the method also returns after the timeout
                // when no cookie was ever visited.
                gotAllCookies.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (ObjectDisposedException)
            {
                // CefSharp disposes the visitor once the visit is done.
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                gotAllCookies.Dispose();
            }
        }
    }
}
