/*
 * Hidden browser window for downloads and background scripts: it hosts a single BrowserControl and
 * never lets the page take focus. All tab-style lookups return that one control. Closing asks the
 * control to close and always lets the window go.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.WinForms;
using QuavaVex.Util;
using QuavaVex.Controls;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Browser window just to be used to download or run background scripts in.
    /// </summary>
    public partial class BackgroundBrowser : Window, IBrowserControlContainer, IDevTools, ICloseHandler, IView
    {
		public BackgroundBrowser()
		{
			InitializeComponent();
		}

		private void browserControl_Initialized(object sender, EventArgs e)
		{
			if(browserControl.ChromiumBrowser != null)
			{
				// Swaps in Unfocusable so the background page cannot steal keyboard focus from
				// other windows.
				browserControl.ChromiumBrowser.FocusHandler = new Unfocusable();				
			}
		}

		public void SetUrl(string url)
		{
			browserControl.Address = url;
		}

		public bool OnContentRequestsClose(string targetName)
		{
			return false; // browser keeps the window open
		}

		/// <summary>
		/// There is only one control, so the index is ignored.
		/// </summary>
		public BrowserControl GetBrowserControl(int index)
		{
			return GetBrowserControl();
		}

		public void ShowDevTools()
		{
			if(browserControl.ChromiumBrowser != null)
			{
				WebBrowserExtensions.ShowDevTools(browserControl.ChromiumBrowser);
			}
		}

        public BrowserControl GetBrowserControl()
        {
			return browserControl;
		}

		public bool OnWindowClosing(bool force)
		{
			// RequestClose runs only when a browser exists, and the method returns true either
			// way, so the window close is never blocked.
			if(browserControl.GetBrowser() != null)
			{
				browserControl.RequestClose(force);
			}
			return true;
		}

		protected class Unfocusable : IFocusHandler
		{
			public void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
			{
			}

			/// <summary>
			/// Returning true from OnSetFocus cancels the focus change in CefSharp, so the page
			/// never gets focus.
			/// </summary>
			public bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
			{
				return true;
			}

			public void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next)
			{
			}
		}

    }
}
