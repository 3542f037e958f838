/*
 * Lets the user view, change and open the two folders used for mail and browser downloads. Each
 * location property reads and writes the shared DownloadSettings instance directly, and falls back
 * to the Downloads folder under the user profile when nothing is stored. The change commands show
 * a folder picker that starts at the current location and store the chosen folder through the
 * property setter, which raises the change notification. The open commands hand the current
 * location to the shell. Exceptions from the dialogs or the shell are logged and do not reach the
 * view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Windows.Input;
using QuavaVex.Models;
using NLog;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.ViewModels
{
    public class DownloadSettingsControlViewModel : BindableBase
    {
        private Logger _logger = LogManager.GetLogger("DownloadSettingsControlViewModel");

        public DownloadSettingsControlViewModel()
        {
            // Settings is captured once here, but the two location properties below read
            // DownloadSettings.Instance on every access rather than going through this reference.
            this.Settings = DownloadSettings.Instance;
            this.ChangeMailLocationCommand = new DelegateCommand(ChangeMailLocation);
            this.OpenMailLocationCommand = new DelegateCommand(OpenMailLocation);
            this.ChangeBrowserLocationCommand = new DelegateCommand(ChangeBrowserLocation);
            this.OpenBrowserLocationCommand = new DelegateCommand(OpenBrowserLocation);
        }

        private async void ChangeMailLocation()
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    // The picker opens at the effective location, so with no stored setting it
                    // starts in the profile's Downloads folder; cancelling leaves the stored
                    // setting untouched.
                    dialog.SelectedPath = this.MailDownloadLocation;
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        this.MailDownloadLocation = dialog.SelectedPath;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure is logged and swallowed, so the command gives the user no visible
                // error.
                this._logger.Error(exception, "Exception while changing mail download location.");
            }
        }


        private async void OpenMailLocation()
        {
            try
            {
                // Passing a folder path to Process.Start asks the shell to open that folder, which
                // can be the unsaved fallback folder.
                Process.Start(this.MailDownloadLocation);
            }
            catch (Exception exception)
            {
                this._logger.Error(exception, "Exception while opening mail download location.");
            }
        }

        private async void ChangeBrowserLocation()
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.SelectedPath = this.BrowserDownloadLocation;
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        this.BrowserDownloadLocation = dialog.SelectedPath;
                    }
                }
            }
            catch (Exception exception)
            {
                this._logger.Error(exception, "Exception while changing browser download location.");
            }
        }

        private async void OpenBrowserLocation()
        {
            try
            {
                Process.Start(this.BrowserDownloadLocation);
            }
            catch (Exception exception)
            {
                this._logger.Error(exception, "Exception while opening browser download location.");
            }
        }

        /// <summary>
        /// Gets the command used to change the mail download location.
        /// </summary>
        public ICommand ChangeMailLocationCommand { get; }

        /// <summary>
        /// Gets the command used to open the mail download location.
        /// </summary>
        public ICommand OpenMailLocationCommand { get; }

        /// <summary>
        /// Gets the command used to change the browser download location.
        /// </summary>
        public ICommand ChangeBrowserLocationCommand { get; }

        /// <summary>
        /// Gets the command used to open the browser download location.
        /// </summary>
        public ICommand OpenBrowserLocationCommand { get; }

        /// <summary>
        /// Gets the download settings.
        /// </summary>
        public DownloadSettings Settings { get; private set; }

        /// <summary>
        /// Gets or sets the mail download location.
        /// </summary>
        public string MailDownloadLocation
        {
            get
            {
                // The fallback is only computed and never written back, so the stored setting
                // stays empty until the user picks a folder. For example, an empty setting yields
                // "<profile>\Downloads".
                if (string.IsNullOrEmpty(DownloadSettings.Instance.WhereToDownloadMail))
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                }

                return DownloadSettings.Instance.WhereToDownloadMail;
            }

            set
            {
                // Writes straight through to the shared settings. Storing null or an empty string
                // makes the getter report the fallback folder again.
                DownloadSettings.Instance.WhereToDownloadMail = value;
                OnPropertyChanged(() => this.MailDownloadLocation);
            }
        }

        /// <summary>
        /// Gets or sets the browser download location.
        /// </summary>
        public string BrowserDownloadLocation
        {
            get
            {
                // Same rules as the mail location, but kept in a separate stored setting.
                if (string.IsNullOrEmpty(DownloadSettings.Instance.WhereToDownloadBrowser))
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                }

                return DownloadSettings.Instance.WhereToDownloadBrowser;
            }
            set
            {
                DownloadSettings.Instance.WhereToDownloadBrowser = value;
                OnPropertyChanged(() => this.BrowserDownloadLocation);
            }
        }
    }
}
