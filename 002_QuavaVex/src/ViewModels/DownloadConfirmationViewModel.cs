/*
 * Backs a download confirmation view that lists downloaded file names, shows a title and a
 * progress percentage, and displays an ad whose URL an AdRefresher rebuilds. Data arrives through
 * one of two SetContext overloads. A single path is shown as already complete at 100 percent. A
 * DownloadConfirmationCommandParameter fills the file list and, when it carries a session id,
 * subscribes to global progress and rename events filtered to that session. Reaching 100 percent
 * or a completion flag drops both subscriptions and sets downloadsCompleted, after which the
 * object overload ignores further calls; Dispose releases the refresher and any remaining
 * subscriptions.
 */
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class DownloadConfirmationViewModel : BindableBase, IObjectContextContainer, IStringContextContainer, IDisposable
    {
        #region Private Vars

        private bool disposed = false;
        private AdRefresher adRefresher;
        private static Logger _logger = LogManager.GetLogger("DownloadConfirmationViewModel");
        private string downloadDirectory;
        private string fileName = string.Empty;
        private string adUrl;
        private bool showAd = true;
        /// <summary>
        /// Ad URL without a cache buster, fixed after construction; every refresh derives AdUrl
        /// from it.
        /// </summary>
        private readonly string _adUrlBase = string.Empty;
        private int progressPercentage;
        /// <summary>
        /// Tokens for the two session-filtered subscriptions made in SetContext(object); they stay
        /// null when no session id was supplied, which is why Dispose checks them before
        /// unsubscribing.
        /// </summary>
        private SubscriptionToken progressChangedToken;
        private SubscriptionToken fileRenamedToken;
        private bool showProgress = true;
        private bool showWarning = true;
        private bool singleFile;
        private string title;
        /// <summary>
        /// Set once progress completes; from then on SetContext(object) returns immediately, though
        /// SetContext(string) still runs.
        /// </summary>
        private bool downloadsCompleted = false;


        #endregion Private Vars

        #region Constructors

        /// <summary>
        /// base constructor
        /// </summary>
        public DownloadConfirmationViewModel()
        {
            this.OpenDownloadManagerCommand = new DelegateCommand(() => CommandHandler.Instance.HandleCommand("showDownloadManager"));
            this.OpenFileCommand = new DelegateCommand<string>(this.OpenFile);
            this.LocateFileCommand = new DelegateCommand(this.LocateFile);
            // The ad URL and refresher below are built even when ShowAd is false; only the refresh
            // handler checks ShowAd.
            this.ShowAd = UserAccount.Active.IsAdSupported;
            var url = new QuavaVex.Util.AdUrlBuilder(QuavaVex.Properties.Resources.AD_DownloadConfirmation_Params).ToString();
            var refreshRate = AdRefresher.DefaultMinMsecsForAutoRefresh;

            if (!string.IsNullOrWhiteSpace(QuavaVex.Properties.Resources.AD_DownloadConfirmation_Params_Alt))
            {
                // The A/B test value is parsed as an integer, so a non-numeric value throws
                // FormatException out of the constructor; the parsed rate is used even when the
                // primary URL is kept.
                refreshRate = int.Parse(QuavaVex.AbTest.Get20SecondAdAbTest().GetValue());
                // The alternate URL is chosen only while the test has not expired and the parsed
                // rate, turned back into text, differs from DefaultPrimaryValue; a value equal to
                // the default keeps the primary URL.
                if (DateTime.UtcNow <= QuavaVex.AbTest.Get20SecondAdAbTest().Expiration && refreshRate.ToString() != QuavaVex.AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)
                {
                    url = new QuavaVex.Util.AdUrlBuilder(QuavaVex.Properties.Resources.AD_DownloadConfirmation_Params_Alt).ToString();
                }

                // The refresh rate is recorded whenever the alternate resource is non-blank,
                // whichever URL was chosen.
                QuavaVex.Models.Metrics.Instance.TrackEvent("DownloadConfirmationAdRefreshTime",
                    new Dictionary<string, string>()
                    {
                        {"c_str1", refreshRate.ToString()}
                    });
            }

            // Business metric tagging is applied once here; refreshes reuse this base instead of
            // rebuilding it.
            this._adUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(url, Enums.BusinessMetricType.DownloadManager);
            this.AdUrl = _adUrlBase.ApplyCacheBuster();
            this.adRefresher = new AdRefresher("downloadConfirmationAd", refreshRate);
            this.adRefresher.RefreshAd += adRefresher_RefreshAd;

            // Created before any context is set; both the FileName setter and InitializeFileInfo
            // append to it.
            this.Filenames = new ObservableCollection<string>();
        }


        #endregion Constructors

        #region IDisposable Implementation

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// dispose implementation
        /// </summary>
        protected void Dispose(bool disposing) {
            // Repeat calls return here, so Dispose unsubscribes the tokens at most once.
            if (this.disposed) {
                return;
            }

            if (disposing) {
                this.adRefresher?.Dispose();
                this.adRefresher = null;
                if (this.progressChangedToken != null)
                {
                    GlobalEventHandler.Instance.GetEvent<DownloadProgressUpdated>().Unsubscribe(this.progressChangedToken);
                }
                if (this.fileRenamedToken != null)
                {
                    GlobalEventHandler.Instance.GetEvent<DownloadRenamed>().Unsubscribe(this.fileRenamedToken);
                }
            }

            this.disposed = true;
        }

        #endregion IDisposable Implementation

        #region Properties

        public string Title
        {
            get 
            { 
                return this.title; 
            }
            set 
            { 
                this.SetProperty(ref this.title, value); 
            }
        }

        /// <summary>
        /// gets a value indicating whether a single file was downloaded
        /// </summary>
        public bool SingleFile
        {
            get 
            { 
                return singleFile; 
            }
            set 
            { 
                this.SetProperty(ref this.singleFile, value); 
            }
        }

        /// <summary>
        /// gets the ad url
        /// </summary>
        public string AdUrl
        {
            get { return this.adUrl; }
            set { this.SetProperty(ref this.adUrl, value); }
        }

        /// <summary>
        /// gets a value indicating whether we should show the ad
        /// </summary>
        public bool ShowAd
        {
            get { return this.showAd; }
            set { this.SetProperty(ref this.showAd, value); }
        }

        /// <summary>
        /// Gets the FileName
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
            set
            {
                // SetProperty returns true only when the value changed, so setting the same name
                // twice adds it once; a blank name updates FileName without touching the list.
                if (this.SetProperty(ref this.fileName, value) && !string.IsNullOrWhiteSpace(value))
                {
                    this.Filenames.Add(value);
                }
            }
        }

        /// <summary>
        /// Holds bare names without directory; OpenFile joins them with DownloadDirectory and the
        /// rename handler matches entries by name.
        /// </summary>
        public ObservableCollection<string> Filenames { get; private set; }

        /// <summary>
        /// Gets the DownloadDirectory
        /// </summary>
        public string DownloadDirectory
        {
            get { return this.downloadDirectory; }
            set { this.SetProperty(ref this.downloadDirectory, value); }
        }

        /// <summary>
        /// Full path of the first file InitializeFileInfo could read; LocateFile uses it, and a
        /// rename of that exact file updates it.
        /// </summary>
        private string FullPath { get; set; }

        public int ProgressPercentage
        {
            get { return this.progressPercentage; }
            // Clamps only the upper end: 130 is stored as 100, while negative values pass through
            // unchanged.
            set { this.SetProperty(ref this.progressPercentage, Math.Min(100, value)); }
        }

        public bool ShowProgress
        {
            get { return this.showProgress; }
            set { this.SetProperty(ref this.showProgress, value); }
        }

        public bool ShowWarning
        {
            get { return this.showWarning; }
            set { this.SetProperty(ref this.showWarning, value); }
        }

        /// <summary>
        /// Session id whose progress and rename events this instance listens to; the subscription
        /// filters compare it on every published event.
        /// </summary>
        private string SessionId { get; set; }

        #endregion Properties

        #region Commands

        /// <summary>
        /// gets the command that opens the file
        /// </summary>
        public ICommand OpenFileCommand { get; private set; }

        /// <summary>
        /// gets the command that opens file explorer
        /// </summary>
        public ICommand LocateFileCommand { get; private set; }

        /// <summary>
        /// gets the command that opens download manager
        /// </summary>
        public ICommand OpenDownloadManagerCommand { get; private set; }

        #endregion Commands

        #region Private Function

        /// <summary>
        /// refresh the ad on the screen
        /// </summary>
        private void adRefresher_RefreshAd(object sender, string e)
        {
            if (this.ShowAd) 
            {
                // SetProperty notifies the view only when the cache-busted URL differs from the
                // current value.
                this.AdUrl = this._adUrlBase.ApplyCacheBuster();
            }
        }

        /// <summary>
        /// locate the file in file explorer
        /// </summary>
        private void LocateFile()
        {
            // Locates the first recorded file only, even when several files were downloaded.
            FileUtility.OpenFile(this.FullPath, true);
        }

        /// <summary>
        /// open the file that was downloaded
        /// </summary>
        private void OpenFile(string fileName)
        {
            // For a single download the command parameter is ignored and the only list entry is
            // opened.
            if (this.SingleFile)
            {
                fileName = this.Filenames.FirstOrDefault();
            }
            // Every name is joined with the one directory taken from the first readable path, so
            // files from other folders resolve there.
            FileUtility.OpenFile(Path.Combine(this.DownloadDirectory, fileName), false);
        }

        /// <summary>
        /// initialize the file info
        /// </summary>
        /// <param name="fullPaths"></param>
        private void InitializeFileInfo(IEnumerable<string> fullPaths)
        {
            // Blank entries are skipped; each remaining path has its own try, so one bad path is
            // logged and the rest still load.
            foreach (var fullPath in fullPaths)
            {
                if (!string.IsNullOrWhiteSpace(fullPath))
                {
                    try
                    {
                        // The FileInfo constructor throws NotSupportedException for malformed
                        // paths, such as one with a colon in the middle, which lands in the first
                        // catch.
                        var file = new FileInfo(fullPath);
                        // FullPath and DownloadDirectory come from the first readable path and
                        // only if still unset, so a later call adds names but keeps the original
                        // directory.
                        if (string.IsNullOrWhiteSpace(this.FullPath))
                        {
                            this.FullPath = fullPath;
                        }

                        if (string.IsNullOrWhiteSpace(this.DownloadDirectory))
                        {
                            this.DownloadDirectory = file.DirectoryName;
                        }

                        // Names are appended without de-duplication; two paths ending in the same
                        // file name give two entries and so do not count as a single file.
                        this.Filenames.Add(file.Name);
                    }
                    catch (System.NotSupportedException ex)
                    {
                        _logger.Error(ex, "Bad drive/volume label");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "exception while setting up download confirmation file info.");
                    }
                }
            }

            // SingleFile counts the whole list, including names from earlier calls, so a second
            // call with one path after a first one yields false.
            this.SingleFile = this.Filenames != null && this.Filenames.Count == 1;
            if(this.SingleFile)
            {
                // Example: for one file named report.pdf the title becomes the resource text
                // followed by " - report.pdf".
                this.Title = string.Format("{0} - {1}", QuavaVex.Properties.Resources.DownloadConfirmationTitle, this.Filenames.FirstOrDefault());
            }
            else
            {
                this.Title = QuavaVex.Properties.Resources.DownloadConfirmationTitle;
            }
        }

        #endregion Private Function

        #region Public Function

        public void OnActivatedChanged(bool activated)
        {
            this.adRefresher?.FocusTrigger(activated);
        }

        #endregion Public Function

        #region IObjectContextContainer Implementation

        public void SetContext(string fullPath)
        {
            // Unlike the object overload, this path subscribes to nothing and is not blocked by
            // downloadsCompleted.
            this.InitializeFileInfo(new[] { fullPath });
            this.ProgressPercentage = 100;
        }

        public void SetContext(object context)
        {
            // Once completed, later contexts are dropped so the list and subscriptions are not
            // rebuilt.
            if(this.downloadsCompleted)
            {
                return;
            }

            // Any other context type, including null, falls through and changes nothing.
            var parameters = context as DownloadConfirmationCommandParameter;
            if (parameters != null)
            {
                this.InitializeFileInfo(parameters.FilePaths);
                // Without a session id the files are shown, but progress keeps its initial value
                // and no events are tracked.
                if (!string.IsNullOrWhiteSpace(parameters.SessionId))
                {
                    this.SessionId = parameters.SessionId;
                    // Prism Subscribe with UI-thread delivery, a strong subscriber reference
                    // (true) and a SessionId filter; the strong reference keeps this instance
                    // subscribed until the token is unsubscribed.
                    this.progressChangedToken = GlobalEventHandler.Instance.GetEvent<DownloadProgressUpdated>()
                        .Subscribe(args =>
                        {
                            if (args != null)
                            {
                                this.ProgressPercentage = args.PercentComplete;
                                // Checks the clamped value, so any report of 100 or more, or an
                                // IsComplete flag, ends tracking.
                                if (this.ProgressPercentage >= 100 || args.IsComplete)
                                {
                                    // Both subscriptions are removed together, so renames
                                    // published after completion no longer update the names.
                                    GlobalEventHandler.Instance.GetEvent<DownloadProgressUpdated>().Unsubscribe(this.progressChangedToken);
                                    GlobalEventHandler.Instance.GetEvent<DownloadRenamed>().Unsubscribe(this.fileRenamedToken);
                                    this.downloadsCompleted = true;
                                }
                            }
                        }, ThreadOption.UIThread, true, args => args != null && args.SessionId == this.SessionId);

                    this.fileRenamedToken = GlobalEventHandler.Instance.GetEvent<DownloadRenamed>()
                        .Subscribe(args =>
                        {
                            if (args != null && !string.IsNullOrWhiteSpace(args.OriginalPath) && !string.IsNullOrWhiteSpace(args.NewPath))
                            {
                                // Matches by bare file name using the list's default,
                                // case-sensitive string equality; renaming a.pdf to a (1).pdf
                                // replaces the first entry a.pdf with a (1).pdf.
                                var index = this.Filenames.IndexOf(Path.GetFileName(args.OriginalPath));
                                if (index >= 0)
                                {
                                    this.Filenames[index] = Path.GetFileName(args.NewPath);
                                    // FullPath is compared in full while ignoring case, so it
                                    // follows only a rename of the exact file LocateFile would
                                    // show.
                                    if (string.Equals(this.FullPath, args.OriginalPath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        this.FullPath = args.NewPath;
                                    }
                                    // Title is rebuilt only for a single file, in the same format
                                    // InitializeFileInfo uses.
                                    if (this.SingleFile)
                                    {
                                        this.Title = string.Format("{0} - {1}", QuavaVex.Properties.Resources.DownloadConfirmationTitle, this.Filenames.FirstOrDefault());
                                    }
                                }
                            }
                        }, ThreadOption.UIThread, true, args => args != null && args.SessionId == this.SessionId);

                    // Honored only when a session id is present, since this check sits inside that
                    // branch.
                    if (parameters.SaveMail)
                    {
                        this.ShowProgress = false;
                        this.ShowWarning = false;
                    }
                }
            }
        }

        #endregion IObjectContextContainer Implementation
    }
}
