/*
 * Runs the mailbox window's view model: it links the tab strip, the folder tree in
 * DetailMailBoxViewModel, web and mail search, the tower and banner ads, an optional extra tab
 * configured by a popup service, and view metrics. A tab pick flows from the SelectedTab setter
 * through ToMailFolderType and SelectFolder to SwitchToFolderByType and on to
 * DetailMailBoxViewModel.SelectedFolder. A folder picked in the tree flows back through
 * OnSelectedFolderChanged, which moves the tab index. _launchMetricSentTask is shared state: the
 * first view context, or a one-second timeout, completes it, and the later view metrics depend on
 * its status. The constructor subscribes to global events and to the EmailModel singleton; both
 * OnWindowClosed and CleanUp must run to detach all of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System.Management;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Web.Script.Serialization;
using QuavaVex.Models.LanravexPopups;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using QuavaVex.Attributes;
using QuavaVex.Jws;
using System.Security.Claims;

using QuavaVex.Models;
using QuavaVex.ViewModels;
using QuavaVex.ExtensionMethods;
using QuavaVex.Enums;
using QuavaVex.Properties;
using QuavaVex.Util;

namespace QuavaVex.ViewModels
{
    public class MailBoxViewModel : BindableBase, IBrowserEventListener
    {
        /// <summary>
        /// Screen heights above this value get the 560 minimum window height. Heights of 768 or
        /// less get 470.
        /// </summary>
        public const int MIN_RESOLUTION_HEIGHT_FOR_FULL_DISPLAY = 768;
        /// <summary>
        /// Ad URL bases are built once in the constructor. Each ad refresh applies the cache buster
        /// to the base again instead of to the current URL. A base stays empty when its ad is
        /// hidden.
        /// </summary>
        private readonly string _bannerAdUrlBase = String.Empty;
        private readonly string _towerAdUrlBase = String.Empty;
        /// <summary>
        /// A folder's position in this list is its tab index: Inbox 0, New 1, Old 2, Sent 3.
        /// IsMailTabAFolderType casts a MailTabType into this list, so the cast compares the enums'
        /// underlying numeric values.
        /// </summary>
        private List<MailFolderType> folderTypesWithTabs = new List<MailFolderType>() { MailFolderType.Inbox, MailFolderType.New, MailFolderType.Old, MailFolderType.Sent };
        /// <summary>
        /// When false, the SelectedTab setter only stores the value. It then skips metrics, folder
        /// selection and the extra-tab reload. The SwitchFolderRequest handler clears it for the
        /// length of a programmatic tab change.
        /// </summary>
        private bool RefreshMailListAfterTabChanged { get; set; } = true;
        private string screenName;
        private bool towerAdVisible;
        private bool bannerAdVisible;
        private string bannerAdUrl;
        private string towerAdUrl;
        private string emailSearchKeyword;
        /// <summary>
        /// Backing field for IsMailFoldersTabSelected. Writing it directly skips the
        /// ShowFolderListCommand that the property setter runs.
        /// </summary>
        public bool isMailFoldersTabSelected = false;
        /// <summary>
        /// SearchMail sets this before each search. SearchResults_CollectionChanged clears it after
        /// firing the results metric, which limits that metric to one per search.
        /// </summary>
        private bool fireSearchMetricIfEligible;
        private int selectedTabIndex;
        private object selectedTab;
        private AdRefresher _adRefresher;
        /// <summary>
        /// The three subscription tokens are kept so OnWindowClosed can unsubscribe. The
        /// subscriptions hold strong references and would otherwise outlive the window.
        /// </summary>
        SubscriptionToken userSelectedEventToken;
        SubscriptionToken switchFolderRequestToken;
        ILanravexPopups _popups;
        SubscriptionToken contactsTypeaheadChangedToken;
        /// <summary>
        /// Completes once with the view context for the launch metric. TrySetResult means the first
        /// writer wins: either the one-second timeout in FireLaunchMetric with "msgLst_newMail", or
        /// the first metric-bearing folder change in OnSelectedFolderChanged. Until it completes,
        /// per-view metrics are withheld or folded into the launch metric.
        /// </summary>
        TaskCompletionSource<string> _launchMetricSentTask = new TaskCompletionSource<string>();

        /// <summary>
        /// A new source is made for each change to WebSearchText, and the previous one is
        /// cancelled. Only input that stays unchanged for AutoCompleteStartDelay reaches the
        /// server.
        /// </summary>
        private CancellationTokenSource tokenSourceWebSearch;
        private string _webSearchText;
        private const int DEFAULT_MIN_WIDTH = 975;
        private const int DEFAULT_MIN_HEIGHT = 560;
        private const int LOW_RES_MIN_HEIGHT = 470;
        /// <summary>
        /// Created lazily by the EmailSuggestions getter. UpdateEmailSuggestions sets it back to
        /// null so the next read rebuilds it.
        /// </summary>
        private ObservableCollection<string> emailSuggestions;
        /// <summary>
        /// The extra-tab fields start empty and are filled together by _popups_ETabRequested. Each
        /// one backs a bound property of the same name.
        /// </summary>
        private string _eTabLabel = "";
        private string _eTabUrl = "";
        private string _eTabFillColor = "";
        private string _eTabTextColor = "";
        private string _eTabFillSelectedColor = "";
        private string _eTabTextSelectedColor = "";
        private bool _eTabReady = false;
        /// <summary>
        /// Cleared and refilled by SearchSuggestionCallback for each server response. The bound
        /// view sees each Clear and Add as it happens.
        /// </summary>
        private ObservableCollection<String> _searchSuggestions = new ObservableCollection<String>();
        /// <summary>
        /// Set in the constructor from DEFAULT_MIN_WIDTH and from the screen-height check.
        /// </summary>
        private int _mailboxMinWidth;
        private int _mailboxMinHeight;

        /// <summary>
        /// Passes null, so the main constructor falls back to LanravexPopupsImpl.Instance for the
        /// popup service.
        /// </summary>
        public MailBoxViewModel() : this(null)
        {
        }


        /// <summary>
        /// Debounce delay before a search-suggestion request is sent. A keystroke within this
        /// window cancels the pending request.
        /// </summary>
        const int AutoCompleteStartDelay = 250;  //milliseconds
        public MailBoxViewModel(ILanravexPopups popups)
        {
            // Grabbing the EmailModel and subscribing for events so it persists in LANRAVEX.exe process 
            QuavaVex.Models.EmailModel.Instance.RequestRemoteMailFolders(false, null);

            // Must be created before the header-ad check below and before the
            // SelectedFolderChanged subscription, since both use it.
            DetailMailBoxViewModel = new DetailMailBoxViewModel();
            if (DetailMailBoxViewModel.MailListViewModel.HeaderAdEnabled)
            {
                Metrics.Instance.TrackEvent("MailBoxHeaderAdEnabled");
            }

            // A contacts typeahead change drops the cached email suggestions. The binding then
            // rebuilds them on its next read.
            contactsTypeaheadChangedToken = GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Subscribe(UpdateEmailSuggestions);

            // A separate list view model in search-results mode, independent of the folder list
            // inside DetailMailBoxViewModel.
            SearchResultsViewModel = new MailListViewModel()
            {
                Mode = MailboxActionType.SearchResults
            };

            // Subscribes first and then raises NewMailCount once, so the binding reads the current
            // count before any later change arrives.
            EmailModel.Instance.PropertyChanged += EmailPropertyChangedHandler;
            OnPropertyChanged(() => NewMailCount);

            SearchWebCommand = new DelegateCommand<string>(SearchWeb);
            SearchMailCommand = new DelegateCommand<string>(SearchMail);
            OpenAddressBookCommand = new DelegateCommand(OpenAddressBook);
            OpenDownloadManagerCommand = new DelegateCommand(OpenDownloadManager);
            MailOptionsCommand = new DelegateCommand<string>(OpenMailOption);
            MailOptionsTextSizeCommand = new DelegateCommand<FontSize?>(SetTextSize);
            CheckOtherEmailCommand = new DelegateCommand(CheckOtherEmail);
            HelpCommand = new DelegateCommand(ShowHelp);

            WindowClosedCommand = new DelegateCommand<object>(OnWindowClosed);
            ReloadFolderCommand = new DelegateCommand<object>(ReloadFolder);

            this.ScreenName = UserAccount.ActiveScreenname;

            // The preference is parsed case-insensitively. For example, "both" yields
            // AdPlacementType.Both. A blank or unparsable value keeps the TowerAdOnly default.
            string mailboxAdPlacementString = PrefCache.Instance.GetPref("Pref.MailboxAdPlacement", "", true);
            AdPlacementType adPlacementType = AdPlacementType.TowerAdOnly;

            if (!String.IsNullOrWhiteSpace(mailboxAdPlacementString) && Enum.TryParse(mailboxAdPlacementString, true, out AdPlacementType mailboxAdPlacement))
            {
                adPlacementType = mailboxAdPlacement;
            }

            var mailBoxStaticAdParams = new AdUrlBuilder(Resources.Ad_MailList_Tower_Params).ToString();
            var mailBoxAdRefreshTime = AdRefresher.DefaultMinMsecsForAutoRefresh; //default

            // Only when alternate tower parameters exist is the refresh time taken from the A/B
            // test value. That value must be an integer string, because int.Parse is used.
            if (!String.IsNullOrWhiteSpace(Resources.Ad_MailList_Tower_Params_Alt))
            {
                mailBoxAdRefreshTime = int.Parse(AbTest.Get20SecondAdAbTest().GetValue());
                // The alternate parameters are used only before the test expires and only when the
                // test value differs from the default primary value, which marks the test group.
                // Otherwise the default parameters stay in place, though the test's refresh time
                // is still used.
                if ((DateTime.UtcNow <= AbTest.Get20SecondAdAbTest().Expiration &&
                    mailBoxAdRefreshTime.ToString() != AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)) //During abtest use the alt parms if we are in the test group
                {
                    mailBoxStaticAdParams = new AdUrlBuilder(Resources.Ad_MailList_Tower_Params_Alt).ToString();
                }
                // Reports the chosen refresh time whenever alternate parameters exist, whether or
                // not this user is in the test group.
                Metrics.Instance.TrackEvent("MailBoxAdRefreshTime", new Dictionary<string, string>()
                {
                    {"c_str1", mailBoxAdRefreshTime.ToString()}
                });
            }
            

            // A user who is not ad-supported sees neither ad. Otherwise TowerAdOnly shows the
            // tower, BannerAdOnly shows the banner, and Both shows the two.
            TowerAdVisible = 
                UserAccount.Active.IsAdSupported 
                && (adPlacementType == AdPlacementType.TowerAdOnly || adPlacementType == AdPlacementType.Both);
            BannerAdVisible = 
                UserAccount.Active.IsAdSupported 
                && (adPlacementType == AdPlacementType.BannerAdOnly || adPlacementType == AdPlacementType.Both);

            if (TowerAdVisible)
            {
                // The business-metric formatting runs once here. Later refreshes only re-bust the
                // stored base.
                _towerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(mailBoxStaticAdParams, BusinessMetricType.Mail);
                TowerAdUrl = _towerAdUrlBase.ApplyCacheBuster();
            }

            if (BannerAdVisible)
            {
                _bannerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(new AdUrlBuilder(Resources.Ad_MailList_Banner_Params).ToString(), BusinessMetricType.Mail);
                BannerAdUrl = _bannerAdUrlBase.ApplyCacheBuster();
            }

            // Tree-driven folder changes are routed to OnSelectedFolderChanged. CleanUp removes
            // this handler.
            this.DetailMailBoxViewModel.SelectedFolderChanged += this.OnSelectedFolderChanged;
            // The refresher fires RefreshAd, which rebuilds the visible ad URLs. It is disposed in
            // CleanUp.
            _adRefresher = new AdRefresher("mailboxAd", mailBoxAdRefreshTime);
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;

            MailboxMinWidth = DEFAULT_MIN_WIDTH;

            if (SystemParameters.PrimaryScreenHeight > MIN_RESOLUTION_HEIGHT_FOR_FULL_DISPLAY)
            {
                MailboxMinHeight = DEFAULT_MIN_HEIGHT;
            }
            else
            {
                MailboxMinHeight = LOW_RES_MIN_HEIGHT;
            }

            // The true argument keeps a strong reference to this handler. Selecting a user closes
            // the mailbox view through CloseView, if one is set.
            userSelectedEventToken = GlobalEventHandler.Instance.GetEvent<UserSelected>().Subscribe((UserSelectedEventArgs evetArgs) =>
            {
                CloseView?.Invoke();
            }, true);

            // The handler runs on the UI thread. It may first force the Inbox tab and then always
            // sets the folder, so param.Folder ends up as the selected folder even when the tab
            // changed.
            switchFolderRequestToken = GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Subscribe((SwitchFolderParam param) =>
            {
                this.StartOnUiThread(() =>
                {
                    if (param?.SwitchToInboxTab ?? false)
                    {
                        try
                        {
                            // Clearing the flag means any SelectedTab assignment caused by the
                            // index change skips metrics and folder selection. The finally block
                            // restores the flag even if the change throws.
                            RefreshMailListAfterTabChanged = false;
                            ChangeSelectedTabIndex(0); // open navigation pane and select inbox
                        }
                        finally
                        {
                            RefreshMailListAfterTabChanged = true;
                        }
                    }
                    // A null param sets SelectedFolder to null.
                    this.DetailMailBoxViewModel.SelectedFolder = param?.Folder;
                });
            }, true);

            // The handler is attached before TriggerETab, so a response raised during the trigger
            // call is not missed.
            _popups = popups ?? LanravexPopupsImpl.Instance;
            if (_popups != null)
            {
                _popups.ETabRequested += _popups_ETabRequested;
                _popups.TriggerETab();
            }

            // Feeds the search-results metric. OnWindowClosed detaches this handler.
            EmailModel.Instance.SearchResults.CollectionChanged += SearchResults_CollectionChanged;
            // Starts the launch-metric race without awaiting it. The constructor returns at the
            // first await inside FireLaunchMetric.
            FireLaunchMetric();
        }

        /// <summary>
        /// Undoes the subscriptions that the constructor made to the search results, the detail
        /// view model and the global events. Ads, popups, the folder-change handler and the
        /// EmailModel property handler are released in CleanUp instead.
        /// </summary>
        void OnWindowClosed(object obj)
        {
            EmailModel.Instance.SearchResults.CollectionChanged -= SearchResults_CollectionChanged;
            this.DetailMailBoxViewModel.UnsubscribeEvents();
            GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Unsubscribe(contactsTypeaheadChangedToken);

            if (userSelectedEventToken != null)
                GlobalEventHandler.Instance.GetEvent<UserSelected>().Unsubscribe(userSelectedEventToken);

            if (switchFolderRequestToken != null)
                GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Unsubscribe(switchFolderRequestToken);
        }

        /// <summary>
        /// Replaces each visible ad's URL with a freshly busted copy of its base. A hidden ad's
        /// empty base is never used.
        /// </summary>
        private void _adRefresher_RefreshAd(object sender, string e)
        {
            if (TowerAdVisible)
            {
                TowerAdUrl = _towerAdUrlBase.ApplyCacheBuster();
            }

            if (BannerAdVisible)
            {
                BannerAdUrl = _bannerAdUrlBase.ApplyCacheBuster();
            }
        }

        /// <summary>
        /// Nothing changes unless both the teaser text and the content URL are present. Each colour
        /// falls back to its selected or unselected counterpart, then to "". For example, if only
        /// TextColorSelected is given, both text colours use it. ETabReady is set last, so the
        /// SelectedTab reload only sees a complete configuration.
        /// </summary>
        private void _popups_ETabRequested(object sender, ETabRequestedEventArgs e)
        {
            //If config is not present OR teaser is not present OR teaser text is not present, we don't have what we need.
            if (!string.IsNullOrEmpty(e.Config?.Teaser?.Text))
            {
                //If content is not present OR content url is not present, we also don't have what we need.
                if (!string.IsNullOrEmpty(e.Config?.Content?.Url))
                {
                    ETabLabel = e.Config.Teaser.Text;
                    ETabUrl = e.Config.Content.Url;
                    ETabTextColor = e.Config.Teaser.TextColor ?? e.Config.Teaser.TextColorSelected ?? "";
                    ETabTextSelectedColor = e.Config.Teaser.TextColorSelected ?? e.Config.Teaser.TextColor ?? "";
                    ETabFillColor = e.Config.Teaser.BackgroundColor ?? e.Config.Teaser.BackgroundColorSelected ?? "";
                    ETabFillSelectedColor = e.Config.Teaser.BackgroundColorSelected ?? e.Config.Teaser.BackgroundColor ?? "";
                    ETabReady = true;
                }
            }
        }

        //task to determine that we fire the launch mail metric by either timeout or websignout completion
        async void FireLaunchMetric()
        {
            // Skips everything if a folder change has already completed the task. In that case
            // that path has reported the view itself.
            if (_launchMetricSentTask.Task.Status != TaskStatus.RanToCompletion)
            {
                using (var timeoutCancellationTokenSource = new CancellationTokenSource())
                {
                    try
                    {
                        // if website signout task is not successful in 1 second, we fire the launchMetric 
                        if (await Task.WhenAny(_launchMetricSentTask.Task, Task.Delay(1000, timeoutCancellationTokenSource.Token)) != _launchMetricSentTask.Task)
                        {
                            _launchMetricSentTask.TrySetResult("msgLst_newMail");
                        }
                        else
                        {
                            timeoutCancellationTokenSource.Cancel();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, "Exception while doing websignout.");
                    }
                }
                // Whichever branch ran, the task has a result by here. Result returns the chosen
                // context: either "msgLst_newMail" or the first folder's view context.
                BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, "Launch Mail{0}", _launchMetricSentTask.Task.Result, "", "", PageType.Home, PreviewPane.None);
            }
        }
        /// <summary>
        /// Acts only when the clicked folder's tab is the selected folder tab. If that folder is
        /// also current, it forces a list refresh. Otherwise it re-selects the folder. The metric
        /// is always forced with forceReload.
        /// </summary>
        void ReloadFolder(object folderType)
        {
            if ((SelectedTab is MailTabType)
                && IsMailTabAFolderType((MailTabType)SelectedTab)
                && (MailFolderType)SelectedTab == (MailFolderType)folderType)
            {
                if ((MailFolderType)folderType == this.DetailMailBoxViewModel.CurrentFolderType)
                {
                    // do manual refresh if same folder tab was clicked twice
                    this.DetailMailBoxViewModel.MailListViewModel.Refresh(true);
                }
                else
                {
                    SelectFolder((MailFolderType)SelectedTab);
                }
                FireTabSelectedMetrics(true);
            }
        }

        /// <summary>
        /// The command parameter is handed unchanged to the command handler.
        /// </summary>
        void OpenMailOption(string commandParam)
        {
            CommandHandler.Instance.HandleCommand(commandParam);
        }

        /// <summary>
        /// A null size from the command is ignored. Any other value is stored in the mail settings,
        /// which the UsingXFont properties read.
        /// </summary>
        void SetTextSize(FontSize? commandParam)
        {
            if (commandParam.HasValue)
            {
                MailSettings.Instance.MailboxFontSize = commandParam.Value;
            }
        }

        /// <summary>
        /// Opens the help URL resource through the command handler.
        /// </summary>
        void ShowHelp()
        {
            CommandHandler.Instance.HandleCommand(Resources.MailBoxHelpUrl);
        }

        /// <summary>
        /// Detaches the folder handler before the ad refresher is set to null, because
        /// OnSelectedFolderChanged calls _adRefresher without a null check. It then cancels and
        /// drops the popup service and publishes MailboxClosedEvent last.
        /// </summary>
        public void CleanUp()
        {
            this.DetailMailBoxViewModel.SelectedFolderChanged -= this.OnSelectedFolderChanged;

            _adRefresher?.Dispose();
            _adRefresher = null;

            if (_popups != null)
            {
                _popups.ETabRequested -= _popups_ETabRequested;
                _popups.CancelETab();
                _popups = null;
            }

            EmailModel.Instance.PropertyChanged -= EmailPropertyChangedHandler;
            GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Publish(null);
        }

        /// <summary>
        /// Only NewEmailCount is forwarded, and it is re-raised as NewMailCount. Other EmailModel
        /// property changes are ignored.
        /// </summary>
        public void EmailPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if ("NewEmailCount" == e.PropertyName)
            {
                OnPropertyChanged(() => NewMailCount);
            }
        }

        /// <summary>
        /// Both calls use null-conditional access, so this is a no-op on the refresher after
        /// CleanUp.
        /// </summary>
        public void OnActivatedChanged(bool activated)
        {
            _adRefresher?.FocusTrigger(activated);

            this.DetailMailBoxViewModel?.OnActivatedChanged(activated);
        }

        /// <summary>
        /// Handles folder picks that come from the tree. A pick that matches the selected folder
        /// tab came from the tab itself and returns early, which avoids a double metric.
        /// </summary>
        private void OnSelectedFolderChanged(object sender, MailFolderBase e)
        {
            if (e == null)
            {
                return;
            }

            if (SelectedTab is MailTabType
                && IsMailTabAFolderType((MailTabType)SelectedTab)
                && (MailFolderType)SelectedTab == e.Type)
            {
                return;
            }

            _adRefresher.ActionTrigger();

            bool isTabFolderType = folderTypesWithTabs.Contains(e.Type);

            // A metric is needed when the folder has no tab, or when its tab is not the current
            // one. Example: Sent is picked while tab 0 is selected; index 3 differs, so the metric
            // path runs.
            if (!isTabFolderType || SelectedTabIndex != folderTypesWithTabs.IndexOf(e.Type))
            {
                BusinessMetricParamValuesAttribute bmparam = e.Type.GetEnumAttribute<BusinessMetricParamValuesAttribute>();
                if (bmparam != null)
                {
                    // Once the launch metric is out, the view is tracked on its own. Before that,
                    // this folder's context is handed to the launch metric instead.
                    if (_launchMetricSentTask.Task.Status == TaskStatus.RanToCompletion)
                    {
                        BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, bmparam.PageName, bmparam.ViewContext, bmparam.MailKey, "", PageType.Utility, PreviewPane.None);
                    }
                    else
                    {
                        _launchMetricSentTask.TrySetResult(bmparam.ViewContext);
                    }
                }
            }

            // updateTree is false because the tree already holds this folder. Only the signed-out
            // redirect and the tab sync apply.
            SwitchToFolderByType(e.Type, false);

            // Under the JWS API, the call above already synced the tab. On the other path, the
            // index moves without the TabChangedByTabAction call that the SelectedTabIndex setter
            // makes.
            if (isTabFolderType && !JwsSupport.UseJwsApi())
            {
                ChangeSelectedTabIndex(folderTypesWithTabs.IndexOf(e.Type));
            }
        }

        /// <summary>
        /// Does nothing unless the JWS API is in use. When signed out, any folder other than the
        /// local and fake types is redirected to LocalSaved. For example, Inbox becomes LocalSaved,
        /// which has no tab, so the tabs stay as they are.
        /// </summary>
        public void SwitchToFolderByType(MailFolderType folderType, bool updateTree = true, bool updateTabs = true)
        {
            if (JwsSupport.UseJwsApi())
            {
                if (!UserAccount.Active.IsSignedIn

                    // don't redirect some local folder
                    && MailFolderType.LocalSent != folderType
                    && MailFolderType.LocalPersonal != folderType
                    && MailFolderType.LocalSaved != folderType
                    && MailFolderType.LocalRead != folderType
                    && MailFolderType.SearchFakeFolderType != folderType
                    && MailFolderType.InvalidType != folderType
                    )

                {
                    folderType = MailFolderType.LocalSaved;
                }

                if (updateTree)
                {
                    // All valid mail folders returned from jwsuserproxy are TreeNodes which update detail view when selected
                    // and doesn't correspond to one of the tabs. Therefore, for valid folders, just update SelectedFolder.
                    // This should even be the case when updateTabs is true so we don't select tabs unnessarily.
                    // Invalid types, however, are a fake type for Save To... and Search Mail tabs which don't correspond to
                    // a row in the tree so don't update tree when these type ares request.
                    if (MailFolderType.SearchFakeFolderType == folderType ||
                        MailFolderType.InvalidType == folderType)
                    {
                        updateTree = false;
                    }
                }

                // SelectedFolder is replaced only when the type differs. That avoids raising
                // SelectedFolderChanged again for the folder already shown.
                if (updateTree)
                {
                    if (folderType != (this.DetailMailBoxViewModel.SelectedFolder?.Type))
                    {
                        this.DetailMailBoxViewModel.SelectedFolder = EmailModel.Instance.AllMailFolders.GetFolder(folderType);
                    }
                }

                if (updateTabs)
                {
                    var indexOfFolderType = folderTypesWithTabs.IndexOf(folderType);
                    if (indexOfFolderType >= 0 && indexOfFolderType != SelectedTabIndex)
                    {

                        // When the tree was updated, the SelectedTabIndex setter runs, including
                        // TabChangedByTabAction. When it was not, ChangeSelectedTabIndex only
                        // publishes and notifies.
                        if (updateTree)
                        {
                            SelectedTabIndex = indexOfFolderType;
                        }
                        else
                        {
                            ChangeSelectedTabIndex(indexOfFolderType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CurrentFolderType is set even before any folders exist. Everything else waits until
        /// folders have loaded. The non-JWS branch sets SelectedFolder directly, since
        /// SwitchToFolderByType does nothing there.
        /// </summary>
        public void SelectFolder(MailFolderType folderType)
        {
            this.DetailMailBoxViewModel.CurrentFolderType = folderType;
            if (EmailModel.Instance.AllMailFolders != null && EmailModel.Instance.AllMailFolders.GetCount() > 0)
            {
                SwitchToFolderByType(folderType);
                if (!JwsSupport.UseJwsApi())
                {
                    this.DetailMailBoxViewModel.SelectedFolder = EmailModel.Instance.AllMailFolders.GetFolder(folderType);

                }
            }
        }

        public string SelectedWebSearch { get; set; }

        /// <summary>
        /// Every assignment, including one from the view's own binding, starts a new debounced
        /// suggestion request.
        /// </summary>
        public string WebSearchText
        {
            get
            {
                return _webSearchText;
            }
            set
            {
                _webSearchText = value;
                UpdateSearchSuggesstionList(value);
            }
        }

        /// <summary>
        /// Cancels the previous pending request before making a new token. Example: typing "a" then
        /// "ab" within 250 ms cancels the "a" delay, so only "ab" is sent. Input equal to
        /// SelectedWebSearch, such as a picked suggestion, sends no request.
        /// </summary>
        private void UpdateSearchSuggesstionList(String userInput)
        {
            if (tokenSourceWebSearch != null)
            {
                tokenSourceWebSearch.Cancel();
            }

            tokenSourceWebSearch = new CancellationTokenSource();
            var webSearchToken = tokenSourceWebSearch.Token;

            if (userInput != SelectedWebSearch)
            {
                try
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            // A cancelled delay throws OperationCanceledException. That is caught
                            // silently, so a superseded keystroke sends nothing.
                            await Task.Delay(AutoCompleteStartDelay, webSearchToken);
                            SearchHandler.GetSearchSuggestionsFromServer(userInput, SearchSuggestionCallback, SearchHandler.SearchInvocationType.InboxSearchField);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "Exception while doing UpdateSearchSuggesstionList.");
                        }
                    });
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Exception while doing UpdateSearchSuggesstionList.");
                }
            }


        }

        /// <summary>
        /// Only the exact empty string falls back to the trimmed WebSearchText. A null argument is
        /// passed on as is. The built URL opens in a new browser target.
        /// </summary>
        public void SearchWeb(string searchString = "")
        {
            if (searchString == "" && !String.IsNullOrWhiteSpace(WebSearchText))
            {
                searchString = WebSearchText.Trim();

            }
            CommandData cmd = new CommandData();
            cmd.target = "_blank";
            cmd.url = SearchHandler.BuildSearchURL(searchString, SearchHandler.SearchInvocationType.InboxSearchField);
            CommandHandler.Instance.ShowInBrowser(cmd.GetOpenType(), cmd.url);
        }

        public ObservableCollection<string> SearchSuggestions
        {
            get
            {
                return _searchSuggestions;
            }
        }

        /// <summary>
        /// Clears the list before parsing. An empty, unparsable or failing response therefore
        /// leaves no suggestions rather than stale ones. The key of each result in the gossip
        /// wrapper becomes one suggestion.
        /// </summary>
        public bool SearchSuggestionCallback(StreamOrString responseJson, object context)
        {
            bool isSignedIn = false;

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            try
            {
                _searchSuggestions.Clear();
                String json = responseJson.GetString();

                if (!String.IsNullOrWhiteSpace(json))
                {
                    var wrapper = serializer.SafeDeserialize<SearchSuggestionsGossipWrapper>(json);

                    if (wrapper != null)
                    {
                        foreach (SearchSuggestionsResultItem item in wrapper.gossip.results)
                        {
                            _searchSuggestions.Add(item.key);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while processing search suggestions data from server.");
            }

            return isSignedIn;
        }

        /// <summary>
        /// True only for the Inbox, New, Old and Sent values, compared through the enum cast.
        /// </summary>
        public bool IsMailTabAFolderType(MailTabType mailTabType)
        {
            return folderTypesWithTabs.Contains((MailFolderType)mailTabType);
        }

        /// <summary>
        /// Sets the metric flag before searching, so result additions raised during the search can
        /// fire the metric. The search is timed by a Profiler scope.
        /// </summary>
        private void SearchMail(string searchString)
        {
            fireSearchMetricIfEligible = true;
            using (Profiler timer = new Profiler("MailBoxViewModel", "search mail"))
            {
                EmailModel.Instance.Search(this.EmailSearchFilter, searchString, false);
            }
        }

        /// <summary>
        /// Opens the other-mail URL resource through the command handler.
        /// </summary>
        private void CheckOtherEmail()
        {
            CommandHandler.Instance.HandleCommand(Resources.CheckOtherMailURL);
        }

        private void SetAwayMailMessage()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

        private void BlockUnwantedEmail()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

        /// <summary>
        /// These command handlers each send a named CommandData to the shared command handler.
        /// </summary>
        private void OpenDownloadManager()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("showDownloadManager"));
        }

        private void OpenAddressBook()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("addressBook"));
        }

        private void OpenMailSettings()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }


        private void UpdateEmailSuggesstionList(String userInput)
        {
        }

        /// <summary>
        /// Marshals to the UI dispatcher; nothing happens without an Application. The metric fires
        /// once the results reach 12 or more while the flag is set. For example, 11 results fire
        /// nothing, and the twelfth fires the metric and clears the flag.
        /// </summary>
        private void SearchResults_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (fireSearchMetricIfEligible && EmailModel.Instance.SearchResults != null && EmailModel.Instance.SearchResults.Count >= 12)
                    {
                        BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, "Manage Mail{0}: Search Tab - search results page", "msgList_srp", "", EmailSearchKeyword, PageType.Utility, PreviewPane.None);
                        fireSearchMetricIfEligible = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Reports a view when the tab is not a folder tab, when no folder is selected, when the
        /// selected folder differs from the tab, or when forced. It reports nothing until the
        /// launch metric is out, unless no Application exists. A tab without the attribute is
        /// tracked as "Mailbox_Tab_" followed by its enum name.
        /// </summary>
        private void FireTabSelectedMetrics(bool forceReload = false)
        {
            if (!IsMailTabAFolderType((MailTabType)SelectedTab)
                || DetailMailBoxViewModel.SelectedFolder == null
                || !(DetailMailBoxViewModel.SelectedFolder.Type == (MailFolderType)SelectedTab) | forceReload)
            {
                if (_launchMetricSentTask.Task.Status == TaskStatus.RanToCompletion || Application.Current == null)
                {
                    BusinessMetricParamValuesAttribute bmparam = ((MailTabType)SelectedTab).GetEnumAttribute<BusinessMetricParamValuesAttribute>();
                    if (bmparam != null)
                    {
                        BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, bmparam.PageName, bmparam.ViewContext, bmparam.MailKey, "", PageType.Utility, PreviewPane.None);
                    }
                    else
                    {
                        Metrics.Instance.TrackView("Mailbox_Tab_" + ((MailTabType)SelectedTab).ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Set by the view. The UserSelected subscription invokes it if it is not null.
        /// </summary>
        public Action CloseView { get; set; }

        /// <summary>
        /// The four font flags are computed from MailSettings on every read.
        /// </summary>
        public bool UsingSmallFont
        {
            get
            {
                return MailSettings.Instance.MailboxFontSize == FontSize.Small;
            }
        }

        public bool UsingMediumFont
        {
            get
            {
                return MailSettings.Instance.MailboxFontSize == FontSize.Medium;
            }
        }

        public bool UsingLargeFont
        {
            get
            {
                return MailSettings.Instance.MailboxFontSize == FontSize.Large;
            }
        }

        public bool UsingExtraLargeFont
        {
            get
            {
                return MailSettings.Instance.MailboxFontSize == FontSize.ExtraLarge;
            }
        }

        public ICommand SearchWebCommand { get; set; }
        public ICommand SearchMailCommand { get; set; }
        public ICommand OpenAddressBookCommand { get; set; }
        public ICommand OpenDownloadManagerCommand { get; set; }
        public ICommand MailOptionsCommand { get; set; }
        public ICommand MailOptionsTextSizeCommand { get; set; }
        public ICommand WindowClosedCommand { get; private set; }

        public ICommand CheckOtherEmailCommand { get; set; }
        public ICommand HelpCommand { get; set; }

        /// <summary>
        /// Shared by all instances and used for the warnings and errors logged in this class.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetLogger("MailBoxViewModel");
        public ICommand ReloadFolderCommand { get; private set; }

        public DetailMailBoxViewModel DetailMailBoxViewModel { get; set; }
        public MailListViewModel SearchResultsViewModel { get; set; }

        /// <summary>
        /// When signed out, the four mail tabs all map to LocalSaved. Search maps to the fake
        /// search type. Any other tab, such as Etab, yields InvalidType.
        /// </summary>
        MailFolderType ToMailFolderType(MailTabType tabType)
        {
            MailFolderType type = MailFolderType.InvalidType;

            switch (tabType)
            {
                case MailTabType.Inbox:
                    type = UserAccount.Active.IsSignedIn ?
                        MailFolderType.Inbox :
                        MailFolderType.LocalSaved;
                    break;
                case MailTabType.New:
                    type = UserAccount.Active.IsSignedIn ?
                        MailFolderType.New :
                        MailFolderType.LocalSaved;
                    break;
                case MailTabType.Old:
                    type = UserAccount.Active.IsSignedIn ?
                        MailFolderType.Old :
                        MailFolderType.LocalSaved;
                    break;
                case MailTabType.Sent:
                    type = UserAccount.Active.IsSignedIn ?
                        MailFolderType.Sent :
                        MailFolderType.LocalSaved;
                    break;
                case MailTabType.Search:
                    type = MailFolderType.SearchFakeFolderType;
                    break;
            }

            return type;
        }

        public object SelectedTab
        {
            set
            {
                // SetProperty returns false for an unchanged value, so re-selecting the same tab
                // does nothing here. ReloadFolder covers that case.
                if (base.SetProperty(ref selectedTab, value, "SelectedTab"))
                {
                    if (RefreshMailListAfterTabChanged)
                    {
                        // Runs before SelectFolder because it compares the current selected folder
                        // with the new tab. Running it afterwards would make the two match and
                        // suppress the metric.
                        FireTabSelectedMetrics();

                        MailFolderType folderType = ToMailFolderType((MailTabType)value);
                        if (IsMailTabAFolderType((MailTabType)SelectedTab))
                        {
                            SelectFolder(folderType);
                        }

                        // Setting about:blank and then the original URL raises two changes. That
                        // makes a bound browser reload the extra tab even though the URL is
                        // unchanged.
                        if (MailTabType.Etab == (MailTabType)selectedTab && ETabReady)
                        {
                            string url = ETabUrl;
                            ETabUrl = "about:blank";
                            ETabUrl = url;
                        }
                    }
                }
            }
            get
            {
                return selectedTab;
            }
        }

        public int SelectedTabIndex
        {
            set
            {
                // A user-driven index change publishes MailboxTabChangedEvent and then tells the
                // detail view model that a tab action occurred.
                if (base.SetProperty(ref selectedTabIndex, value, "SelectedTabIndex"))
                {
                    GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Publish(value);

                    this.DetailMailBoxViewModel?.TabChangedByTabAction();
                }
            }
            get { return selectedTabIndex; }
        }

        /// <summary>
        /// For programmatic changes. It writes the same field as SelectedTabIndex and publishes the
        /// same event, then raises SelectedTabIndex by name. It does not call
        /// TabChangedByTabAction.
        /// </summary>
        public void ChangeSelectedTabIndex(int newIndex)
        {
            if (base.SetProperty(ref selectedTabIndex, newIndex, "ChangeSelectedTabIndex"))
            {
                GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Publish(newIndex);
                OnPropertyChanged("SelectedTabIndex");
            }
        }
        /// <summary>
        /// Setting true shows the folder list through the detail view model. Setting false only
        /// stores the value. Neither raises a change notification.
        /// </summary>
        public bool IsMailFoldersTabSelected
        {
            set
            {
                isMailFoldersTabSelected = value;
                if (value)
                {
                    this.DetailMailBoxViewModel.ShowFolderListCommand.Execute(true);
                }
            }
            get { return isMailFoldersTabSelected; }
        }

        /// <summary>
        /// Negative or zero counts report 0. For example, -1 becomes 0, and 5 stays 5.
        /// </summary>
        public long NewMailCount
        {
            get
            {
                if (0 >= EmailModel.Instance.NewEmailCount)
                {
                    return 0;
                }
                else
                {
                    return EmailModel.Instance.NewEmailCount;
                }
            }
        }

        public EmailSearchFilter EmailSearchFilter { get; set; }

        /// <summary>
        /// The setter raises no change notification. The value is read when the search-results
        /// metric is tracked.
        /// </summary>
        public string EmailSearchKeyword
        {
            get { return emailSearchKeyword; }
            set
            {
                emailSearchKeyword = value;
            }
        }

        public String SelectedEmail { get; set; }

        /// <summary>
        /// Rebuilt from the address-book typeahead on the first read after UpdateEmailSuggestions
        /// resets it.
        /// </summary>
        public ObservableCollection<String> EmailSuggestions
        {
            get
            {
                if (emailSuggestions == null)
                {
                    emailSuggestions = EmailModel.Instance.CreateObservableAddressBookEmailTypeahead();
                }
                return emailSuggestions;
            }
        }

        /// <summary>
        /// The count argument is ignored. Dropping the cache and raising the property makes
        /// bindings fetch a rebuilt collection.
        /// </summary>
        private void UpdateEmailSuggestions(int count = 0)
        {
            emailSuggestions = null;
            OnPropertyChanged(() => EmailSuggestions);
        }

        public string ScreenName
        {
            get
            {
                return screenName;
            }
            set
            {
                base.SetProperty(ref this.screenName, value, "ScreenName");
            }
        }

        /// <summary>
        /// Set once in the constructor. The ad refresh handler reads it to decide which URLs to
        /// rebuild.
        /// </summary>
        public bool TowerAdVisible
        {
            get
            {
                return towerAdVisible;
            }
            set
            {
                base.SetProperty(ref this.towerAdVisible, value, "TowerAdVisible");
            }
        }

        public bool BannerAdVisible
        {
            get
            {
                return bannerAdVisible;
            }
            set
            {
                base.SetProperty(ref this.bannerAdVisible, value, "BannerAdVisible");
            }
        }

        /// <summary>
        /// SetProperty raises a change only when the string differs. A refresh therefore reloads an
        /// ad only if ApplyCacheBuster yields a new value.
        /// </summary>
        public string BannerAdUrl
        {
            get
            {
                return bannerAdUrl;
            }
            set
            {
                base.SetProperty(ref this.bannerAdUrl, value, "BannerAdUrl");
            }
        }

        public string TowerAdUrl
        {
            get
            {
                return towerAdUrl;
            }
            set
            {
                base.SetProperty(ref this.towerAdUrl, value, "TowerAdUrl");
            }
        }

        public string ETabLabel
        {
            get
            {
                return _eTabLabel;
            }
            set
            {
                base.SetProperty(ref this._eTabLabel, value, "ETabLabel");
            }
        }

        /// <summary>
        /// The SelectedTab setter briefly sets this to about:blank to force a reload.
        /// </summary>
        public string ETabUrl
        {
            get
            {
                return _eTabUrl;
            }
            set
            {
                base.SetProperty(ref this._eTabUrl, value, "ETabUrl");
            }
        }

        public string ETabFillColor
        {
            get
            {
                return _eTabFillColor;
            }
            set
            {
                base.SetProperty(ref this._eTabFillColor, value, "ETabFillColor");
            }
        }

        public string ETabTextColor
        {
            get
            {
                return _eTabTextColor;
            }
            set
            {
                base.SetProperty(ref this._eTabTextColor, value, "ETabTextColor");
            }
        }

        public string ETabFillSelectedColor
        {
            get
            {
                return _eTabFillSelectedColor;
            }
            set
            {
                base.SetProperty(ref this._eTabFillSelectedColor, value, "ETabFillSelectedColor");
            }
        }

        /// <summary>
        /// Stays false until a complete configuration arrives. While false, selecting the extra tab
        /// does not reload it.
        /// </summary>
        public bool ETabReady
        {
            get
            {
                return _eTabReady;
            }
            set
            {
                base.SetProperty(ref this._eTabReady, value, "ETabReady");
            }
        }

        public string ETabTextSelectedColor
        {
            get
            {
                return _eTabTextSelectedColor;
            }
            set
            {
                base.SetProperty(ref this._eTabTextSelectedColor, value, "ETabTextSelectedColor");
            }
        }

        /// <summary>
        /// Both minimum sizes are fixed in the constructor from the primary screen height.
        /// </summary>
        public int MailboxMinWidth
        {
            get
            {
                return _mailboxMinWidth;
            }
            set
            {
                SetProperty(ref _mailboxMinWidth, value, "MailboxMinWidth");
            }
        }

        public int MailboxMinHeight
        {
            get
            {
                return _mailboxMinHeight;
            }
            set
            {
                SetProperty(ref _mailboxMinHeight, value, "MailboxMinHeight");
            }
        }

        /// <summary>
        /// Part of the IBrowserEventListener interface. Only the "ClosePreview" message is handled,
        /// by closing the file preview; any other message is ignored.
        /// </summary>
        public void CyvinixEvent(string eventMessage)
        {
            if ("ClosePreview" == eventMessage)
            {
                this.DetailMailBoxViewModel.CloseFilePreview();
            }
        }
    }
}
