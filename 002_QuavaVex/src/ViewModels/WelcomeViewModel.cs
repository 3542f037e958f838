using System;
using System.Windows;
using System.Windows.Input;

using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;

using QuavaVex.Models;
using QuavaVex.Util.Auth;

namespace QuavaVex.ViewModels
{
    // This class is the viewmodel for the Welcome window
    internal class WelcomeViewModel : BindableBase
    {
        public ICommand WindowClosing { get; private set; }

        // Strings bound to the view
        private string _title = "";
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(() => Title);
            }
        }
        private string _destUrl = "";
        private string _address = "";
        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                OnPropertyChanged(() => Address);
            }
        }

        // If the web session is not ready yet, the requested url is kept and shown once it is.
        public string HandleUrl
        {
            get { return _destUrl; }
            set { HandleUrlChanged(value); }
        }

        public WelcomeViewModel()
        {
            WindowClosing = new DelegateCommand<object>(OnWindowClosing);

            UserAccount.ActiveUserChanged += OnOnlineChange;
        }

        private void OnWindowClosing(object obj)
        {
            UserAccount.ActiveUserChanged -= OnOnlineChange;
        }

        public void OnOnlineChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e.Change == UserAccount.UserChange.webReady && UserAccount.Active.IsSignonComplete)
            {
                ShowWebPage(_destUrl);
            }
        }

        private void HandleUrlChanged(string newUrl)
        {
            _destUrl = newUrl ?? "";
            OnPropertyChanged(() => HandleUrl);
            
            if (UserAccount.Active.IsSignedIn && !UserAccount.Active.IsWebReady)
            {
                // If the identity provider has a web session api, sign on to the web through it;
                // otherwise just mark the active user as web ready.
                if (!string.IsNullOrEmpty(IdentityProviderFactory.GetIdentityProvider().WebSessionApi))
                {
                    new Client2Web(ShowWebPage).Run();
                }
                else if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { UserAccount.Active.IsWebReady = true; }));
                }
            }
            else
            {
                ShowWebPage(_destUrl);
            }

            Title = string.Format(Properties.Resources.WelcomeTitle, UserAccount.ActiveScreenname);
        }

        // Show a webpage.
        private void ShowWebPage(string url, string query = null)
        {
            string fullAddress = url;

            if (!string.IsNullOrWhiteSpace(query))
            {
                fullAddress = fullAddress + "?" + query;
            }

            if (Address == fullAddress)
                Address = "about:blank";

            Address = fullAddress;
        }
    }
}
