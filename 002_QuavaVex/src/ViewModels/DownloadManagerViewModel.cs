/*
 * Drives the download manager tab. It shows the shared list from DownloadModel.Instance through
 * the WPF default collection view, sorted newest first and narrowed by the quick-find text through
 * each CombinedDownload's IsMatch. Commands open, locate, remove, web-search or attach downloads,
 * open a download's source page or originating email, and open folders, settings and help through
 * CommandHandler. Changes to SelectedItems re-raise IsSingleSelected until OnClose detaches that
 * handler. Ads are built only for ad-supported accounts, and an AdRefresher rewrites AdUrl until
 * Dispose releases it.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    /// <summary>
    /// this is the view model for the download manager tab.
    /// </summary>
    public class DownloadManagerViewModel : BindableBase, IDisposable
    {
        #region Private Vars
        private bool disposed = false;
        /// <summary>
        /// Default view over Downloads; the sort descriptions and the filter predicate are applied
        /// to this view, not to the collection itself.
        /// </summary>
        private ICollectionView downloadsView;
        private AdRefresher adRefresher;
        private NLog.Logger _logger = LogManager.GetLogger("DownloadManagerViewModel");
        private string filter = string.Empty;
        private bool showAds = true;
        private string adUrl = string.Empty;
        /// <summary>
        /// Stays empty, and adRefresher stays null, when the account is not ad-supported, because
        /// the ad block below is skipped.
        /// </summary>
        private readonly string _adUrlBase = string.Empty;

        #endregion Private Vars

        #region Constructor
        public DownloadManagerViewModel()
        {
            this.SelectedItems = new ObservableCollection<CombinedDownload>();
            this.SelectedItems.CollectionChanged += OnSelectedItemsChanged;

            this.ShowAds = UserAccount.Active.IsAdSupported;

            // Ad URL, refresh rate and refresher are created only here, which is why later uses of
            // adRefresher go through null-conditional calls.
            if (this.ShowAds)
            {
                var url = new QuavaVex.Util.AdUrlBuilder(QuavaVex.Properties.Resources.Ad_DownloadManagerTower_Params).ToString();
                var refreshRate = AdRefresher.DefaultMinMsecsForAutoRefresh;

                if (!string.IsNullOrWhiteSpace(QuavaVex.Properties.Resources.Ad_DownloadManagerTower_Params_Alt))
                {
                    // The parsed A/B value becomes the refresh rate; a non-numeric value throws
                    // FormatException from the constructor.
                    refreshRate = int.Parse(QuavaVex.AbTest.Get20SecondAdAbTest().GetValue());
                    // The alternate tower URL is used only while the test is unexpired and the
                    // rate text differs from DefaultPrimaryValue; otherwise the primary URL stays,
                    // but the parsed rate is still used.
                    if (DateTime.UtcNow <= QuavaVex.AbTest.Get20SecondAdAbTest().Expiration && refreshRate.ToString() != QuavaVex.AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)
                    {
                        url = new QuavaVex.Util.AdUrlBuilder(QuavaVex.Properties.Resources.Ad_DownloadManagerTower_Params_Alt).ToString();
                    }

                    // Logged whenever the alternate resource is non-blank, regardless of which URL
                    // was chosen.
                    QuavaVex.Models.Metrics.Instance.TrackEvent("DownloadManagerAdRefreshTime",
                        new Dictionary<string, string>()
                        {
                            {"c_str1", refreshRate.ToString()}
                        });
                }

                this._adUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(url, Enums.BusinessMetricType.DownloadManager);
                this.AdUrl = _adUrlBase.ApplyCacheBuster();
                this.adRefresher = new AdRefresher("downloadManagerAd", refreshRate);
                this.adRefresher.RefreshAd += adRefresher_RefreshAd;
            }

            // GetDefaultView returns the one view WPF keeps per collection instance, so the sort
            // and filter set here also apply to any other binding that uses that collection's
            // default view.
            this.downloadsView = CollectionViewSource.GetDefaultView(this.Downloads);

            this.OpenMailDownloadsFolderCommand = new DelegateCommand(() => FileUtility.OpenFolder(DownloadSettings.Instance.WhereToDownloadMail));
            this.OpenBrowserDownloadsFolderCommand = new DelegateCommand(() => FileUtility.OpenFolder(DownloadSettings.Instance.WhereToDownloadBrowser));
            // Passes CommandHandler a JSON command naming settings with a download argument.
            this.OpenDownloadSettingsCommand = new DelegateCommand(() => CommandHandler.Instance.HandleCommand("{\"command\":\"settings\",\"args\":\"download\"}"));
            this.ClearAllCommand = new DelegateCommand(this.ClearAll);
            this.CloseCommand = new DelegateCommand(this.OnClose);
            this.OpenFileSourceCommand = new DelegateCommand<CombinedDownload>(this.OpenFileSource);
            this.RemoveItemCommand = new DelegateCommand<CombinedDownload>(this.RemoveItem);
            this.RemoveSelectedCommand = new DelegateCommand(this.RemoveSelected);
            this.SearchFileNameCommand = new DelegateCommand<CombinedDownload>(this.SearchFileNameOnWeb);
            this.OpenFileCommand = new DelegateCommand<CombinedDownload>(this.OpenFile);
            this.LocateFileCommand = new DelegateCommand<CombinedDownload>(this.LocateFile);
            this.InsertInMailCommand = new DelegateCommand(this.InsertInMail);
            this.HelpCommand = new DelegateCommand(this.LaunchHelp);

            // Runs after downloadsView is assigned, since Sort does nothing while the view is
            // null.
            this.Sort("Date", ListSortDirection.Descending);
            BusinessMetrics.Instance.TrackView(Enums.BusinessMetricType.DownloadManager, "Download Manager{0}", "dnwld_list", "", "", Enums.PageType.Utility, Enums.PreviewPane.None);
        }

        #endregion Constructor

        #region Public Properties

        public ObservableCollection<CombinedDownload> Downloads
        {
            get
            {
                // Each read asks DownloadModel for the collection; the view above was taken from
                // whichever instance was returned at construction.
                return DownloadModel.Instance.GetAllDownloads();
            }
        }

        public ObservableCollection<CombinedDownload> SelectedItems { get; private set; }

        public bool ShowAds
        {
            get 
            { 
                return this.showAds; 
            }
            private set
            {
                this.SetProperty(ref this.showAds, value);
            }
        }

        public string AdUrl
        {
            get 
            { 
                return this.adUrl; 
            }
            set 
            { 
                this.SetProperty(ref this.adUrl, value); 
            }
        }

        public string Filter
        {
            get 
            { 
                return this.filter; 
            }
            set
            {
                // Nothing happens when the text is unchanged, because SetProperty then returns
                // false.
                if (this.SetProperty(ref this.filter, value))
                {
                    // An empty filter removes the predicate so every item shows again.
                    if (string.IsNullOrEmpty(value))
                    {
                        this.downloadsView.Filter = null;
                    }
                    else 
                    {
                        // The first non-empty text installs OnFilter, which reads Filter live, so
                        // later changes only need Refresh to re-run it; whitespace-only text
                        // counts as non-empty.
                        if (this.downloadsView.Filter == null)
                        {
                            this.downloadsView.Filter = this.OnFilter;
                        }
                        else
                        {
                            this.downloadsView.Refresh();
                        }
                    }
                    // HasQuickFind is computed from Filter, so its change has to be announced by
                    // hand.
                    this.OnPropertyChanged(() => this.HasQuickFind);
                }
            }
        }

        public bool HasQuickFind
        {
            get
            {
                return !string.IsNullOrEmpty(this.Filter);
            }
        }

        public bool IsSingleSelected
        {
            get
            {
                // True only for exactly one item; zero or several selected items both give false.
                return this.SelectedItems.Count == 1;
            }
        }
        #endregion Public Properties

        #region Commands
        public ICommand CloseCommand { get; private set; }
        public ICommand OpenMailDownloadsFolderCommand { get; private set; }
        public ICommand OpenBrowserDownloadsFolderCommand { get; private set; }
        public ICommand OpenDownloadSettingsCommand { get; private set; }
        public ICommand ClearAllCommand { get; private set; }
        public ICommand OpenFileSourceCommand { get; private set; }
        public ICommand RemoveItemCommand { get; private set; }
        public ICommand RemoveSelectedCommand { get; private set; }
        public ICommand SearchFileNameCommand { get; private set; }
        public ICommand OpenFileCommand { get; private set; }
        public ICommand LocateFileCommand { get; private set; }
        public ICommand InsertInMailCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }
        #endregion commands

        #region Private Functions 
        /// <summary>
        /// clear the download list
        /// </summary>
        private void ClearAll()
        {
            // The list is cleared only when the user picks OK in the confirmation dialog.
            if (DialogHandler.ShowLanravexMessage(Resources.DownloadManagerTitle, Resources.DownloadManagerClearAllConfirmation, null, true, true, "", "", "", "", true) == MessageBoxEx.SelectedButton.OK)
            {
                DownloadModel.Instance.ClearAll();
            }
        }


        /// <summary>
        /// updates all bound item if the the collection selected item is changed.
        /// </summary>
        private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(() => this.IsSingleSelected);
        }

        private void OnClose()
        {
            // After this, selection changes no longer refresh IsSingleSelected.
            this.SelectedItems.CollectionChanged -= OnSelectedItemsChanged;
        }

        /// <summary>
        /// opens a new mail with the selected downloads that still exist attached, as a mailto attachment is.
        /// </summary>
        private void InsertInMail()
        {
            var data = EmailModel.CreateMailDataContainer();
            // Selected items whose file is gone from disk are left out without notice; if none
            // remain, the mail opens with an empty attachment list.
            data.Attachments = this.SelectedItems.Where(item => File.Exists(item.FullPath))
                .Select(item => (IAttachmentInfo)LocalAttachment.CreateFromFile(new FileInfo(item.FullPath))).ToList();
            data.ShowParentAttachments = true;
            CommandHandler.Instance.HandleCommand(new CommandData("composeMail") { forceNewWindow = true }, data);
        }

        private void LaunchHelp()
        {
            CommandHandler.Instance.HandleCommand(Resources.DownloadManagerHelpUrl);
        }

        /// <summary>
        /// search the file name and the url for a file on the web.
        /// </summary>
        /// <param name="item"></param>
        private void SearchFileNameOnWeb(CombinedDownload item)
        {
            if (null != item)
            {
                // Nothing is searched when both names are blank.
                if (!string.IsNullOrWhiteSpace(item.FileName) || !string.IsNullOrWhiteSpace(item.OriginalFileName))
                {
                    var searchTerm = string.Empty;
                    // FileName wins over OriginalFileName when both are present.
                    if (!string.IsNullOrWhiteSpace(item.FileName))
                    {
                        searchTerm = item.FileName.Trim();
                    }
                    else
                    {
                        searchTerm = item.OriginalFileName.Trim();
                    }

                    Uri result;
                    // Only an absolute URL contributes its host; a relative or unparsable
                    // SourceUrl leaves the search term as the file name alone.
                    if (Uri.TryCreate(item.SourceUrl, UriKind.RelativeOrAbsolute, out result) && result.IsAbsoluteUri && result.Host != null)
                    {
                        var parts = result.Host.Split('.');
                        string host;
                        // Keeps the last two host labels, so a host a.b.c yields b.c; a
                        // single-label host is used whole.
                        if (parts.Length > 1)
                        {
                            host = parts[parts.Length - 2] + "." + parts[parts.Length - 1];
                        }
                        else
                        {
                            host = result.Host;
                        }
                        searchTerm = searchTerm + " " + host;
                    }

                    var data = new CommandData();
                    data.target = "_blank";
                    data.url = SearchHandler.BuildSearchURL(searchTerm, SearchHandler.SearchInvocationType.DownloadManagerItem);
                    CommandHandler.Instance.ShowInBrowser(data.GetOpenType(), data.url);
                }
            }
        }

        /// <summary>
        /// open the source url for a web download.
        /// </summary>
        /// <param name="item"></param>
        private void OpenFileSource(CombinedDownload item)
        {
            if (null != item)
            {
                // A web download with a blank SourceUrl falls into the email branch below.
                if (item.IsWebDownload && !string.IsNullOrWhiteSpace(item.SourceUrl))
                {
                    var data = new CommandData();
                    data.target = "_blank";
                    data.url = item.SourceUrl;
                    CommandHandler.Instance.ShowInBrowser(data.GetOpenType(), data.url);
                }
                else
                {
                    // get the mail header
                    var mailHeader = item.GetEmailRow();
                    if (mailHeader != null)
                    {
                        // Folders are flattened through their nested SubFolders and matched by
                        // Path; with no match parentFolder is null and the mail is still opened.
                        var parentFolder = EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Path == mailHeader.Folder);
                        CommandHandler.Instance.HandleCommand(new CommandData("openMail"), new OpenMailParameters { MailHeader = mailHeader, ShowNavigationPanel = false, CurrentFolder = parentFolder });
                    }
                }
            }
        }

        /// <summary>
        /// open a file that was downloaded from the web or got from an email.
        /// </summary>
        /// <param name="item"></param>
        private void OpenFile(CombinedDownload item)
        {
            if(null != item)
            {
                //return true or false that asserts if the file exist in the user's machine
                if (File.Exists(item.FullPath))
                {
                    FileUtility.OpenFile(item.FullPath);
                }
                else
                { 
                    // shows user a dialog telling them file may have been moved or deleted.
                    var result = 
                        DialogHandler.ShowLanravexMessage(
                            Resources.DownloadManagerTitle, 
                            Resources.DownloadManagerFileNotAvailableError, 
                            "",
                            true,
                            true,
                            Resources.DownloadManagerDownloadAgain,
                            "",
                            "", 
                            Resources.DownloadManagerRemove,
                            false);

                    // OK reopens the source page or email so the file can be fetched again, No
                    // removes the entry, and any other answer leaves the item as is.
                    if (result == MessageBoxEx.SelectedButton.OK)
                    {
                        this.OpenFileSource(item);
                    }
                    else if (result == MessageBoxEx.SelectedButton.No)
                    {
                        this.RemoveItem(item);
                    }
                }
            }
        }

        /// <summary>
        /// sorts the table
        /// </summary>
        /// <param name="sortBy"></param>
        /// <param name="direction"></param>
        public void Sort(string sortBy, ListSortDirection direction)
        {
            if (downloadsView != null)
            {
                // Existing sort descriptions are cleared, so only one sort key is active; sortBy
                // names a CombinedDownload property, such as Date.
                downloadsView.SortDescriptions.Clear();
                SortDescription sd = new SortDescription(sortBy, direction);
                this.downloadsView.SortDescriptions.Add(sd);
                this.downloadsView.Refresh();
            }            
        }

        /// <summary>
        /// open file explorer and select the file
        /// </summary>
        /// <param name="item"></param>
        private void LocateFile(CombinedDownload item)
        {
            if (null != item)
            {
                FileUtility.OpenFile(item.FullPath, true);
            }
        }

        /// <summary>
        /// removes the item from the download list
        /// </summary>
        /// <param name="item"></param>
        private void RemoveItem(CombinedDownload item)
        {
            try
            {
                // Errors are logged and swallowed, so one failing item does not stop the loop in
                // RemoveSelected.
                DownloadModel.Instance.Remove(item);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Error while trying to remove item from download manager.");
            }
        }

        /// <summary>
        /// remove all the selected items from the download manager.
        /// </summary>
        private void RemoveSelected()
        {
            if (this.SelectedItems != null && this.SelectedItems.Any())
            {
                // The selection is copied first, so the loop is unaffected by changes to
                // SelectedItems while items are removed.
                var toRemove = this.SelectedItems.ToList();

                // Removal runs on a thread-pool task and the command returns before it finishes;
                // nothing awaits the task.
                Task.Run(() =>
                {
                    foreach (var item in toRemove)
                    {
                        this.RemoveItem(item);
                    }
                });
            }
        }

        /// <summary>
        /// function that filters the item in the download manager table  view.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool OnFilter(object item)
        {
            var result = false;
            var download = item as CombinedDownload;
            // Items that are not CombinedDownload never pass the filter.
            if(download != null)
            {
                result = download.IsMatch(this.Filter);
            }

            return result;
        }

        /// <summary>
        /// refresh the ad on the screen
        /// </summary>
        private void adRefresher_RefreshAd(object sender, string e)
        {
            // Refreshes rewrite AdUrl only while ads are shown.
            if (this.ShowAds)
            {
                this.AdUrl = this._adUrlBase.ApplyCacheBuster();
            }
        }
        #endregion Private Functions

        #region Public Functions

        public void OnActivatedChanged(bool activated)
        {
            // Forwards window activation to the refresher; does nothing without ads or after
            // Dispose.
            this.adRefresher?.FocusTrigger(activated);
        }

        #endregion Public Functions

        #region IDisposable Implementation

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// dispose implementation
        /// </summary>
        protected void Dispose(bool disposing) {
            // Second and later calls return here.
            if (this.disposed) {
                return;
            }

            if (disposing) {
                // Only the ad refresher is released, and nulling it turns OnActivatedChanged into
                // a no-op.
                this.adRefresher?.Dispose();
                this.adRefresher = null;
            }

            this.disposed = true;
        }

        #endregion IDisposable Implementation

    }
}
