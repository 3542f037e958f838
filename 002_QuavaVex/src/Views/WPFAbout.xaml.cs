/*
 * Drives the About window: once its content has rendered, it fills an embedded browser with an
 * HTML credits page and shows the current version and update status. The credits HTML comes from a
 * cobrand-specific file under Resources, or from the default file, and its placeholders are
 * replaced with the build year, the app version and a privacy link. The status fields are filled
 * once at load and again on every UpdateStatusChangedEvent; the subscription token is kept so the
 * finalizer can unsubscribe. The action buttons close the window before they send a named command
 * to CommandHandler.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;

using NLog;
using CefSharp;
using Microsoft.Practices.Prism.PubSubEvents;

using QuavaVex.Util;
using QuavaVex.Models;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views
{
    public partial class WPFAbout
    {
        private static NLog.Logger _logger = LogManager.GetLogger("WPFAbout.xaml.cs");
        private SubscriptionToken _updateStatusEventToken;

        public WPFAbout()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while initializing the About window.");
            }

        }

        ~WPFAbout()
        {
            // Removes the handler subscribed in LoadStatus, so the global event stops calling
            // UpdateAllFields for this window.
            GlobalEventHandler.Instance.GetEvent<UpdateStatusChangedEvent>().Unsubscribe(_updateStatusEventToken);
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Builds the credits HTML and loads it into the browser; any exception is logged, and the
        /// browser then receives nothing.
        /// </summary>
        private void LoadAttribution()
        {
            try
            {
                string attributionHtml = string.Empty;
                string relativeAttributionPath = string.Empty;

                relativeAttributionPath = @"Resources\";
                string cobrand = UpdateHandler.Cobrand;
                // A cobrand such as fr-fr gives Resources\fr-fr\attribution.html; en-us leaves the
                // bare folder path Resources\, which File.Exists rejects, so the next check falls
                // back to the default file.
                if (!cobrand.Equals("en-us", StringComparison.InvariantCultureIgnoreCase))
                {
                    relativeAttributionPath += cobrand;
                    relativeAttributionPath += @"\attribution.html";
                }
                if (!File.Exists(relativeAttributionPath))
                {
                    relativeAttributionPath = @"Resources\attribution.html";
                }

                if (File.Exists(relativeAttributionPath))
                {
                    // attributionHtml stays empty when no file is found.
                    attributionHtml = File.ReadAllText(relativeAttributionPath);
                }
                else
                {
                    _logger.Error("Could not find attribution file.");
                }

                string buildYear = ExtensionMethods.ExtensionMethods.GetLinkerTime(Assembly.GetExecutingAssembly()).Year.ToString();
                attributionHtml = attributionHtml.Replace("{a81563ed-6634-4c45-901e-3967b6ae2607-CopyrightDate}", buildYear);

                string appVersion = "unknown";
                if (!string.IsNullOrEmpty(UpdateHandler.CurrentVersion))
                {
                    appVersion = UpdateHandler.CurrentVersion;
                }

                // If no file was found or the file is blank, nothing is loaded and an error is
                // logged.
                if (!string.IsNullOrWhiteSpace(attributionHtml))
                {
                    attributionHtml = attributionHtml.Replace("{AppVersion}", appVersion);

                    // Without valid DoNotSellData the placeholder is replaced by an empty string,
                    // which removes the link; otherwise it becomes an anchor to data.Url labelled
                    // data.Label, with an icon added when ShowDAAPrivacyRightsIcon is set.
                    string doNotSellHref = "";
                    var data = PrivacyData.Instance.DoNotSellData;
                    if (data != null && data.IsValid())
                    {
                        doNotSellHref = "<a href='" + data.Url + "'>" + data.Label + (data.ShowDAAPrivacyRightsIcon ? " <img src='https://static.example/cv/apiv2/default/20200109/Privacy_Rights_icon.png' style='width: 15px; vertical-align: middle;' />" : "") + "</a>";
                    }
                    attributionHtml = attributionHtml.Replace("{DoNotSellLink}", doNotSellHref);

                    attribtionTextBrowser.ChromiumBrowser.LoadHtml(attributionHtml, false);
                }
                else
                {
                    _logger.Error("Failed to load attribution file.");
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while trying to load attribution file.");
            }
        }

        private void LoadStatus()
        {
            // Subscribes before the first refresh, so a change that arrives meanwhile still
            // updates the fields; the handler ignores the passed state and re-reads
            // UpdateHandler.CurrentStatus.
            _updateStatusEventToken = GlobalEventHandler.Instance.GetEvent<UpdateStatusChangedEvent>().Subscribe(
                delegate (UpdateHandler.UpdateStatus newUpdateState)
                {
                    UpdateAllFields();
                }
            );

            UpdateAllFields();
        }

        #region update status stuff

        private void UpdateAllFields()
        {
            UpdateStatusString();
            UpdateUpdateIcon();
            UpdateRevision();
        }

        /// <summary>
        /// The separate ifs test disjoint statuses, so at most one sets the text, and any other
        /// status keeps the previous text; for example, Unknown shows the up-to-date text and
        /// OutOfDate shows the updating text.
        /// </summary>
        private void UpdateStatusString()
        {
            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.NeedRestart)
            {
                StatusString.Text = QuavaVex.Properties.Resources.UpdateRestartPending;
            }
            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.Updating || UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.OutOfDate)
            {
                StatusString.Text = QuavaVex.Properties.Resources.UpdateUpdating;
            }
            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.UpToDate || UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.Unknown)
            {
                StatusString.Text = QuavaVex.Properties.Resources.UpdateUpToDate;
            }
        }

        private void UpdateRevision()
        {
            // Uses the localized unknown text when CurrentVersion is null or empty, so the label
            // never appears alone.
            string currentVersion = QuavaVex.Properties.Resources.StatusUnknown;
            if (!string.IsNullOrEmpty(UpdateHandler.CurrentVersion))
            {
                currentVersion = UpdateHandler.CurrentVersion;
            }
            RevisionText.Text = QuavaVex.Properties.Resources.AboutRevision + currentVersion;
        }

        /// <summary>
        /// Updating and OutOfDate swap the icon for the spinner. The image itself changes only for
        /// NeedRestart and for UpToDate/Unknown, so any other status keeps the previous image.
        /// </summary>
        private void UpdateUpdateIcon()
        {
            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.Updating || UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.OutOfDate)
            {
                Spinner.Visibility = Visibility.Visible;
                UpdateIcon.Visibility = Visibility.Hidden;
            }
            else
            {
                Spinner.Visibility = Visibility.Hidden;
                UpdateIcon.Visibility = Visibility.Visible;
            }

            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.NeedRestart)
            {
                UpdateIcon.Source = new BitmapImage(new Uri("pack://application:,,,/QuavaVex;component/ToolbarResources/Update_Restart.png"));
            }
            if (UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.UpToDate || UpdateHandler.CurrentStatus == UpdateHandler.UpdateStatus.Unknown)
            {
                UpdateIcon.Source = new BitmapImage(new Uri("pack://application:,,,/QuavaVex;component/ToolbarResources/update_up_to_date.png"));
            }
        }

        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Alt+D, with either Ctrl key and either Alt key, publishes a toggle for the
            // DebugMenu feature; other keys with these modifiers do nothing.
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.KeyboardDevice.IsKeyDown(Key.LeftAlt) || e.KeyboardDevice.IsKeyDown(Key.RightAlt))
                {
                    switch (e.Key)
                    {
                        case Key.D:
                            GlobalEventHandler.Instance.GetEvent<ToggleFeatureEvent>().Publish(ToggaleableFeatrues.Id.DebugMenu);
                            break;
                    }
                }
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The attribution page is built before the status subscription and the first field
            // refresh.
            this.LoadAttribution();
            this.LoadStatus();
        }

        #region Button Event Handlers
        /// <summary>
        /// Each action closes the About window first and then passes its command name to
        /// CommandHandler.
        /// </summary>
        private void Click_ReportABug(object sender, RoutedEventArgs e)
        {
            Close();
            CommandHandler.Instance.HandleCommand("sendErrorLogs");
        }

        private void Click_SubmitFeedback(object sender, RoutedEventArgs e)
        {
            Close();
            CommandHandler.Instance.HandleCommand("showFeedbackSite");
        }

        private void Click_CheckForUpdates(object sender, RoutedEventArgs e)
        {
            Close();
            CommandHandler.Instance.HandleCommand("updateApp");
        }
        #endregion
    }
}
