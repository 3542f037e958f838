/*
 * Prepares the address and extra request headers for a popup browser. SetUrl stores the target and
 * headers. If the active account is signed in but not web ready, it either runs a Client2Web step
 * with ShowWebPage as its callback or, when no web session endpoint exists, marks the account web
 * ready on the UI thread. The resulting webReady ActiveUserChanged event then applies the headers
 * and shows the stored URL. Otherwise both happen at once, and the WindowClosing command removes
 * the account subscription.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util.Auth;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using UserAccount = QuavaVex.Models.UserAccount;
using Application = System.Windows.Application;

namespace QuavaVex.ViewModels
{
	public class LanravexPopupViewModel : BindableBase
	{
		public ICommand WindowClosing { get; private set; }

        /// <summary>
        /// A static factory shared by all instances. The constructor installs a default only when
        /// none is set, so a factory assigned beforehand is kept.
        /// </summary>
        public static CreateClient2Web ObtainClient2Web;

		/// <summary>
		/// Starts empty, and SetUrl maps a null url to empty, so the webReady handler always shows
		/// a non-null address.
		/// </summary>
		private string _destUrl = ""; 
		private string _address = "";

		public string Address
		{
			get
			{
				return _address;
			}
			set
			{
				_address = value;
				OnPropertyChanged(() => Address);
			}
		} 

        Dictionary<string, string> _headers;

        public Controls.BrowserControl PopupBrowserControl { get; set; }

		public LanravexPopupViewModel()
		{
			WindowClosing = new DelegateCommand<object>(OnWindowClosing);
            // Stays subscribed until the WindowClosing command runs.
            Models.UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;

            if (ObtainClient2Web == null)
            {
                ObtainClient2Web = delegate (UrlDisplay browseToPage)
                {
                    return new Client2Web(browseToPage);
                };
            }
        }

        private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e.Change == UserAccount.UserChange.webReady)
            {
                SetHeaders();
                ShowWebPage(_destUrl);
            }
        }

        private void OnWindowClosing(object obj)
		{
            Models.UserAccount.ActiveUserChanged -= UserAccount_ActiveUserChanged;
        }

        public void SetUrl(string url, Dictionary<string, string> headers)
		{
            _destUrl = url ?? "";
            _headers = headers;

            if (UserAccount.Active.IsSignedIn && !UserAccount.Active.IsWebReady)
            {
                var client2WebUrl = IdentityProviderFactory.GetIdentityProvider().WebSessionApi;
                if (!string.IsNullOrEmpty(client2WebUrl))
                {
                    // ShowWebPage is handed to Client2Web as its UrlDisplay callback.
                    ObtainClient2Web((UrlDisplay)ShowWebPage).Run();
                }
                else if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                         UserAccount.Active.IsWebReady = true;
                    }));
                }
            }
            else
            {
                SetHeaders();
                ShowWebPage(_destUrl);
            }
		}


		private void SetHeaders()
		{
            if (PopupBrowserControl != null && _headers != null)
            {
                foreach (KeyValuePair<string, string> item in _headers)
                {
                    // A header is kept only if its name starts with x-lanravex (ignoring case) and
                    // both its name and value pass the HTTP validity checks; others are dropped
                    // silently.
                    if (item.Key.IsValidHttpHeaderName() && item.Key.StartsWith("x-lanravex", StringComparison.OrdinalIgnoreCase) && item.Value.IsValidHttpHeaderValue())
                    {
                        PopupBrowserControl.AddHeader(item.Key, item.Value);
                    }
                }
            }
		}

		/// <summary>
		/// A non-blank query is appended after "?". For example, url "a" with query "b=1" gives
		/// "a?b=1". Setting Address raises property change for Address.
		/// </summary>
		private void ShowWebPage(string url, string query = null)
		{
			var popupAddress = url;
			if (!string.IsNullOrWhiteSpace(query))
			{
				popupAddress += "?" + query;
			}

			Address = popupAddress;
		}

	}
}
