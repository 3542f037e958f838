/*
 * Hosts the sign-on window, with a user name combo box and check boxes above an embedded browser,
 * and gives WindowWithPosition its default width and minimum size. The constructor sets up focus
 * so the user name box's text is selected once rendered, and installs ExtendedBrowserFocusHandler
 * on the browser. While the browser is visible it takes focus and Continue stops being the default
 * button, so Enter reaches the page. Dev tools, closing and the container interfaces all forward
 * to the single signOnBrowser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Util;
using MahApps.Metro.Controls;
using QuavaVex.Controls;
using QuavaVex.Controls.BrowserControlSupport;
using CefSharp;
using QuavaVex.ViewModels;
using QuavaVex.Models;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for signOn.xaml
    /// </summary>
    public partial class SignOn : WindowWithPosition, IBrowserControlContainer, IDevTools, ICloseHandler, Microsoft.Practices.Prism.Mvvm.IView, IActivateMdiChild
    {
        public void SetUrl(string url)
        {
            // Only a SignOnViewModel is updated; with any other DataContext, including null, the
            // call does nothing.
            var signOnViewModel = this.DataContext as SignOnViewModel;
            if (signOnViewModel != null)
            {
                signOnViewModel.WebSignonUrl = null;
            }
        }

        public override bool LoadWindowPosition()
        {
            // Width comes from the SignOnScreenWidth resource string, so int.Parse throws if it
            // isn't a whole number; height is left to the saved or default position.
            WindowPosition defaultPosition = new WindowPosition()
            {
                width = int.Parse(Properties.Resources.SignOnScreenWidth),
                minOpenWidth = this.MinWidth,
                minOpenHeight = this.MinHeight,
            };

            return LoadWindowPosition(defaultPosition);
        }

        public bool OnContentRequestsClose(string targetName)
        {
            return false;
        }

        public BrowserControl GetBrowserControl(int index)
        {
            // The window holds one browser, so index is ignored.
            return GetBrowserControl();
        }


        public SignOn()
        {
            InitializeComponent();
            Closed += (sender, e) => (DataContext as SignOnViewModel)?.WindowClosing.Execute(null);

            this.Loaded += (sender, e) =>
            {
                // Queued at ContextIdle, below Render priority, so the combo box template has been
                // applied when FindName runs; if the part isn't found, focus is left alone.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // combobox won't select its textbox inside until its been rendered, so we need to make it
                    // do so for it to get focus
                    var textBox = username.Template.FindName("PART_EditableTextBox", username) as TextBox;
                    if (textBox != null)
                    {
                        textBox.SelectAll();
                        username.Focus();
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                
            };

            // When this testing preference is set, a separate test window is opened through
            // CommandHandler at 800 by 600, and this window closes before its browser's focus
            // handler is set.
            if (PrefCache.Instance.GetPref("testing.sampleyahoo", false, true))
            {
                CommandHandler.Instance.HandleCommand(new CommandData(typeof(YahooLoginTest).FullName)
                {
                    url = "https://mail.yahoo.com",
                    width = 800,
                    height = 600
                });
                this.Close();
            }

            signOnBrowser.IsVisibleChanged += signOnBrowser_IsVisibleChanged;
            signOnBrowser.Browser.FocusHandler =
                new ExtendedBrowserFocusHandler(signOnBrowser);
        }


        public void ShowDevTools()
        {
            signOnBrowser.OpenDevTools();
        }

        public BrowserControl GetBrowserControl()
        {
            return signOnBrowser;
        }

        public bool OnWindowClosing(bool force)
        {
            signOnBrowser.RequestClose(force);
            return true;
        }

        private void signOnBrowser_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only Visible and Collapsed are handled, so a Hidden browser leaves IsDefault
            // unchanged. Taking IsDefault off continueBtn while the page shows keeps Enter inside
            // the browser.
            switch (signOnBrowser.Visibility)
            {
                case Visibility.Visible:
                    signOnBrowser.Focus();
                    continueBtn.IsDefault = false;
                    break;
                case Visibility.Collapsed:
                    continueBtn.IsDefault = true;
                    break;
            }
        }

        public void OnActiveChildChanged(bool isActive)
        {
            if (isActive && signOnBrowser.Visibility == Visibility.Visible)
            {
                // browser when losing visibility loses focus.  Allow it to regain focus here.
                signOnBrowser.Focus();
            }
        }

        public void OnAppActiveChanged(bool isAppActive, bool isChildActive)
        {
            // do nothing for now
        }
    }
}
