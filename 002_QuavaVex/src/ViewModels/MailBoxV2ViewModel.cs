/*
 * Backs a WPF mailbox window. It holds the tab, folder, list-view, search, filter, ad and eTab
 * state, and it exposes the commands the view binds to. The constructor creates commands and event
 * subscriptions, then runs MailListViewModelInit and then DetailMailboxInit, because the second
 * may already select a folder through the list set up by the first. Folder changes go through
 * SwitchFolder, SwitchToFolderByType and SetSelectedFolder. These set Mode, which rebuilds
 * MailList over the matching message-cache collection, point the shared message cache at the
 * folder, and reapply the quick-find and date filters. Collection-change handlers then restore the
 * selection, the empty-folder banner and the ad visibility, while Prism pub-sub events carry
 * folder switches, list navigation and message-closed notices between this object and other
 * windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;

using QuavaVex.MailInterfaces;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.LanravexPopups;
using QuavaVex.Models.DropData;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Util;
using QuavaVex.Enums;
using QuavaVex.Controls;
using QuavaVex.Views;
using QuavaVex.ExtensionMethods;
using QuavaVex.Events;
using QuavaVex.Attributes;
using QuavaVex.Util.Commands;
using NLog;
using GongSolutions.Wpf.DragDrop;
using System.Windows.Threading;

namespace QuavaVex.ViewModels
{
    public partial class MailBoxV2ViewModel : BindableBase, IModelForDetailMailBox, IDisposable, IModelForMailListControl, IDropTarget, IBrowserEventListener
    {
        #region statics

        #region constants

        /// <summary>
        /// Compared with SystemParameters.PrimaryScreenHeight using a strict greater-than. A screen
        /// exactly 768 pixels high therefore counts as low resolution: the minimum height becomes
        /// LOW_RES_MIN_HEIGHT and ShowAd is false.
        /// </summary>
        public const int MIN_RESOLUTION_HEIGHT_FOR_FULL_DISPLAY = 768;
        private const int DEFAULT_MIN_WIDTH = 975;
        private const int DEFAULT_MIN_HEIGHT = 560;
        private const int LOW_RES_MIN_HEIGHT = 470;
        private static Logger _logger = NLog.LogManager.GetLogger("MailBoxV2ViewModel");
        /// <summary>
        /// Serves two purposes: the wait after the last keystroke before web search suggestions are
        /// requested, and the window after a message-cache change during which SelectedIndex
        /// ignores new values (see DataChangeTimeout).
        /// </summary>
        private const int AutoCompleteStartDelay = 250;
        /// <summary>
        /// Also used by FireLaunchMetric as the longest time to wait for a folder view context
        /// before the launch metric falls back to its default context.
        /// </summary>
        private const int MinProgressIndicatorShowTime = 1000; // milliseconds

        #endregion

        #region readonly

        /// <summary>
        /// The position in this list is the tab index: Inbox 0, New 1, Old 2, Sent 3, Other 4.
        /// Folder types not in the list are shown under the Other tab, index 4. It is filled in the
        /// constructor before anything looks up tab indexes.
        /// </summary>
        private readonly List<MailFolderType> _folderTypesWithTabs;
        #endregion
        #endregion

        #region private

        private readonly string viewModelId;
        private string _mailViewLabel;
        private ICollection _lastSearchImageCollection;

        private ICollectionView _mailSearchImages;
        private int _mailboxMinWidth;

        private int _mailboxMinHeight;
        private string _emailSearchKeyword;
        private EmailSearchFilter _currentEmailSearchFilter;

        private ObservableCollection<string> _emailSuggestions;
        private string _emailSearchComboText;
        private string _screenName;
        private bool _towerAdVisible;
        private bool _bannerAdVisible;
        private string _bannerAdUrl;

        private string _towerAdUrl;
        private CancellationTokenSource tokenSourceWebSearch;
        private string _selectedWebSearch;
        private string _eTabLabel;
        private string _eTabUrl;
        private string _eTabFillColor;
        private string _eTabTextColor;
        private string _eTabFillSelectedColor;
        private string _eTabBaseUrl;
        private bool _eTabReady;
        private string _eTabTextSelectedColor;
        private string _webSearchText;
        private ObservableCollection<string> _searchSuggestions;
        private MailTabType _selectedTab;
        private int _selectedTabIndex;
        private DateTime refreshStartTime;
        private bool _isBusy;
        private bool _timeFilterIsOn;
        private string _quickFindCriteria;
        private DateTime _filterTimeStart;
        private DateTime _filterTimeEnd = DateTime.MaxValue;
        private bool _showCustomDateFilter;
        private string _dateFilterTitle;
        private string _statusMessage;
        private string _selectedEmail;
        private MailFolderBase _selectedFolder;
        private ICollectionView _mailList;
        private ICollection _lastImageCollection;
        private ICollectionView _mailListImages;
        private IList<IMailInfo> _selectedRows;
        private bool _canRead;
        private bool _canMarkAsRead;
        private bool _canMarkAsUnread;
        private MailboxActionType _mode;
        private MailFolderBase _lastLoggedSelectedIndexFolder;
        private int _selectedIndex;
        private bool _inFocus;
        private bool _isEmpty;
        private bool _noMatches;
        private object _previewAttachment;
        private string _adUrl;
        private string _headerAdUrl;
        private bool _canRefreshHeaderAd;
        private bool _showHeaderAd;
        /// <summary>
        /// Points to SetFolderListVisibility after DetailMailboxInit and is cleared by the
        /// MailboxClosedEvent handler, so ShowFolderList does nothing once the mailbox has closed.
        /// </summary>
        private Action<bool> SetMailFoldersVisible;
        /// <summary>
        /// Reference count per message uid opened from this list. RegisterMessageId adds one,
        /// UnregisterMessageId takes one away and drops the key at zero. The keys are the messages
        /// whose list position RefreshMessagesIndexes republishes.
        /// </summary>
        private readonly Dictionary<string, int> _registeredMessageIds;
        private bool _folderListVisible;
        private bool _showAttachments;
        private bool _mailFoldersHidden;
        private bool _isPictures;
        private ILanravexPopups _popups;

        private bool fireSearchMetricIfEligible;
        /// <summary>
        /// Copied from the folder's IsOutgoing in ApplyAppropriateFolderFilter and passed to
        /// IsQuickFindMatch, so quick find can match on the recipient side in outgoing folders.
        /// </summary>
        private bool _outgoingFolder;
        /// <summary>
        /// Predicate state for the FolderCreatedEvent subscription. Only SaveToNewFolder and
        /// MoveToNewFolder set it, and SaveMessage or MoveMessages clear it, so this view reacts
        /// only to a folder creation it asked for.
        /// </summary>
        private bool _requestedCreateFolderAction;
        private bool _disposed;

        private readonly string _bannerAdUrlBase;

        private readonly string _towerAdUrlBase;
        /// <summary>
        /// Uids opened from the list since the last folder filter was applied. IsNewFilter keeps a
        /// read, unflagged message visible while its uid is here. ApplyAppropriateFolderFilter
        /// clears it.
        /// </summary>
        private List<string> openedMails;
        /// <summary>
        /// Completed once with the view context for the launch metric: by the first
        /// FireFolderSelectedMetrics call, or by FireLaunchMetric with a default after its timeout.
        /// Until then, tab and folder view metrics are not sent on their own.
        /// </summary>
        private TaskCompletionSource<string> _launchMetricSentTask;
        private SubscriptionToken contactsTypeaheadChangedToken;
        private SubscriptionToken userSelectedEventToken;
        private SubscriptionToken switchFolderRequestToken;

        private SubscriptionToken mailBoxSubscriptionToken;
        private SubscriptionToken folderSubscriptionToken;

        private SubscriptionToken messageDeletedToken;

        /// <summary>
        /// Supplied by the list control through SetNavigateListAction; NavigateToMessage calls it
        /// to move the selection and return the next message with its navigation flags.
        /// </summary>
        private MailListViewModel.NavigateListActionDelegate NavigateListAction;

        /// <summary>
        /// Supplied through SetLocateMessageInViewAction; returns a message's index in the current
        /// view plus whether previous and next exist. While it is null, readers get index -1 and
        /// both flags true.
        /// </summary>
        private MailListViewModel.LocateMessageInViewDelegate LocateMessageInViewAction;
        private AdRefresher _adRefresher;
        private AdDisplayStrategy _headerAdDisplayStrategy;
        private System.Timers.Timer _adDisplayIdleTimer;

        private Random randomGenerator;
        private CancellationTokenSource folderChangeCancellation;
        private readonly int MAX_MAIL_SEARCH_COUNT;
        private string _lastIdFolderChange;
        /// <summary>
        /// Re-entry guard for SwitchToFolderByType. Setting tabs and folders inside it can raise
        /// property changes that lead back into it; a nested call made while one is running returns
        /// without doing anything, and the finally block clears the guard even after an exception.
        /// </summary>
        private bool preventSwitchFolderReentrency;

        /// <summary>
        /// Nullable, so the first collection change raises HasMessages whatever its value. Later
        /// changes raise it only when the value actually flips.
        /// </summary>
        private bool? lastNotifiedHasMessages;
        /// <summary>
        /// Same caching as lastNotifiedHasMessages, for CanDeleteAll.
        /// </summary>
        private bool? lastCanDeleteAll;
        /// <summary>
        /// True only for the duration of a forced Refresh of the New folder. It makes IsNewFilter
        /// hide read messages even when they were opened from the list.
        /// </summary>
        private bool _ignoreOpenedMailsInRefresh;
        /// <summary>
        /// Holds the folder last logged by OnMailListChanged, so the warning is written once per
        /// folder change and not on every list change.
        /// </summary>
        private MailFolderBase _lastLoggedFolderLoad;
        #endregion

        #region properties

        public string ViewModelId
        {
            get { return viewModelId; }
        }

        /// <summary>
        /// The class plays both the mailbox and the mail-list role, so this returns the same
        /// instance; Drop reaches the list through it.
        /// </summary>
        public MailBoxV2ViewModel MailListViewModel => this;

        public bool IsOffline => !UserAccount.Active.IsSignedIn;
        /// <summary>
        /// Signed-out users never see the away flag. The == true comparison turns any null in the
        /// settings chain into false.
        /// </summary>
        public bool IsAwayMessageOn => UserAccount.Active.IsSignedIn && EmailModel.Instance?.MailAwaySettings?.VacationValue?.enabled == true;

        public bool IsMailFromContactsOnlyOn => UserAccount.Active.IsSignedIn && MailSettings.Instance.EnableBlockAllButPeopleIKnow;

        /// <summary>
        /// Lazily set to the headers label; SetDisplayType overwrites the field and raises the
        /// change itself.
        /// </summary>
        public string MailViewLabel => _mailViewLabel ?? (_mailViewLabel = Properties.Resources.MailListingCategoryHeaders);

        /// <summary>
        /// Rebuilds the default view only when the cache hands out a different collection instance.
        /// CollectionViewSource.GetDefaultView returns one shared view per collection, so any
        /// filter set on it stays as long as the instance does.
        /// </summary>
        public ICollectionView MailSearchImages
        {
            get
            {
                if (!ReferenceEquals(_lastSearchImageCollection, JwsSupport.Instance.MessageCache.SearchFolderImages))
                {
                    _lastSearchImageCollection = JwsSupport.Instance.MessageCache.SearchFolderImages;
                    _mailSearchImages = CollectionViewSource.GetDefaultView(_lastSearchImageCollection);
                }
                return _mailSearchImages;
            }
        }

        public bool MdiWindowActivated { get; set; }

        /// <summary>
        /// Passes focus to both ad helpers before recomputing ShowHeaderAd, so the strategy already
        /// knows the window state when the visibility is reevaluated.
        /// </summary>
        public void OnActivatedChanged(bool activated)
        {
            _adRefresher?.FocusTrigger(activated);
            _headerAdDisplayStrategy?.FocusTrigger(activated);
            RefreshShowHeaderAdState();
            MdiWindowActivated = activated;
            OnPropertyChanged(() => MdiWindowActivated);
        }

        #region Minimum window size properties
        public int MailboxMinWidth
        {
            get { return _mailboxMinWidth; }
            set
            {
                SetProperty(ref _mailboxMinWidth, value);
            }
        }

        public int MailboxMinHeight
        {
            get { return _mailboxMinHeight; }
            set
            {
                SetProperty(ref _mailboxMinHeight, value);
            }
        }
        #endregion

        /// <summary>
        /// Clamps the model's count at zero; a count of -3 reads as 0.
        /// </summary>
        public long NewMailCount
        {
            get
            {
                if (EmailModel.Instance.NewEmailCount <= 0)
                    return 0;
                else
                {
                    return EmailModel.Instance.NewEmailCount;
                }
            }
        }

        public string EmailSearchKeyword
        {
            get
            {
                return _emailSearchKeyword;
            }
            set
            {
                SetProperty(ref _emailSearchKeyword, value);
            }
        }

        /// <summary>
        /// Raises EmailSearchHistoryVisible as well, because that property is computed from this
        /// filter.
        /// </summary>
        public EmailSearchFilter CurrentEmailSearchFilter
        {
            get
            {
                return _currentEmailSearchFilter;
            }
            set
            {
                _currentEmailSearchFilter = value;
                OnPropertyChanged(() => CurrentEmailSearchFilter);
                OnPropertyChanged(() => EmailSearchHistoryVisible);
            }
        }

        /// <summary>
        /// Built on first read from the address book. UpdateEmailSuggestions drops the cached
        /// collection and raises the change, so the next read builds a fresh one.
        /// </summary>
        public ObservableCollection<string> EmailSuggestions
        {
            get
            {
                if (_emailSuggestions == null)
                {
                    _emailSuggestions = EmailModel.Instance.CreateObservableAddressBookEmailTypeahead();
                }

                return _emailSuggestions;
            }
        }

        /// <summary>
        /// Runs on ContactsTypeaheadChangedEvent; the binding re-reads EmailSuggestions and so
        /// rebuilds the collection.
        /// </summary>
        void UpdateEmailSuggestions(int count = 0)
        {
            _emailSuggestions = null;
            OnPropertyChanged(() => EmailSuggestions);
        }

        public List<MailSearchItem> EmailSearchHistory
        {
            get
            {
                return EmailModel.Instance.EmailSearchHistory;
            }
        }

        public string EmailSearchComboText
        {
            get
            {
                return _emailSearchComboText;
            }
            set
            {
                _emailSearchComboText = value;

                OnPropertyChanged(() => EmailSearchComboText);
            }
        }

        /// <summary>
        /// Past searches are hidden when searching by address only; every other filter shows them.
        /// </summary>
        public Visibility EmailSearchHistoryVisible
        {
            get
            {
                if (CurrentEmailSearchFilter == EmailSearchFilter.EmailAddressOnly)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public string ScreenName
        {
            get
            {
                return _screenName;
            }
            set
            {
                SetProperty(ref _screenName, value);
            }
        }

        public bool TowerAdVisible
        {
            get
            {
                return _towerAdVisible;
            }
            set
            {
                SetProperty(ref _towerAdVisible, value);
            }
        }

        public bool BannerAdVisible
        {
            get
            {
                return _bannerAdVisible;
            }
            set
            {
                SetProperty(ref _bannerAdVisible, value);
            }
        }

        public string BannerAdUrl
        {
            get
            {
                return _bannerAdUrl;
            }
            set
            {
                SetProperty(ref _bannerAdUrl, value);
            }
        }

        public string TowerAdUrl
        {
            get
            {
                return _towerAdUrl;
            }
            set
            {
                SetProperty(ref _towerAdUrl, value);
            }
        }

        public string SelectedWebSearch
        {
            get
            {
                return _selectedWebSearch;
            }
            set
            {
                SetProperty(ref _selectedWebSearch, value);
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
                SetProperty(ref _eTabLabel, value);
            }
        }

        public string ETabUrl
        {
            get
            {
                return _eTabUrl;
            }
            set
            {
                SetProperty(ref _eTabUrl, value);
            }
        }

        /// <summary>
        /// Besides storing the text, writes a brush into the application resources under
        /// ETabFillBrush so XAML that uses that key picks up the new color. A blank value restores
        /// the default brush. Without a running Application only the field changes. A string
        /// BrushConverter cannot parse raises FormatException, which is caught, so the previous
        /// brush stays in place.
        /// </summary>
        public string ETabFillColor
        {
            get
            {
                return _eTabFillColor;
            }
            set
            {
                try
                {
                    SetProperty(ref _eTabFillColor, value);
                    if (Application.Current == null)
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Application.Current.Resources["ETabFillBrush"] = Application.Current.Resources["ETabFillBrushDefault"];
                    }
                    else
                    {
                        var converter = new BrushConverter();
                        Application.Current.Resources["ETabFillBrush"] = (SolidColorBrush)converter.ConvertFromString(value);
                    }
                }
                catch (FormatException)
                {

                }

                SetProperty(ref _eTabFillColor, value);
            }
        }

        /// <summary>
        /// Same pattern as ETabFillColor, for the resource key ETabTextBrush and its default.
        /// </summary>
        public string ETabTextColor
        {
            get
            {
                return _eTabTextColor;
            }
            set
            {
                try
                {
                    SetProperty(ref _eTabTextColor, value);
                    if (Application.Current == null)
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Application.Current.Resources["ETabTextBrush"] = Application.Current.Resources["ETabTextBrushDefault"];
                    }
                    else
                    {
                        var converter = new BrushConverter();
                        Application.Current.Resources["ETabTextBrush"] = (SolidColorBrush)converter.ConvertFromString(value);
                    }
                }
                catch (FormatException)
                {

                }

                SetProperty(ref _eTabTextColor, value);
            }
        }

        /// <summary>
        /// Same pattern as ETabFillColor, for the selected-tab fill brush.
        /// </summary>
        public string ETabFillSelectedColor
        {
            get
            {
                return _eTabFillSelectedColor;
            }
            set
            {
                try
                {
                    SetProperty(ref _eTabFillSelectedColor, value);
                    if (Application.Current == null)
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Application.Current.Resources["ETabFillSelectedBrush"] = Application.Current.Resources["ETabFillSelectedBrushDefault"];
                    }
                    else
                    {
                        var converter = new BrushConverter();
                        Application.Current.Resources["ETabFillSelectedBrush"] = (SolidColorBrush)converter.ConvertFromString(value);
                    }
                }
                catch (FormatException)
                {

                }

                SetProperty(ref _eTabFillSelectedColor, value);
            }
        }

        public bool ETabReady
        {
            get
            {
                return _eTabReady;
            }
            set
            {
                SetProperty(ref _eTabReady, value);
            }
        }

        /// <summary>
        /// Same pattern as ETabFillColor, for the selected-tab text brush.
        /// </summary>
        public string ETabTextSelectedColor
        {
            get
            {
                return _eTabTextSelectedColor;
            }
            set
            {
                try
                {
                    SetProperty(ref _eTabTextSelectedColor, value);
                    if (Application.Current == null)
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Application.Current.Resources["ETabTextSelectedBrush"] = Application.Current.Resources["ETabTextSelectedBrushDefault"];
                    }
                    else
                    {
                        var converter = new BrushConverter();
                        Application.Current.Resources["ETabTextSelectedBrush"] = (SolidColorBrush)converter.ConvertFromString(value);
                    }
                }
                catch (FormatException)
                {

                }

                SetProperty(ref _eTabTextSelectedColor, value);
            }
        }

        /// <summary>
        /// Suggestions are requested only when SetProperty reports a real change, so setting the
        /// same text again sends no request.
        /// </summary>
        public string WebSearchText
        {
            get
            {
                return _webSearchText;
            }
            set
            {
                if (SetProperty(ref _webSearchText, value))
                {
                    UpdateSearchSuggesstionList(value);
                }
            }
        }
        public ObservableCollection<string> SearchSuggestions
        {
            get
            {
                return _searchSuggestions;
            }
        }

        /// <summary>
        /// Signed-out users only have local folders, so every mail tab maps to LocalPersonal.
        /// Search maps to the fake search folder type, and other tabs such as Etab give
        /// InvalidType, which SwitchToFolderByType treats as selecting no folder.
        /// </summary>
        MailFolderType ToMailFolderType(MailTabType tabType)
        {
            var result = MailFolderType.InvalidType;
            switch (tabType)
            {
                case MailTabType.Inbox:
                    result = UserAccount.Active.IsSignedIn ? MailFolderType.Inbox : MailFolderType.LocalPersonal;
                    break;
                case MailTabType.New:
                    result = UserAccount.Active.IsSignedIn ? MailFolderType.New : MailFolderType.LocalPersonal;
                    break;
                case MailTabType.Old:
                    result = UserAccount.Active.IsSignedIn ? MailFolderType.Old : MailFolderType.LocalPersonal;
                    break;
                case MailTabType.Sent:
                    result = UserAccount.Active.IsSignedIn ? MailFolderType.Sent : MailFolderType.LocalPersonal;
                    break;
                case MailTabType.Search:
                    result = MailFolderType.SearchFakeFolderType;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Entering Search first clears the previous search result, file and image collections and
        /// resets the filter to all fields with an empty keyword. The folder switch passes
        /// updateTree true and updateTabs false because the tab is already chosen. Each time the
        /// Etab is selected after it is ready, its URL gets a new cache buster, which reloads the
        /// page.
        /// </summary>
        public MailTabType SelectedTab
        {
            get
            {
                return _selectedTab;
            }
            set
            {
                if (SetProperty(ref _selectedTab, value))
                {
                    if (MailTabType.Search == value)
                    {
                        ObservableCollectionManager.SearchResults
                         ?.ClearIfNeeded();
                        ObservableCollectionManager.SearchFolderFiles
                            ?.ClearIfNeeded();
                        ObservableCollectionManager.SearchFolderImages
                            ?.ClearIfNeeded();
                        CurrentEmailSearchFilter = EmailSearchFilter.EmailAll;
                        OnPropertyChanged(() => CurrentEmailSearchFilter);
                        EmailSearchKeyword = string.Empty;
                    }

                    SwitchToFolderByType(ToMailFolderType(value), true, false);
                    if (MailTabType.Search == _selectedTab && ShowFileAttachments)
                    {
                        CloseFilePreview();
                    }
                    if (MailTabType.Etab == _selectedTab && ETabReady)
                    {
                        ETabUrl = _eTabBaseUrl.ApplyCacheBuster();
                    }
                    RefreshShowHeaderAdState();
                }
            }
        }

        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }
            set
            {
                SetProperty(ref _selectedTabIndex, value);
            }
        }

        /// <summary>
        /// Notes the time only when the flag turns on, so the MailBoxRefreshEvent handler can keep
        /// the busy indicator up for at least MinProgressIndicatorShowTime.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (SetProperty(ref _isBusy, value) && value)
                {
                    refreshStartTime = DateTime.Now;
                }
            }
        }

        private bool HasQuickFind { get; set; }

        /// <summary>
        /// Quick find is active when a date filter is on or the criteria text is not empty. The
        /// predicate is installed once on the view. After that only Refresh is called, because the
        /// predicate reads the current criteria each time. In pictures view the filter goes on the
        /// image view instead. Turning quick find off removes the filter from both views. When rows
        /// remain, the first row is selected.
        /// </summary>
        private void UpdateQuickFind()
        {
            HasQuickFind = _timeFilterIsOn || !string.IsNullOrEmpty(_quickFindCriteria);
            if (HasQuickFind)
            {
                if (JwsSupport.CurrentMailViewType != JwsSupport.MailViewType.pictures)
                {
                    if (MailList.Filter != null)
                    {
                        MailList.Refresh();
                    }
                    else
                    {
                        MailList.Filter = QuickFindFilter;
                    }
                }
                else
                {
                    if (MailListImages != null)
                    {
                        if (MailListImages.Filter != null)
                        {
                            MailListImages.Refresh();
                        }
                        else
                        {
                            MailListImages.Filter = QuickFindImagesFilter;
                        }
                    }
                }
            }
            else
            {
                MailList.Filter = null;
                if (MailListImages != null)
                {
                    MailListImages.Filter = null;
                }
            }

            if (!MailList.IsEmpty)
            {
                SelectedIndex = 0;
            }

            if (JwsSupport.CurrentMailViewType != JwsSupport.MailViewType.pictures)
            {
                OnPropertyChanged(() => CanDeleteAll);
            }
        }

        /// <summary>
        /// In the Search tab the list is not filtered locally here; SearchMail sends the date range
        /// with the query instead.
        /// </summary>
        private void UpdateQuickFindIfNotInSearch()
        {
            if (SelectedTab != MailTabType.Search)
            {
                UpdateQuickFind();
            }
        }
        /// <summary>
        /// Search results highlight the search keyword; every other mode highlights the quick-find
        /// text.
        /// </summary>
        public string HighlightText
        {
            get
            {
                if (Mode == MailboxActionType.SearchResults)
                {
                    return EmailSearchKeyword;
                }
                else
                {
                    return QuickFindCriteria;
                }
            }
        }

        public string QuickFindCriteria
        {
            get
            {
                return _quickFindCriteria;
            }
            set
            {
                if (SetProperty(ref _quickFindCriteria, value))
                {
                    UpdateQuickFind();
                }
            }
        }

        /// <summary>
        /// Setting this does not refilter; callers follow it with UpdateQuickFindIfNotInSearch.
        /// </summary>
        public bool DateFilterIsOn
        {
            get
            {
                return _timeFilterIsOn;
            }
            set
            {
                SetProperty(ref _timeFilterIsOn, value);
            }
        }
        public DateTime FilterDateStart
        {
            get
            {
                return _filterTimeStart;
            }
            set
            {
                SetProperty(ref _filterTimeStart, value);
            }
        }
        /// <summary>
        /// Upper bound, exclusive: QuickFindFilter keeps rows with timestamp &lt; FilterDateEnd.
        /// The default DateTime.MaxValue leaves the range open-ended.
        /// </summary>
        public DateTime FilterDateEnd
        {
            get
            {
                return _filterTimeEnd;
            }
            set
            {
                var result = SetProperty(ref _filterTimeEnd, value);
            }
        }

        public bool ShowCustomDateFilter
        {
            get
            {
                return _showCustomDateFilter;
            }
            set
            {
                SetProperty(ref _showCustomDateFilter, value);
            }
        }

        public string DateFilterTitle
        {
            get
            {
                return _dateFilterTitle;
            }
            set
            {
                SetProperty(ref _dateFilterTitle, value);
            }
        }

        FolderEditPermissionEnum FolderEditPermission
        {
            get
            {
                return SelectedFolder.GetFolderEditPermissions();
            }
        }

        /// <summary>
        /// Matches the fixed paths of the built-in local folders, where a newline separates path
        /// levels. CanRenameFolder and CanDeleteFolder refuse these folders.
        /// </summary>
        bool IsBuiltInLocalFolderSelected
        {
            get
            {
                return SelectedFolder != null
                    && SelectedFolder.IsLocal
                    && ((SelectedFolder.Path == "Saved on My PC")
                        || (SelectedFolder.Path == "Saved on My PC\nMail Waiting To Be Sent")
                        || (SelectedFolder.Path == "Saved on My PC\nMail You've Sent")
                        || (SelectedFolder.Path == "Saved on My PC\nIncoming/Saved Mail"));
            }
        }

        /// <summary>
        /// Delete All is off while quick-find text is entered; an active date filter alone does not
        /// turn it off.
        /// </summary>
        public bool CanDeleteAll
        {
            get { return HasMessages && string.IsNullOrEmpty(_quickFindCriteria); }
        }
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                SetProperty(ref _statusMessage, value);
            }
        }

        public ObservableCollectionWithAppend<MailFolderBase> MailFolders
        {
            get { return EmailModel.Instance.AllMailFolders; }
        }

        public string SelectedEmail
        {
            get
            {
                return _selectedEmail;
            }
            set
            {
                SetProperty(ref _selectedEmail, value);
            }
        }

        /// <summary>
        /// Does its work on the UI thread. The change listener is detached from the previous
        /// folder, not from a folder set again. forceIfUnchanged raises the notifications even for
        /// the same instance. SwitchFolder and SwitchToFolderByType pass
        /// switchToFolderByTypeHandled true because they already do the follow-up work; without it
        /// they would call SwitchToFolderByType again. The new folder's listener is attached in
        /// ApplyFilterToFolderByDisplayType.
        /// </summary>
        public void SetSelectedFolder(MailFolderBase folder, bool forceIfUnchanged = false, bool switchToFolderByTypeHandled = false)
        {
            void action()
            {
                if (forceIfUnchanged || !ReferenceEquals(_selectedFolder, folder))
                {
                    if (_selectedFolder != null && !ReferenceEquals(_selectedFolder, folder))
                    {
                        _selectedFolder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                    }
                    _selectedFolder = folder;

                    OnPropertyChanged(() => SelectedFolder);
                    OnPropertyChanged(() => CurrentFolder);
                    OnPropertyChanged(() => AddressColumnLabel);

                    if (folder?.Type != null && !switchToFolderByTypeHandled)
                    {
                        SwitchToFolderByType(folder.Type, false);
                    }
                }
            }
            // Without an Application the comparison is false, so the work is posted through
            // StartOnUiThread.
            if (Thread.CurrentThread == Application.Current?.Dispatcher?.Thread)
            {
                // already on the UI thread, so just execute directly
                action();
            }
            else
            {
                new Action(action).StartOnUiThread();
            }
        }
        /// <summary>
        /// Setting the same instance does nothing; a different instance goes through
        /// SetSelectedFolder with its defaults, which also switches mode and tab by the folder's
        /// type.
        /// </summary>
        public MailFolderBase SelectedFolder
        {
            get
            {
                return _selectedFolder;
            }
            set
            {
                if (!ReferenceEquals(_selectedFolder, value))
                {
                    SetSelectedFolder(value);
                }
            }
        }
        /// <summary>
        /// Compares by type and id, not by reference: a different object for the same folder is not
        /// selected again.
        /// </summary>
        public MailFolderBase CurrentFolder
        {
            get
            {
                return _selectedFolder;
            }
            set
            {
                if (_selectedFolder?.Type != value.Type || _selectedFolder.Id != value.Id)
                {
                    SelectedFolder = value;
                }
            }
        }
        private object CurrenSelectedItem { get; set; }
        public ICollectionView MailList
        {
            get
            {
                return _mailList;
            }
            set
            {
                SetProperty(ref _mailList, value);
            }
        }
        /// <summary>
        /// Counts the rows the view currently exposes, so quick find and date filters reduce it; it
        /// is 0 when the view is not a CollectionView.
        /// </summary>
        public int MailListCount => (_mailList as CollectionView)?.Count ?? 0;

        /// <summary>
        /// Same instance check as MailSearchImages, over the active folder's image collection.
        /// </summary>
        public ICollectionView MailListImages
        {
            get
            {
                if (!ReferenceEquals(_lastImageCollection, JwsSupport.Instance.MessageCache.ActiveFolderImages))
                {
                    _lastImageCollection = JwsSupport.Instance.MessageCache.ActiveFolderImages;
                    _mailListImages = CollectionViewSource.GetDefaultView(_lastImageCollection);
                }
                return _mailListImages;
            }
        }

        /// <summary>
        /// File rows get 48-unit icons and header rows 32.
        /// </summary>
        public double IconWidth
        {
            get
            {
                if (_showAttachments)
                {
                    return 48;
                }
                else
                {
                    return 32;
                }
            }
        }

        public Visibility FileAttachmentsVisibility
        {
            get
            {
                if (_showAttachments && _selectedRows != null && 0 < _selectedRows.Count)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Open is offered for one to five selected files; selecting six hides it.
        /// </summary>
        public Visibility FileOpenVisibility
        {
            get
            {
                if (_showAttachments && _selectedRows != null && 0 < _selectedRows.Count && 6 > _selectedRows.Count)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility FilePreviewVisibility
        {
            get
            {
                if (_showAttachments && _selectedRows != null && 1 == _selectedRows.Count)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility MailHeadersVisibility
        {
            get
            {
                if (!_showAttachments)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public bool HasSelectedRow
        {
            get
            {
                return SelectedRows != null && SelectedRows.Count > 0;
            }
        }

        /// <summary>
        /// A real change recomputes everything that depends on the selection. CanRead needs exactly
        /// one row that is not a draft in search results. CanMarkAsRead needs any unread or new
        /// row, and CanMarkAsUnread any read row. The true == comparisons turn a null list into
        /// false.
        /// </summary>
        public IList<IMailInfo> SelectedRows
        {
            get
            {
                return _selectedRows;
            }
            set
            {
                if (SetProperty(ref _selectedRows, value))
                {
                    OnPropertyChanged(() => HasSelectedRow);
                    ((DelegateCommand)SendDraftCommand).RaiseCanExecuteChanged();
                    OnPropertyChanged(() => CanEditDraft);
                    OnPropertyChanged(() => AreAllSelectedOnHost);
                    OnPropertyChanged(() => AllowHostDestinations);
                    OnPropertyChanged(() => FileAttachmentsVisibility);
                    OnPropertyChanged(() => FileOpenVisibility);

                    CanRead = _selectedRows?.Count == 1 && !IsDraftSelectedInSearchResults;
                    CanMarkAsRead = true == _selectedRows?.Any(m => m.Status == MessageState.Unread || m.Status == MessageState.New);
                    CanMarkAsUnread = true == _selectedRows?.Any(m => m.Status == MessageState.Read);
                }
            }
        }
        public DateTime DataChangeTimeout { get; set; }

        /// <summary>
        /// True for a single row in search results that is a draft or lives in the Drafts folder.
        /// ReadMail and CanEditDraft use it so such rows open in the editor.
        /// </summary>
        private bool IsDraftSelectedInSearchResults
        {
            get
            {
                return SelectedRows?.Count == 1 && SelectedRows?.FirstOrDefault() != null
                    && Mode == MailboxActionType.SearchResults && (SelectedRows?.FirstOrDefault()?.IsDraft == true
                    || SelectedRows?.FirstOrDefault()?.Folder == MailFolderType.Drafts.GetJasType());
            }
        }

        public bool CanRead
        {
            get
            {
                return _canRead;
            }
            private set
            {
                SetProperty(ref _canRead, value);
            }
        }

        public bool CanMarkAsRead
        {
            get
            {
                return _canMarkAsRead;
            }
            private set
            {
                SetProperty(ref _canMarkAsRead, value);
            }
        }

        public bool CanMarkAsUnread
        {
            get
            {
                return _canMarkAsUnread;
            }
            private set
            {
                SetProperty(ref _canMarkAsUnread, value);
            }
        }

        /// <summary>
        /// A null folder gives null == false, which is false, so nothing selected is not treated as
        /// a host folder.
        /// </summary>
        public bool IsHostFolder => SelectedFolder?.IsLocal == false;

        public bool AllowHostDestinations => IsHostFolder || AreAllSelectedOnHost;

        /// <summary>
        /// True when no selected row is local, which includes an empty selection; a null selection
        /// yields null, so false.
        /// </summary>
        public bool AreAllSelectedOnHost => SelectedRows?.Any(f => f.IsLocal) == false;

        /// <summary>
        /// In Drafts mode the single selected row must still be in the current list, so a draft
        /// already sent or removed cannot be edited.
        /// </summary>
        public bool CanEditDraft
        {
            get
            {
                return (Mode == MailboxActionType.Drafts && SelectedRows != null
                && SelectedRows.Count == 1 && EmailList.HasValue(SelectedRows[0])) || IsDraftSelectedInSearchResults;
            }
        }

        /// <summary>
        /// Picks one of four message-cache collections from the search mode and the files view. The
        /// Mode and ShowFileAttachments setters call InitializeMailList, so MailList follows
        /// whichever collection this returns.
        /// </summary>
        public ObservableCollectionWithAppend<IMailInfo> EmailList
        {
            get
            {
                if (Mode == MailboxActionType.SearchResults)
                {
                    if (!ShowFileAttachments)
                    {
                        return JwsSupport.Instance.MessageCache.SearchFolder;
                    }
                    else
                    {
                        return JwsSupport.Instance.MessageCache.SearchFolderFiles;
                    }
                }
                else
                {
                    if (!ShowFileAttachments)
                    {
                        return JwsSupport.Instance.MessageCache.ActiveFolder;
                    }
                    else
                    {
                        return JwsSupport.Instance.MessageCache.ActiveFolderFiles;
                    }
                }
            }
        }

        public EmailModel Mailbox
        {
            get
            {
                return EmailModel.Instance;
            }
        }

        /// <summary>
        /// Only a real mode change rebuilds MailList over the new EmailList. The dependent flags
        /// are raised on every set, because they also read the selection and folder, which may have
        /// changed without a mode change.
        /// </summary>
        public MailboxActionType Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    InitializeMailList();
                    OnPropertyChanged(() => Mode);
                    OnPropertyChanged(() => AddressColumnLabel);
                }

                OnPropertyChanged(() => DisplayLocation);
                OnPropertyChanged(() => CanEditDraft);
                OnPropertyChanged(() => IsHostFolder);
                OnPropertyChanged(() => AllowHostDestinations);
            }
        }

        public MailboxActionType GetMode()
        {
            return _mode;
        }

        /// <summary>
        /// After a cache change, DataChangeTimeout is 250 ms ahead. Until then a new index is
        /// ignored unless the current or the new index is -1. Example: a change at 10:00:00.000
        /// sets the timeout to .250; setting 3 at .100 while the index is 5 is ignored, while
        /// setting -1 is accepted. The warning is logged once per folder, the first time the list
        /// has mail.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                if (DataChangeTimeout < DateTime.Now || _selectedIndex == -1 ||
                    value == -1)
                {
                    SetProperty(ref _selectedIndex, value);


                    if (CurrentFolder?.Equals(_lastLoggedSelectedIndexFolder) == false
                        && !EmailList.IsEmailListEmpty())
                    {
                        _lastLoggedSelectedIndexFolder = CurrentFolder;
                        _logger.Warn("MailBoxV2ViewModel:SelectedIndex has updated to: {0}  After a folder switch.", value);
                    }
                }
            }
        }

        public bool InFocus
        {
            get { return _inFocus; }
            set
            {
                SetProperty(ref _inFocus, value);
            }
        }

        /// <summary>
        /// For search results this is a folder built from the first selected row's folder path;
        /// otherwise it is the selected folder.
        /// </summary>
        private MailFolderBase MessageLocation => GetMessageLocation(SelectedRows?[0]);

        private bool MovingMessages { get; set; }

        /// <summary>
        /// A real change updates the empty-folder banner and its ad.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _isEmpty;
            }
            private set
            {
                if (SetProperty(ref _isEmpty, value))
                {
                    UpdateShowBannerAndRefreshAd();
                }
            }
        }

        /// <summary>
        /// As with IsEmpty, a change updates the banner and ad. It is true only while quick find
        /// hides every row of a folder that has mail.
        /// </summary>
        public bool NoMatches
        {
            get
            {
                return _noMatches;
            }
            private set
            {
                if (SetProperty(ref _noMatches, value))
                {
                    UpdateShowBannerAndRefreshAd();
                }
            }
        }

        public object PreviewAttachment
        {
            get
            {
                return _previewAttachment;
            }
            set
            {
                SetProperty(ref _previewAttachment, value);
            }
        }

        public string AdUrl
        {
            get
            {
                return _adUrl;
            }
            private set
            {
                SetProperty(ref _adUrl, value);
            }
        }

        public string HeaderAdUrl
        {
            get
            {
                return _headerAdUrl;
            }
            private set
            {
                SetProperty(ref _headerAdUrl, value);
            }
        }

        /// <summary>
        /// When shown, a fresh ad URL with a random query value is loaded if there is no URL yet,
        /// the URL is blank, or AdRefresher has asked for a refresh; otherwise the current ad
        /// stays. The display strategy is told about every set, shown or hidden.
        /// </summary>
        public bool ShowHeaderAd
        {
            get
            {
                return _showHeaderAd;
            }
            private set
            {
                SetProperty(ref _showHeaderAd, value);
                if (value && (string.IsNullOrEmpty(HeaderAdUrl) || HeaderAdUrl == "about:blank" || _canRefreshHeaderAd))
                {
                    HeaderAdUrl = Properties.Resources.Ad_MailList_Header + "?rn=" + randomGenerator.Next();
                    _canRefreshHeaderAd = false;
                }

                _headerAdDisplayStrategy?.DisplayedTrigger(value);
            }
        }

        /// <summary>
        /// The header ad needs an ad-supported account, a tab other than Etab or Search, a view
        /// other than pictures, a strategy that agrees to display, and a configured ad URL.
        /// </summary>
        public bool HeaderAdEnabled => UserAccount.Active.IsAdSupported && SelectedTab != MailTabType.Etab
                && SelectedTab != MailTabType.Search && !IsPictures && (_headerAdDisplayStrategy?.ShouldDisplay() ?? false)
                && !string.IsNullOrWhiteSpace(Properties.Resources.Ad_MailList_Header);

        public Dictionary<string, int> RegisteredMessageIds
        {
            get { return _registeredMessageIds; }
        }

        public bool FolderListVisible
        {
            get
            {
                return _folderListVisible;
            }
            set
            {
                SetProperty(ref _folderListVisible, value);
            }
        }

        /// <summary>
        /// The banner covers both an empty folder and a quick find with no matches.
        /// </summary>
        public bool ShowBanner => IsEmpty || NoMatches;

        public bool ShowAd { get; private set; }

        /// <summary>
        /// Changing between files and headers swaps EmailList to the files collection or back, then
        /// rebuilds MailList over it.
        /// </summary>
        public bool ShowFileAttachments
        {
            get
            {
                return _showAttachments;
            }
            set
            {
                if (_showAttachments != value)
                {
                    _showAttachments = value;
                    OnPropertyChanged(() => IconWidth);
                    OnPropertyChanged(() => ShowFileAttachments);
                    OnPropertyChanged(() => FileAttachmentsVisibility);
                    OnPropertyChanged(() => FilePreviewVisibility);
                    OnPropertyChanged(() => MailHeadersVisibility);
                    InitializeMailList();
                }
            }
        }

        public bool MailFoldersHidden
        {
            get
            {
                return _mailFoldersHidden;
            }
            set
            {
                SetProperty(ref _mailFoldersHidden, value);
            }
        }

        public bool HasMessages
        {
            get
            {
                return !EmailList.IsEmailListEmpty();
            }
        }

        public bool DisplayLocation
        {
            get
            {
                return Mode == MailboxActionType.SearchResults;
            }
        }

        public bool AreMailViewsAvailable => UserAccount.Active.IsSignedIn;

        /// <summary>
        /// Signed-out users never get the pictures view, whatever was stored.
        /// </summary>
        public bool IsPictures
        {
            get { return _isPictures && AreMailViewsAvailable; }
            set
            {
                _isPictures = value;
                RefreshShowHeaderAdState();
                OnPropertyChanged(() => IsPictures);
            }
        }

        /// <summary>
        /// Search results show the mail address, outgoing folders show the recipient, and all
        /// others the sender.
        /// </summary>
        public string AddressColumnLabel
        {
            get
            {
                if (Mode == MailboxActionType.SearchResults)
                {
                    return Properties.Resources.Email;
                }
                else if (CurrentFolder?.IsOutgoing == true)
                {
                    return Properties.Resources.ToLabel;
                }

                return Properties.Resources.From;
            }
        }
        #endregion

        #region commands

        public ICommand SearchWebCommand { get; set; }

        public ICommand SearchMailCommand { get; set; }

        public ICommand OpenAddressBookCommand { get; set; }

        public ICommand OpenDownloadManagerCommand { get; set; }

        public ICommand MailOptionsCommand { get; set; }

        public ICommand MailOptionsTextSizeCommand { get; set; }

        public ICommand CheckOtherEmailCommand { get; set; }

        public ICommand HelpCommand { get; set; }

        public ICommand WindowClosedCommand { get; private set; }

        public ICommand ReloadFolderCommand { get; private set; }
        public ICommand EditMailCommand { get; set; }

        public ICommand FolderActionMailCommand { get; set; }

        public ICommand SendDraftCommand { get; private set; }

        public ICommand SendAllDraftsCommand { get; private set; }

        public ICommand RestoreDeletedMailCommand { get; set; }

        public ICommand PermanentlyDeleteMailCommand { get; set; }

        public ICommand OpenAttachmentsCommand { get; set; }

        public ICommand DownloadAttachmentsCommand { get; set; }

        public ICommand ReadMailCommand { get; set; }

        public ICommand MarkMailUnreadCommand { get; set; }

        public ICommand ReportSpamCommand { get; set; }

        public ICommand BlockSenderCommand { get; set; }

        public ICommand ReplyCommand { get; set; }

        public ICommand ForwardCommand { get; set; }

        public ICommand ReplyAllCommand { get; set; }

        public ICommand AddSenderToAddressBookCommand { get; set; }

        public ICommand DeleteMailCommand { get; set; }

        public ICommand GetRecentlyDeletedMailCommand { get; set; }

        public ICommand SpamControlsCommand { get; set; }

        public ICommand SpamFolderCommand { get; set; }

        public ICommand CreateFolderCommand { get; private set; }
        public ICommand CreateFolderContextCommand { get; private set; }
        public ICommand DeleteFolderCommand { get; set; }

        public ICommand RenameFolderCommand { get; set; }

        public ICommand MoveFolderCommand { get; set; }

        public ICommand SaveMessageOnLanravexCommand { get; set; }

        public ICommand MarkNotSpamCommand { get; set; }

        public ICommand DeleteAllMailsCommand { get; set; }

        public ICommand HideFolderListCommand { get; set; }

        public ICommand ShowFolderListCommand { get; set; }

        public ICommand IgnoreMailCommand { get; set; }

        public ICommand SaveMessagesLocalCommand { get; private set; }

        public ICommand MoveMessagesCommand { get; private set; }

        public ICommand FilePreviewCommand { get; private set; }

        public ICommand MoveToNewFolderCommand { get; private set; }

        public ICommand MessageStatusCommand { get; private set; }

        public ICommand CommandHandlerCommand { get; private set; }

        public ICommand DisplayType { get; private set; }

        public ICommand DateFilterType { get; private set; }

        public ICommand CustomDateFilterDone { get; private set; }

        public ICommand SelectedItemChanged { get; private set; }

        public ICommand FavoriteCommand { get; private set; }

        public ICommand FavoriteToCarouselCommand { get; private set; }

        public ICommand FavoriteToMail { get; private set; }

        public ICommand OpenFolderCommand { get; private set; }

        #endregion

        #region actions

        public Action CloseView { get; set; }

        #endregion

        public void SetNavigateListAction(MailListViewModel.NavigateListActionDelegate action)
        {
            NavigateListAction = action;
        }

        public void SetLocateMessageInViewAction(MailListViewModel.LocateMessageInViewDelegate action)
        {
            LocateMessageInViewAction = action;
        }

        /// <summary>
        /// Creates the list commands and hooks the message cache, model and pub-sub events. The
        /// MailboxClosedEvent handler detaches the cache handler again. The ad choices are fixed
        /// here: ShowAd is decided once from screen height and ad support, and a 30 second timer
        /// feeds user activity to the header ad strategy.
        /// </summary>
        private void MailListViewModelInit()
        {
            _logger.Warn("Initializing the MailList part of MailboxViewModel");
            OpenAttachmentsCommand = new DelegateCommand(() => DownloadAttachments(true));
            DownloadAttachmentsCommand = new DelegateCommand(() => DownloadAttachments(false));
            ReadMailCommand = new DelegateCommand(ReadMail);
            EditMailCommand = new DelegateCommand(EditMail);
            FolderActionMailCommand = new DelegateCommand(FolderActionMail);
            MarkMailUnreadCommand = new DelegateCommand<object>(MarkMailUnread);
            ReportSpamCommand = new DelegateCommand<object>(ReportSpam);
            BlockSenderCommand = new DelegateCommand(BlockSender);
            ReplyCommand = new DelegateCommand(Reply);
            ForwardCommand = new DelegateCommand(Forward);
            ReplyAllCommand = new DelegateCommand(ReplyAll);
            AddSenderToAddressBookCommand = new DelegateCommand(AddSenderToAddressBook);
            DeleteMailCommand = new DelegateCommand<object>(DeleteMails);
            GetRecentlyDeletedMailCommand = new DelegateCommand(OpenDeletedFolder);
            SpamControlsCommand = new DelegateCommand(SpamControls);
            SpamFolderCommand = new DelegateCommand(OpenSpamFolder);
            SaveMessageOnLanravexCommand = new DelegateCommand<MailFolderBase>(SaveMessage);
            MoveToNewFolderCommand = new DelegateCommand<CreateFolderParams>(MoveToNewFolder);
            MarkNotSpamCommand = new DelegateCommand<object>(MarkNotSpam);
            DeleteAllMailsCommand = new DelegateCommand(DeleteAllMails);
            RestoreDeletedMailCommand = new DelegateCommand(RestoreDeletedMail);
            PermanentlyDeleteMailCommand = new DelegateCommand<object>(DeleteMails);
            // The only command here with a CanExecute; the SelectedRows setter raises
            // RaiseCanExecuteChanged for it.
            SendDraftCommand = new DelegateCommand(SendDraft, CanSendDraft);
            SendAllDraftsCommand = new DelegateCommand(SendAllDrafts);
            IgnoreMailCommand = new DelegateCommand<object>(IgnoreMail);
            SaveMessagesLocalCommand = new DelegateCommand<object>(SaveMessagesLocal);
            MoveMessagesCommand = new DelegateCommand<object>(MoveMessages);
            MessageStatusCommand = new DelegateCommand(() =>
            {
                if (HasSelectedRow)
                {
                    EmailModel.Instance.GetMessageStatus(MessageLocation, SelectedRows[0]);
                }
            });
            // Only file rows (AttachedMailPart) produce a preview; the as cast sets null for other
            // rows, which closes any open preview.
            FilePreviewCommand = new DelegateCommand(() =>
            {
                var selectedRow = SelectedRows.FirstOrDefault();
                if (selectedRow != null)
                {
                    PreviewAttachment = selectedRow as AttachedMailPart;
                }
            });

            JwsSupport.Instance.MessageCache.ActiveCollectionChanged += InboxDataList_CollectionChanged;
            HasQuickFind = false;
            InitializeMailList();
            EmailModel.Instance.PropertyChanged += OnEmailModelPropertyChanged;
            // The predicates compare the event's handler id with ViewModelId, so events addressed
            // to another mailbox view instance are ignored here.
            GlobalEventHandler.Instance.GetEvent<EmailListNavigationRequestedEvent>().Subscribe(NavigateToMessage, ThreadOption.PublisherThread, false, ShouldHandleNavigationRequest);
            GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Subscribe(obj =>
            {
                JwsSupport.Instance.MessageCache.ActiveCollectionChanged -= InboxDataList_CollectionChanged;
                SetMailFoldersVisible = null;
            });
            GlobalEventHandler.Instance.GetEvent<MessageClosedEvent>().Subscribe(OnMessageClosed, ThreadOption.PublisherThread, false, ShouldHandleMessageClosedEvent);

            _requestedCreateFolderAction = false;
            MovingMessages = false;
            GlobalEventHandler.Instance.GetEvent<FolderCreatedEvent>().Subscribe(SaveMessage, ThreadOption.PublisherThread, false, ShouldHandlerFolderCreatedEvent);

            if (SystemParameters.PrimaryScreenHeight > MIN_RESOLUTION_HEIGHT_FOR_FULL_DISPLAY && UserAccount.Active.IsAdSupported)
            {
                ShowAd = true;
            }
            else
            {
                ShowAd = false;
            }

            _adRefresher = new AdRefresher("mailListHeaderAd", 0);
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;
            BuildAdDisplayStrategy();

            // System.Timers.Timer raises Elapsed on a thread-pool thread. Each tick reports the
            // user as active unless the system has been idle for 30 seconds.
            _adDisplayIdleTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 30000
            };
            _adDisplayIdleTimer.Elapsed += _adDisplayIdleTimer_Elapsed;
            _adDisplayIdleTimer.Start();
        }

        /// <summary>
        /// Sets up the folder-list part: folder commands, display and date filter commands,
        /// favorites, the first folder selection, folder-list visibility, the busy state, and the
        /// UI-thread subscriptions.
        /// </summary>
        public void DetailMailboxInit()
        {
            _logger.Warn("Initializing the DetailMailList part of MailboxViewModel");
            HideFolderListCommand = new DelegateCommand(() => SetFolderListVisibility(false));
            ShowFolderListCommand = new DelegateCommand(() => SetFolderListVisibility(true));
            CreateFolderCommand = new DelegateCommand(CreateFolder, CanCreateFolder);
            CreateFolderContextCommand = new DelegateCommand<CreateFolderParams>(SaveToNewFolder);
            DeleteFolderCommand = new DelegateCommand(DeleteFolder, CanDeleteFolder);
            RenameFolderCommand = new DelegateCommand(RenameFolder, CanRenameFolder);
            MoveFolderCommand = new DelegateCommand(MoveFolder, CanMoveFolder);
            DisplayType = new DelegateCommand<string>(SetDisplayType);
            DateFilterType = new DelegateCommand<string>(SetDateFilter);
            // Converts the picked local dates to UTC. The end is moved one day later because
            // FilterDateEnd is exclusive: picking 3 to 10 March gives an end of 11 March 00:00, so
            // mail at 23:59 on the 10th is kept. Near DateTime.MaxValue the AddDays step is
            // skipped, since it would overflow.
            CustomDateFilterDone = new DelegateCommand(() =>
            {
                FilterDateStart = FilterDateStart.ToUniversalTime();
                if (FilterDateEnd < DateTime.MaxValue.AddDays(-2))
                {
                    FilterDateEnd = FilterDateEnd.AddDays(1).ToUniversalTime();
                }

                ShowCustomDateFilter = false;
                DateFilterIsOn = true;
                UpdateQuickFindIfNotInSearch();
            });
            CommandHandlerCommand = new DelegateCommand<string>(cmd => CommandHandler.Instance.HandleCommand(cmd, null), cmd => true);
            SelectedItemChanged = new DelegateCommand<object>(obj => { });
            FavoriteCommand = new DelegateCommand(() => CommandHandler.Instance.HandleCommand(new CommandData()
            {
                // The add-favorite dialog saves the mailbox as a favorite, or hands it to this view's toolbar and mail commands.
                form = typeof(Views.AddFavorite).ToString(),
                ContextObject = new Models.Favorites.AddFavoriteParameters(string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname),
                    CommandHandler.CommandDataToUrl(new CommandData("mailbox")), () => FavoriteToCarouselCommand.Execute(null), () => FavoriteToMail.Execute(null))
            }, null));
            FavoriteToCarouselCommand = new DelegateCommand(() => ToolbarHandler.Instance.AddItemToCarousel(CommandHandler.CommandDataToUrl(new CommandData("mailbox")), null,
                string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname), true, ToolbarItemData.ItemSources.UserGenerated));
            FavoriteToMail = new DelegateCommand(() => this.AddUrlToMail(CommandHandler.CommandDataToUrl(new CommandData("mailbox")),
                string.Format(Properties.Resources.MailBoxTitleFormatString, UserAccount.ActiveScreenname)));

            EmailModel.Instance.AllMailFolders.CollectionChanged += FolderCollectionChanged;
            // Folders loaded before the mailbox opened raise no change: select the first folder now.
            FolderCollectionChanged(this, null);
            // Kept in a field so ShowFolderList can reach it, and cleared when the mailbox closes.
            SetMailFoldersVisible = SetFolderListVisibility;
            SetFolderListVisibility(PrefsHandler.ShowMailFolderList);

            // Starts busy if a mailbox refresh is already running when the window opens.
            IsBusy = EmailModel.Instance.RefreshingMailbox;
            if (IsBusy)
            {
                StatusMessage = Properties.Resources.Loading;
            }

            // The subscriptions below deliver on the UI thread, which needs a running application
            // with a dispatcher.
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                mailBoxSubscriptionToken = GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Subscribe(args =>
                {
                    // Events that match the current state are ignored. When a refresh ends less
                    // than 1000 ms after it began, clearing the flag waits for the rest of that
                    // time and then checks RefreshingMailbox again. Example: a refresh ending
                    // after 400 ms is cleared 600 ms later, but only if no new refresh has started
                    // by then.
                    if (args != null && args.Refreshing != IsBusy)
                    {
                        if (args.Refreshing)
                        {
                            IsBusy = true;
                            StatusMessage = args.Message;
                            return;
                        }

                        var elapsed = DateTime.Now.Subtract(refreshStartTime);
                        if (elapsed.TotalMilliseconds < MinProgressIndicatorShowTime)
                        {
                            var remaining = TimeSpan.FromMilliseconds(MinProgressIndicatorShowTime).Subtract(elapsed);
                            Task.Delay((int)remaining.TotalMilliseconds).ContinueWith(t =>
                            {
                                if (!EmailModel.Instance.RefreshingMailbox)
                                {
                                    IsBusy = false;
                                }
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                            return;
                        }

                        IsBusy = false;
                    }
                }, ThreadOption.UIThread);

                // Only fills an empty selection: it takes the first subfolder of the first
                // top-level folder.
                folderSubscriptionToken = GlobalEventHandler.Instance.GetEvent<FolderListChangedEvent>().Subscribe(allFolders =>
                {
                    if (SelectedFolder == null && allFolders != null && allFolders.Any())
                    {
                        if (allFolders[0].SubFolders?.Any() == true)
                        {
                            SelectedFolder = allFolders?[0]?.SubFolders?[0];
                            OnPropertyChanged(() => MailFolders);
                        }
                    }
                }, ThreadOption.UIThread);

                GlobalEventHandler.Instance.GetEvent<SettingMailSettingChanged>().Subscribe(input =>
                {
                    OnPropertyChanged(() => IsAwayMessageOn);
                    OnPropertyChanged(() => IsMailFromContactsOnlyOn);
                });

                // Removes the deleted uids from the shown list when viewing search results (any
                // folder) or when the event's folder is the selected one. CopyToList takes a
                // snapshot, so removing rows does not disturb the enumeration.
                messageDeletedToken = GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Subscribe(deletedMessages =>
                {
                    if (deletedMessages != null)
                    {
                        this.StartOnUiThread(() =>
                        {
                            if (deletedMessages?.Uids?.Any() == true)
                            {
                                if (Mode == MailboxActionType.SearchResults || deletedMessages?.Folder == SelectedFolder.Path)
                                {
                                    foreach (var mail in EmailList.CopyToList().Where(m => deletedMessages.Uids.Contains(m.uid)).ToList())
                                    {
                                        EmailList.RemoveValue(mail);
                                    }
                                }
                            }
                        }, true);
                    }
                }, true);
            }
        }

        public MailBoxV2ViewModel()
            : this(null)
        { }

        /// <summary>
        /// Field setup comes first because the init methods use these fields: folder selection in
        /// DetailMailboxInit looks up _folderTypesWithTabs and works on the MailList built by
        /// MailListViewModelInit. Without injected popups, the shared instance is used.
        /// FireLaunchMetric runs last; it is async void and only starts its wait here.
        /// </summary>
        public MailBoxV2ViewModel(ILanravexPopups popups)
        {
            viewModelId = Guid.NewGuid().ToString();
            _registeredMessageIds = new Dictionary<string, int>();
            _folderTypesWithTabs = new List<MailFolderType> { MailFolderType.Inbox, MailFolderType.New, MailFolderType.Old, MailFolderType.Sent, MailFolderType.Other };
            // Cap on the stored search history.
            MAX_MAIL_SEARCH_COUNT = 10;
            openedMails = new List<string>();
            randomGenerator = new Random();
            _launchMetricSentTask = new TaskCompletionSource<string>();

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
            OpenFolderCommand = new DelegateCommand<object>(OpenFolder);

            ScreenName = UserAccount.ActiveScreenname;
            MailboxMinWidth = DEFAULT_MIN_WIDTH;
            MailboxMinHeight = SystemParameters.PrimaryScreenHeight > MIN_RESOLUTION_HEIGHT_FOR_FULL_DISPLAY ? DEFAULT_MIN_HEIGHT : LOW_RES_MIN_HEIGHT;

            TowerAdVisible = UserAccount.Active.IsAdSupported;
            if (TowerAdVisible)
            {
                _towerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(new AdUrlBuilder(Properties.Resources.Ad_MailList_Tower_Params).ToString(), BusinessMetricType.Mail);
                TowerAdUrl = _towerAdUrlBase.ApplyCacheBuster();
            }

            contactsTypeaheadChangedToken = GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Subscribe(UpdateEmailSuggestions);
            userSelectedEventToken = GlobalEventHandler.Instance.GetEvent<UserSelected>().Subscribe(OnUserSelected, true);
            switchFolderRequestToken = GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Subscribe(param => this.StartOnUiThread(() => OnSwitchFolderRequested(param)), true);
            EmailModel.Instance.PropertyChanged += EmailPropertyChangedHandler;
            EmailModel.Instance.SearchResults.CollectionChanged += SearchResults_CollectionChanged;

            MailListViewModelInit();
            DetailMailboxInit();

            _popups = popups ?? LanravexPopupsImpl.Instance;
            if (_popups != null)
            {
                _popups.ETabRequested += _popups_ETabRequested;
                _popups.TriggerETab();
            }

            FireLaunchMetric();
        }

        /// <summary>
        /// Accepts a folder type, a folder object, or a path string looked up across all nested
        /// folders; an unknown path does nothing. SwitchFolder is started and not awaited.
        /// </summary>
        private void OpenFolder(object param)
        {
            if (param is MailFolderType)
            {
                var paramFolderType = (MailFolderType)param;
                SwitchToFolderByType(paramFolderType);
            }
            else if (param is MailFolderBase mailFolderBase)
            {
                SwitchFolder(mailFolderBase);
            }
            else if (param is string path)
            {
                var folder = MailFolders.SelectManyNested(f => f.SubFolders)
                    .FirstOrDefault(f => f.Path == path);
                if (folder != null)
                {
                    SwitchFolder(folder);
                }
            }
        }

        /// <summary>
        /// Publishing MailboxClosedEvent runs the handler from MailListViewModelInit, which
        /// detaches the message-cache handler and clears SetMailFoldersVisible.
        /// </summary>
        public void CleanUp()
        {
            _adRefresher.RefreshAd -= _adRefresher_RefreshAd;

            if (_popups != null)
            {
                _popups.ETabRequested -= _popups_ETabRequested;
                _popups.CancelETab();
                _popups = null;
            }

            EmailModel.Instance.PropertyChanged -= this.EmailPropertyChangedHandler;

            GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Publish(null);
        }

        /// <summary>
        /// Resets the last folder id so the next folder selection fires its metric again, and
        /// rebuilds the header ad strategy from the stored display data.
        /// </summary>
        public void OnUserChanged()
        {
            _lastIdFolderChange = "0";
            DestroyAdDisplayStrategy(false);
            BuildAdDisplayStrategy();
        }

        /// <summary>
        /// Persists the strategy's display history so BuildAdDisplayStrategy can restore it later.
        /// </summary>
        private void _headerAdDisplayStrategy_StoreData(object sender, AdDisplayStrategy.StoreDataEventArgs e)
        {
            PrefCache.Instance.SetPref("Email.HeaderAd.Displays", e.Data, false);
        }

        private void _adDisplayIdleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _headerAdDisplayStrategy?.ActiveTrigger(!Win32API.IsIdle(30000));
        }

        /// <summary>
        /// Reads the header ad configuration, falling back to a default AdConfig when it is
        /// missing. The strategy starts from the stored display history, and its StoreData event
        /// writes changes back.
        /// </summary>
        private void BuildAdDisplayStrategy()
        {
            var adConfig = CyvinixConfig.Instance.GetConfigObject<AdConfig>("mailHeaderAdConfig", new AdConfig());

            _headerAdDisplayStrategy = new AdDisplayStrategy(PrefCache.Instance.GetPref("Email.HeaderAd.Displays", ""), "mailHeaderAd")
            {
                DisplayPercentage = adConfig.displayPercentage,
                Lifetime = adConfig.lifetime,
                MaxDisplayTime = new TimeSpan(0, adConfig.maxDisplayMinutes, 0)
            };

            _headerAdDisplayStrategy.StoreData += _headerAdDisplayStrategy_StoreData;
        }

        /// <summary>
        /// With saveData, the ad is reported as no longer displayed before the StoreData handler is
        /// detached. After this, the null-conditional calls on the strategy do nothing until it is
        /// rebuilt.
        /// </summary>
        private void DestroyAdDisplayStrategy(bool saveData = false)
        {
            if (_headerAdDisplayStrategy != null)
            {
                if (saveData)
                {
                    _headerAdDisplayStrategy.DisplayedTrigger(false);
                }
                _headerAdDisplayStrategy.StoreData -= _headerAdDisplayStrategy_StoreData;
                _headerAdDisplayStrategy = null;
            }
        }

        public void EmailPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if ("NewEmailCount" == e.PropertyName)
            {
                OnPropertyChanged(() => NewMailCount);
            }
        }

        private void OnMessageClosed(MessageClosedEventArgs eventArgs)
        {
            if (eventArgs != null && !string.IsNullOrWhiteSpace(eventArgs.MessageId))
            {
                UnregisterMessageId(eventArgs.MessageId);
            }
        }

        private bool ShouldHandleMessageClosedEvent(MessageClosedEventArgs eventArgs)
        {
            return eventArgs != null && eventArgs.EventHandlerId == ViewModelId;
        }

        private void _adRefresher_RefreshAd(object sender, string e)
        {
            _canRefreshHeaderAd = true;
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
        /// A call with no text uses the trimmed search box text. The results open through the
        /// command handler with a _blank target.
        /// </summary>
        public void SearchWeb(string searchString = "")
        {
            if (searchString == ""
                && !string.IsNullOrWhiteSpace(WebSearchText))
            {
                searchString = WebSearchText.Trim();
            }

            var command = new CommandData();
            command.target = "_blank";
            command.url = SearchHandler.BuildSearchURL(searchString, SearchHandler.SearchInvocationType.InboxSearchField);
            CommandHandler.Instance.ShowInBrowser(command.GetOpenType(), command.url, null);
        }

        /// <summary>
        /// Without an argument, the combo text is used unless the filter is address-only. Blank
        /// text stops here. The search sends the current date range, and the lowercased text is
        /// added to the history on the UI thread.
        /// </summary>
        private void SearchMail(string searchString = "")
        {
            if (string.IsNullOrWhiteSpace(searchString)
                && CurrentEmailSearchFilter != EmailSearchFilter.EmailAddressOnly)
            {
                searchString = EmailSearchComboText;
            }

            if (string.IsNullOrWhiteSpace(searchString))
            {
                return;
            }

            if (!string.IsNullOrEmpty(searchString))
            {
                using (new Profiler("MailBoxViewModel", "search mail"))
                {
                    EmailModel.Instance.JwsSearch(CurrentEmailSearchFilter, searchString.Trim(), FilterDateStart, FilterDateEnd);
                }
            }

            var searchItem = new MailSearchItem(searchString.ToLower(), CurrentEmailSearchFilter);
            new Action(() => AddSearchToHistory(searchItem)).StartOnUiThread();
        }

        /// <summary>
        /// Runs on a BackgroundWorker with no argument, so SearchMail falls back to
        /// EmailSearchComboText.
        /// </summary>
        public void SearchMailAsync()
        {
            var searchWorker = new BackgroundWorker();
            searchWorker.DoWork += new DoWorkEventHandler(DoEmailSearch);
            searchWorker.RunWorkerAsync();
        }

        private void DoEmailSearch(object sender, DoWorkEventArgs e)
        {
            SearchMail();
        }

        /// <summary>
        /// History is newest first and holds at most MAX_MAIL_SEARCH_COUNT entries. With 10 stored,
        /// a new search drops the oldest (last) entry, then inserts at index 0, keeping 10. A
        /// case-insensitive repeat is not added and keeps its old place.
        /// </summary>
        private void AddSearchToHistory(MailSearchItem input)
        {
            //  Ignore dups
            if (EmailModel.Instance.EmailSearchHistory.Any(s => s.SearchText
                .Equals(input.SearchText, StringComparison.InvariantCultureIgnoreCase)))
            {
                return;
            }

            if (EmailModel.Instance.EmailSearchHistory.Count > MAX_MAIL_SEARCH_COUNT - 1)
            {
                EmailModel.Instance.EmailSearchHistory.RemoveAt(EmailModel.Instance.EmailSearchHistory.Count - 1);
            }

            EmailModel.Instance.EmailSearchHistory.Insert(0, input);
        }

        private void CheckOtherEmail()
        {
            CommandHandler.Instance.HandleCommand(Properties.Resources.CheckOtherMailURL);
        }

        private void SetAwayMailMessage()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

        private void BlockUnwantedEmail()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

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

        private void OpenMailOption(string commandParam)
        {
            CommandHandler.Instance.HandleCommand(commandParam);
        }

        private void SetTextSize(FontSize? commandParam)
        {
            if (commandParam.HasValue)
            {
                MailSettings.Instance.MailboxFontSize = commandParam.Value;
            }
        }

        private void ShowHelp()
        {
            CommandHandler.Instance.HandleCommand(Properties.Resources.MailBoxHelpUrl);
        }

        /// <summary>
        /// Window teardown: drops the UI-thread subscriptions, stops the idle timer, saves and
        /// drops the ad strategy, and unsubscribes each token that was created.
        /// </summary>
        private void OnWindowClosed(object obj)
        {
            UnsubscribeDetailMaibBoxEvents();
            if (_adDisplayIdleTimer != null)
            {
                _adDisplayIdleTimer.Stop();
                _adDisplayIdleTimer.Elapsed -= _adDisplayIdleTimer_Elapsed;
                _adDisplayIdleTimer = null;
            }
            DestroyAdDisplayStrategy(true);
            EmailModel.Instance.SearchResults.CollectionChanged -= SearchResults_CollectionChanged;

            if (contactsTypeaheadChangedToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Unsubscribe(contactsTypeaheadChangedToken);
            }

            if (userSelectedEventToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<UserSelected>().Unsubscribe(userSelectedEventToken);
            }

            if (switchFolderRequestToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Unsubscribe(switchFolderRequestToken);
            }

            if (messageDeletedToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<MessageDeletedEvent>().Unsubscribe(messageDeletedToken);
            }
        }

        /// <summary>
        /// Acts only on folder types that have a tab. Another tab is switched to, while the current
        /// tab gets a forced Refresh; a type without a tab gives index -1 and nothing happens.
        /// </summary>
        private void ReloadFolder(object folderType)
        {
            var i = _folderTypesWithTabs.IndexOf((MailFolderType)folderType);
            if (i >= 0)
            {
                if (i != SelectedTabIndex)
                {
                    SwitchToFolderByType((MailFolderType)folderType);
                }
                else
                {
                    Refresh(true);
                }
            }
        }

        /// <summary>
        /// Inbox, New, Old, Other and any type not listed fall into Inbox mode.
        /// </summary>
        void UpdateModeProperty(MailFolderType type)
        {
            switch (type)
            {
                case MailFolderType.Spam:
                    Mode = MailboxActionType.Spam;
                    break;
                case MailFolderType.Sent:
                    Mode = MailboxActionType.Sent;
                    break;
                case MailFolderType.RemotePersonal:
                case MailFolderType.LocalPersonal:
                case MailFolderType.RemoteSaved:
                case MailFolderType.SavedIMs:
                    Mode = MailboxActionType.PersonalFolder;
                    break;
                case MailFolderType.Deleted:
                    Mode = MailboxActionType.Trash;
                    break;
                case MailFolderType.Drafts:
                    Mode = MailboxActionType.Drafts;
                    break;
                case MailFolderType.SearchFakeFolderType:
                    Mode = MailboxActionType.SearchResults;
                    break;
                default:
                    Mode = MailboxActionType.Inbox;
                    break;
            }
        }

        /// <summary>
        /// The New folder counts as having mail from the model's new-mail count; any folder also
        /// counts once its total is above zero.
        /// </summary>
        public bool SelectedFolderHasMail => (SelectedFolder?.Type == MailFolderType.New && NewMailCount > 0)
            || SelectedFolder?.TotalMessageCount > 0;

        private bool SetFocusOnMailListUpdate { get; set; }

        /// <summary>
        /// Picks the tab from the folder type, using Other for types without a tab. Task.Yield
        /// returns to the caller first, and on the UI thread the rest runs as a later dispatcher
        /// callback. It then expands every ancestor so the folder is visible in the tree, publishes
        /// the tab change and folder selection, and points the message cache at the folder before
        /// filtering.
        /// </summary>
        private async Task SwitchFolder(MailFolderBase folder)
        {
            if (folder != null)
            {
                CloseFilePreview();
                var type = folder.Type;

                var folderTabIndex = _folderTypesWithTabs.IndexOf(type);
                if (folderTabIndex < 0)
                {
                    folderTabIndex = _folderTypesWithTabs.IndexOf(MailFolderType.Other);
                }

                if (folderTabIndex != SelectedTabIndex)
                {
                    if (folderTabIndex >= 0)
                        SelectedTabIndex = folderTabIndex;
                    else if (_folderTypesWithTabs.Count <= SelectedTabIndex)
                        SelectedTabIndex = 0;
                }

                // After the tab change: selecting the More tab resets the mode for its own (folderless) tab type.
                UpdateModeProperty(type);

                if (MailFolderType.SearchFakeFolderType != type && MailFolderType.InvalidType != type)
                {
                    await Task.Yield();

                    MailFolderBase cur = folder?.Parent;
                    while (cur != null)
                    {
                        cur.IsExpanded = true;
                        cur = cur.Parent;
                    }

                    GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Publish((int)type);

                    this.SetSelectedFolder(folder, true, true);
                    GlobalEventHandler.Instance.GetEvent<FolderSelectionChangedEvent>().Publish(folder);
                    if (SelectedFolder != null)
                    {
                        SetFocusOnMailListUpdate = true;
                        JwsSupport.Instance.MessageCache.ActiveFolderFilter = SelectedFolder.Filter;
                        JwsSupport.Instance.MessageCache.ActiveFolderId = SelectedFolder.Id;
                        EmailModel.Instance.CurrentFolder = SelectedFolder.Path;
                        ApplyAppropriateFolderFilter(SelectedFolder);
                    }
                }
            }
        }

        /// <summary>
        /// Skipped for a null folder or an id equal to _lastIdFolderChange. Before the launch
        /// metric is sent, a folder's view context completes _launchMetricSentTask and becomes the
        /// launch metric's context instead of a separate view.
        /// </summary>
        private void FireFolderSelectedMetrics(MailFolderBase e)
        {
            if (e != null && _lastIdFolderChange != e.Id)
            {
                var viewContext = e.Type.GetEnumAttribute<BusinessMetricParamValuesAttribute>();
                if (viewContext != null)
                {
                    if (_launchMetricSentTask.Task.Status == TaskStatus.RanToCompletion)
                    {
                        BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail,
                           viewContext.PageName, viewContext.ViewContext, viewContext.MailKey);
                    }
                    else
                    {
                        _launchMetricSentTask.TrySetResult(viewContext.ViewContext);
                    }
                }
            }
        }

        /// <summary>
        /// updateTree selects the folder of this type in the tree; updateTabs moves the tab to
        /// match. The SelectedTab setter passes (true, false), which fires the tab metric. Calls
        /// with updateTree false fire the folder metric. When exactly one flag is set, the ad
        /// refresher gets an action trigger. Search and invalid types only set the mode.
        /// </summary>
        public void SwitchToFolderByType(MailFolderType folderType, bool updateTree = true, bool updateTabs = true)
        {
            void action() // local method instead of anonymous
            {
                if (!preventSwitchFolderReentrency)
                {
                    preventSwitchFolderReentrency = true;

                    try
                    {
                        CloseFilePreview();
                        UpdateModeProperty(folderType);


                        if (updateTree && !updateTabs)
                        {
                            FireTabSelectedMetrics();
                        }

                        if (MailFolderType.SearchFakeFolderType != folderType && MailFolderType.InvalidType != folderType)
                        {
                            if (!updateTree && updateTabs)
                            {
                                FireFolderSelectedMetrics(SelectedFolder);
                            }

                            if (updateTree != updateTabs)
                            {
                                _adRefresher?.ActionTrigger();
                            }

                            GlobalEventHandler.Instance.GetEvent<MailboxTabChangedEvent>().Publish((int)folderType);

                            if (updateTree)
                            {
                                var folder = EmailModel.Instance.AllMailFolders.GetFolder(folderType);
                                if (folder != null)
                                {
                                    this.SetSelectedFolder(folder, true, true);
                                    GlobalEventHandler.Instance.GetEvent<FolderSelectionChangedEvent>().Publish(folder);
                                }
                            }

                            if (SelectedFolder != null)
                            {
                                SetFocusOnMailListUpdate = true;
                                JwsSupport.Instance.MessageCache.ActiveFolderFilter = SelectedFolder.Filter;
                                JwsSupport.Instance.MessageCache.ActiveFolderId = SelectedFolder.Id;
                                EmailModel.Instance.CurrentFolder = SelectedFolder.Path;
                                ApplyAppropriateFolderFilter(SelectedFolder);
                            }
                        }

                        if (updateTabs)
                        {
                            var folderTabIndex = _folderTypesWithTabs.IndexOf(folderType);
                            if (folderTabIndex < 0)
                            {
                                folderTabIndex = _folderTypesWithTabs.IndexOf(MailFolderType.Other);
                            }

                            if (folderTabIndex != SelectedTabIndex)
                            {
                                if (folderTabIndex >= 0)
                                    SelectedTabIndex = folderTabIndex;
                                else if (_folderTypesWithTabs.Count <= SelectedTabIndex)
                                    SelectedTabIndex = 0;
                            }
                        }

                        // Focus goes to the list only if it has rows and no focus is already
                        // pending for the next list reset.
                        if (MailList?.IsEmpty == false && !SetFocusOnMailListUpdate && !InFocus)
                        {
                            InFocus = true;
                        }
                    }
                    finally
                    {
                        preventSwitchFolderReentrency = false;
                    }
                }
            };

            if (Thread.CurrentThread == Application.Current?.Dispatcher?.Thread)
            {
                // already on the UI thread, so just execute directly
                action();
            }
            else
            {
                new Action(action).StartOnUiThread();
            }
        }

        /// <summary>
        /// A change in the current folder's total can move it between empty and not empty.
        /// </summary>
        private void OnCurrentFolderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(MailFolderBase.TotalMessageCount))
            {
                RefreshShowBannerState();
            }
        }

        /// <summary>
        /// The New and Old folders work out emptiness from the new-mail count, so a change to it
        /// refreshes the banner there.
        /// </summary>
        private void OnEmailModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(EmailModel.NewEmailCount))
            {
                if (SelectedFolder?.Type == MailFolderType.New || SelectedFolder?.Type == MailFolderType.Old)
                {
                    RefreshShowBannerState();
                }
            }
        }

        private bool ShouldHandlerFolderCreatedEvent(MailFolderBase folder)
        {
            return _requestedCreateFolderAction;
        }

        /// <summary>
        /// An eTab needs both teaser text and a content URL. Each color falls back to its
        /// counterpart in the other state, then to an empty string, which restores the default
        /// brushes. ETabReady is set last, after the URL and colors.
        /// </summary>
        private void _popups_ETabRequested(object sender, ETabRequestedEventArgs e)
        {
            var etabContent = e.Config?.Teaser?.Text;
            if (string.IsNullOrEmpty(etabContent))
            {
                return;
            }

            var etabUrl = e.Config?.Content?.Url;
            if (string.IsNullOrEmpty(etabUrl))
            {
                return;
            }

            ETabLabel = etabContent;
            _eTabBaseUrl = etabUrl;
            ETabUrl = _eTabBaseUrl.ApplyCacheBuster();
            ETabTextColor = e.Config.Teaser.TextColor ?? e.Config.Teaser.TextColorSelected ?? string.Empty;
            ETabTextSelectedColor = e.Config.Teaser.TextColorSelected ?? e.Config.Teaser.TextColor ?? string.Empty;
            ETabFillColor = e.Config.Teaser.BackgroundColor ?? e.Config.Teaser.BackgroundColorSelected ?? string.Empty;
            ETabFillSelectedColor = e.Config.Teaser.BackgroundColorSelected ?? e.Config.Teaser.BackgroundColor ?? string.Empty;
            ETabReady = true;
        }

        /// <summary>
        /// For every message open from this list, asks the list control for its current index and
        /// navigation flags and publishes them, so reading windows can update previous and next
        /// after the list changes.
        /// </summary>
        public void RefreshMessagesIndexes()
        {
            foreach (var messageId in RegisteredMessageIds.Keys)
            {
                if (LocateMessageInViewAction != null)
                {
                    var messageIndex = LocateMessageInViewAction(messageId, out var canPrevious, out var canNext);
                    GlobalEventHandler.Instance.GetEvent<MessageIndexChangedEvent>().Publish(new MessageIndexChangedEventArgs()
                    {
                        MessageId = messageId,
                        PublisherId = ViewModelId,
                        Index = messageIndex,
                        CanGoPrevious = canPrevious,
                        CanGoNext = canNext
                    });
                }
            }
        }

        /// <summary>
        /// Moves DataChangeTimeout 250 ms ahead, so SelectedIndex ignores sets made during a burst
        /// of cache updates. HasMessages and CanDeleteAll are raised only when they change.
        /// </summary>
        private void InboxDataList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var now = DateTime.Now;
            DataChangeTimeout = now.AddMilliseconds(AutoCompleteStartDelay);

            if (lastNotifiedHasMessages != HasMessages)
            {
                lastNotifiedHasMessages = HasMessages;
                OnPropertyChanged(() => HasMessages);
            }

            if (lastCanDeleteAll != CanDeleteAll)
            {
                lastCanDeleteAll = CanDeleteAll;
                OnPropertyChanged(() => CanDeleteAll);
            }
        }

        #region command callbacks

        /// <summary>
        /// Drafts still being saved are left out; the rest go in one send call.
        /// </summary>
        private void SendAllDrafts()
        {
            var drafts = EmailList.CopyToList().Where(e => !e.IsSaving);
            if (drafts.Any())
            {
                EmailModel.Instance.SendDraftMessages(SendDraftCallback, drafts.Select(e => e.uid).ToArray());
            }
        }

        private void SendDraft()
        {
            if (HasSelectedRow && !SelectedRows[0].IsSaving)
            {
                EmailModel.Instance.SendDraftMessages(SendDraftCallback, SelectedRows[0].uid);
            }
        }

        private bool CanSendDraft()
        {
            return HasSelectedRow && SelectedRows[0].CanBeSent;
        }

        private void SendDraftCallback(bool success, string errorMessage)
        {
            if (!success)
            {
                DialogHandler.ShowMessage(Properties.Resources.Error, errorMessage, MessageBoxButton.OK, 
                    MessageBoxImage.Hand);
            }
        }

        private void RestoreDeletedMail()
        {
            if (HasSelectedRow)
            {
                PreserveListSelectionAfterAction(() =>
                {
                    EmailModel.Instance.RestoreDeletedMessages(SelectedRows[0].Folder, SelectedRows.Select(r => r.uid));
                });
            }
        }

        /// <summary>
        /// If the action clears the selection, the same index is selected again, clamped to the
        /// last row. Example: row 9 of 10 is deleted and 9 rows remain, so the index becomes min(9,
        /// 8) = 8. An emptied list gives -1. With preserveSelectionVisibility the list also takes
        /// focus.
        /// </summary>
        public void PreserveListSelectionAfterAction(Action action, bool preserveSelectionVisibility = true)
        {
            if (action != null)
            {
                var originalIndex = SelectedIndex;
                action();

                if (SelectedIndex < 0)
                {
                    SelectedIndex = Math.Min(originalIndex, MailList.Cast<object>().Count() - 1);
                }
            }

            if (preserveSelectionVisibility)
            {
                InFocus = true;
            }
        }

        /// <summary>
        /// Casts the tab enum to the folder type, which relies on the two enums sharing numeric
        /// values; FireTabSelectedMetrics compares them the same way.
        /// </summary>
        public bool IsMailTabAFolderType(MailTabType mailTabType)
        {
            return _folderTypesWithTabs.Contains((MailFolderType)mailTabType);
        }

        /// <summary>
        /// Clears the suggestions before parsing, so a blank reply or a failed parse leaves the
        /// list empty. The key of each result is added; exceptions are logged.
        /// </summary>
        public bool SearchSuggestionCallback(StreamOrString responseJson, object context)
        {
            var result = false;
            var serializer = new JavaScriptSerializer();
            try
            {
                _searchSuggestions.Clear();
                var response = responseJson.GetString();

                if (!string.IsNullOrWhiteSpace(response))
                {
                    var suggestions = serializer.SafeDeserialize<SearchSuggestionsGossipWrapper>(response);

                    if (suggestions != null)
                    {
                        foreach (var suggestion in suggestions.gossip.results)
                        {
                            _searchSuggestions.Add(suggestion.key);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Exception while processing search suggestions data from server.");
            }

            return result;
        }

        /// <summary>
        /// Each keystroke cancels the previous pending delay, so only text left unchanged for 250
        /// ms reaches the server. Text equal to the chosen suggestion sends no request.
        /// </summary>
        private void UpdateSearchSuggesstionList(string userInput)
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
                        await Task.Delay(AutoCompleteStartDelay, webSearchToken);
                        SearchHandler.GetSearchSuggestionsFromServer(userInput, SearchSuggestionCallback, SearchHandler.SearchInvocationType.InboxSearchField);
                    });
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Exception while doing UpdateSearchSuggesstionList.");
                }
            }
        }

        /// <summary>
        /// A forced refresh of the New folder hides read messages even if they were opened (see
        /// IsNewFilter). The flag is reset in finally, so an exception cannot leave it on.
        /// </summary>
        public void Refresh(bool force)
        {
            if (force && SelectedFolder != null && SelectedFolder.Type == MailFolderType.New)
            {
                _ignoreOpenedMailsInRefresh = true;
                try
                {
                    MailList.Refresh();
                }
                finally
                {
                    _ignoreOpenedMailsInRefresh = false;
                }
            }
            else
            {
                MailList.Refresh();
            }
        }

        private void ShowFolderList()
        {
            SetMailFoldersVisible?.Invoke(true);
        }

        /// <summary>
        /// Once search results reach 12 items, sends the results-page metric and clears the gate,
        /// so it goes out once per arming.
        /// </summary>
        private void SearchResults_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            new Action(() =>
            {
                if (fireSearchMetricIfEligible
                        && EmailModel.Instance.SearchResults != null
                        && EmailModel.Instance.SearchResults.Count >= 12)
                {
                    BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail,
                    "Manage Mail{0}: Search Tab - search results page", "msgList_srp", "", EmailSearchKeyword);
                    fireSearchMetricIfEligible = false;
                }
            }).StartOnUiThread();
        }

        /// <summary>
        /// Fires when the tab is not a folder tab, when the selected folder's type differs from the
        /// tab, or when forced. Before the launch metric is sent it is skipped, unless no
        /// application is running. Tabs with a metric attribute use it; others send
        /// Mailbox_Tab_&lt;name&gt;. For the Etab this includes the URL without its query, its ncid
        /// value and the label, with empty strings when the URL does not parse.
        /// </summary>
        private void FireTabSelectedMetrics(bool forceReload = false)
        {
            if (!IsMailTabAFolderType(SelectedTab)
                || SelectedFolder == null || (int)SelectedFolder.Type != (int)SelectedTab || forceReload)
            {
                if (_launchMetricSentTask.Task.Status == TaskStatus.RanToCompletion || Application.Current == null)
                {
                    var viewCounter = SelectedTab.GetEnumAttribute<BusinessMetricParamValuesAttribute>();
                    if (viewCounter != null)
                    {
                        BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail,
                           viewCounter.PageName, viewCounter.ViewContext, viewCounter.MailKey);
                    }
                    else
                    {
                        var viewName = "Mailbox_Tab_" + SelectedTab.ToString();
                        Dictionary<string, string> data = new Dictionary<string, string>();
                        if (SelectedTab == MailTabType.Etab)
                        {
                            var etabUrl = "";
                            var etabEntryPointId = "";
                            try
                            {
                                var uri = new Uri(_eTabBaseUrl);
                                etabUrl = uri.GetLeftPart(UriPartial.Path);
                                etabEntryPointId = System.Web.HttpUtility.ParseQueryString(uri.Query).Get("ncid");
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e, "Failed to parse URL for etab view metric.");
                            }

                            data.Add("c_str1", etabUrl);
                            data.Add("c_str2", etabEntryPointId ?? "");
                            data.Add("c_str3", ETabLabel ?? "");
                        }

                        Metrics.Instance.TrackView(viewName, data);
                    }
                }

            }
        }

        /// <summary>
        /// The header ad is hidden while the empty or no-match banner shows.
        /// </summary>
        private void RefreshShowHeaderAdState()
        {
            ShowHeaderAd = !ShowBanner && HeaderAdEnabled;
        }

        /// <summary>
        /// New counts as empty when the new-mail count is zero or below. Old counts as empty when
        /// the inbox total equals the new count, because all inbox mail is then new: inbox 12 with
        /// 12 new leaves Old empty. Any other folder uses its own total. Rows in the view override
        /// all of these. NoMatches means quick find hides every row of a folder that has mail.
        /// </summary>
        private void RefreshShowBannerState()
        {
            if (SelectedFolder != null)
            {
                bool isEmpty = false;
                if (_selectedFolder.Type == MailFolderType.New)
                {
                    isEmpty = EmailModel.Instance.NewEmailCount <= 0;
                }
                else if (_selectedFolder.Type == MailFolderType.Old)
                {
                    var inboxFolder = EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders)
                        .FirstOrDefault(f => f.Type == MailFolderType.Inbox);
                    if (inboxFolder != null)
                    {
                        isEmpty = inboxFolder.TotalMessageCount == EmailModel.Instance.NewEmailCount;
                    }
                }
                else
                {
                    isEmpty = _selectedFolder.TotalMessageCount <= 0;
                }

                if (!MailList.IsEmpty)
                {
                    IsEmpty = false;
                }
                else
                {
                    IsEmpty = isEmpty;
                }

                if (HasQuickFind)
                {
                    NoMatches = !IsEmpty && MailList.IsEmpty;
                }
                else
                {
                    NoMatches = false;
                }

                RefreshShowHeaderAdState();
            }
        }

        /// <summary>
        /// A null row passes. The date range keeps start &lt;= timestamp &lt; end. Text goes
        /// through IsQuickFindMatch first; for image rows a lowercased file name can match as well.
        /// </summary>
        private bool QuickFindFilter(IMailInfo row, string lowercaseSearchable = null)
        {
            bool result = true;

            if (row != null)
            {
                if (DateFilterIsOn)
                {
                    result = FilterDateStart <= row.emailTimestamp
                             && row.emailTimestamp < FilterDateEnd;
                }                
                
                if (result && !string.IsNullOrEmpty(QuickFindCriteria))
                {
                    result = row.IsQuickFindMatch(QuickFindCriteria, _outgoingFolder, SelectedFolder?.Type.CanContainOutgoingMail() == true);
                    if (!result && lowercaseSearchable != null)
                    {
                        result = lowercaseSearchable.Contains(QuickFindCriteria.ToLower());
                    }
                }                
            }

            return result;
        }

        private bool QuickFindFilter(object item)
        {
            return QuickFindFilter(item as IMailInfo);
        }

        /// <summary>
        /// Image rows are tested on their parent message, with the attachment's searchable file
        /// name as a second place to match.
        /// </summary>
        private bool QuickFindImagesFilter(object item)
        {
            return QuickFindFilter((item as AttachedMailPart)?.email, (item as AttachedMailPart)?.searchableFileName);
        }

        /// <summary>
        /// Old means read and not flagged, narrowed further by quick find when it is active.
        /// </summary>
        private bool IsOldFilter(IMailInfo row)
        {
            bool result = true;

            if (row != null)
            {
                result = row.IsRead == true && row.IsFlagged != true
                         && (HasQuickFind ? QuickFindFilter(row) : true);
            }

            return result;
        }

        /// <summary>
        /// Hides read, unflagged messages, except those opened from this view since the folder was
        /// last filtered. Example: opening an unread message marks it read, but its uid is in
        /// openedMails, so it stays; a forced Refresh then hides it. Quick find still applies on
        /// top.
        /// </summary>
        private bool IsNewFilter(IMailInfo row)
        {
            bool result = true;
            if (row != null)
            {
                result = !(row.IsRead == true && row.IsFlagged != true &&
                         (_ignoreOpenedMailsInRefresh || !openedMails.Contains(row.uid)))
                         && (HasQuickFind ? QuickFindFilter(row) : true);
            }

            return result;
        }

        /// <summary>
        /// The handler is moved from the old view to the new one, so events of a collection no
        /// longer shown stop arriving here.
        /// </summary>
        private void InitializeMailList()
        {
            if (MailList != null)
            {
                MailList.CollectionChanged -= OnMailListChanged;
            }

            MailList = CollectionViewSource.GetDefaultView(EmailList);
            MailList.CollectionChanged += OnMailListChanged;
        }

        /// <summary>
        /// Publishes the new count first. On Reset with the selection out of range, it tries the
        /// item that was current before the folder filter, then the old index clamped to the last
        /// row, then the first row, or -1 for an empty list; otherwise it re-syncs the view's
        /// current position. Banners and open-message indexes are then refreshed, and a pending
        /// focus request runs.
        /// </summary>
        private void OnMailListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GlobalEventHandler.Instance.GetEvent<MessageListChangedEvent>().Publish(new MessageListChangedEventArgs(SelectedFolder, MailListCount));
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var selectedIndex = SelectedIndex;
                if (SelectedIndex < 0 || SelectedIndex >= MailList.Cast<object>().Count())
                {
                    if (CurrenSelectedItem != null && MailList.Contains(CurrenSelectedItem))
                    {
                        MailList.MoveCurrentTo(CurrenSelectedItem);
                        SelectedIndex = MailList.CurrentPosition;
                    }
                    else if (selectedIndex >= 0)
                    {
                        SelectedIndex = Math.Min(selectedIndex, MailList.Cast<object>().Count() - 1);
                    }
                    else
                    {
                        try
                        {
                            if (MailList.CurrentItem != null)
                            {
                                if (MailList.IsEmpty == false)
                                {
                                    MailList.MoveCurrentToFirst();
                                }
                            }

                            if (MailList.IsEmpty == false)
                            {
                                SelectedIndex = MailList.CurrentPosition >= 0 ? MailList.CurrentPosition : 0;
                            }
                            else
                            {
                                SelectedIndex = -1;
                            }
                        }
                        catch (ArgumentOutOfRangeException ar)
                        {
                            _logger.Error(ar, "Attempted to move current item that was out of range to first item. " + ar.Message);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Exception while moving current item to first");
                        }
                    }
                }
                else
                {
                    MailList.MoveCurrentToPosition(SelectedIndex);
                }

                RefreshMessagesIndexes();
                RefreshShowBannerState();
                if (MailList.Filter == null && SelectedIndex > -1 && SetFocusOnMailListUpdate)
                {
                    InFocus = true;
                    SetFocusOnMailListUpdate = false;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // On UI thread, a lost selection goes to the row now at the removed position,
                // clamped: removing index 4 leaving 4 rows gives min(4, 3) = 3.
                this.StartOnUiThread(() =>
                {
                    if (SelectedIndex == -1)
                    {
                        SelectedIndex = Math.Min(e.OldStartingIndex, MailList.Cast<object>().Count() - 1);
                    }
                    RefreshShowBannerState();
                });
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                RefreshShowBannerState();
            }

            // Logs once per folder, on the first change that brings mail.
            if (CurrentFolder?.Equals(_lastLoggedFolderLoad) == false
                && !EmailList.IsEmailListEmpty())
            {
                _lastLoggedFolderLoad = CurrentFolder;
                _logger.Warn("MailBoxV2ViewModel:OnMailListChanged has received data after the folder switch to: {0}", _lastLoggedFolderLoad?.DisplayName);
            }
        }
        #endregion

        #region Mail Context Menu Actions
        /// <summary>
        /// The create-folder flags are cleared whether or not anything moved, ending any
        /// move-to-new-folder sequence. The callback updates IsEmpty on the UI thread.
        /// </summary>
        private void MoveMessages(object destination)
        {
            if (HasSelectedRow && destination != null)
            {
                EmailModel.Instance.MoveMessages(SelectedFolder, destination, SelectedRows, (success) =>
                {
                    this.StartOnUiThread(() =>
                    {
                        IsEmpty = MailList.IsEmpty;
                    });
                });
            }

            MovingMessages = false;
            _requestedCreateFolderAction = false;
        }

        /// <summary>
        /// Starts creating a folder (a local one through the folder dialog, or a host one carrying
        /// the first selected uid). The FolderCreatedEvent then reaches SaveMessage, which saves,
        /// not moves, because MovingMessages is false.
        /// </summary>
        private void SaveToNewFolder(CreateFolderParams arg)
        {
            if (arg != null)
            {
                if (arg.IsLocal)
                {
                    CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(arg.Parent, false));
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("createFolder", HasSelectedRow ? SelectedRows[0].uid : string.Empty));
                }

                MovingMessages = false;
                _requestedCreateFolderAction = true;
            }
        }

        /// <summary>
        /// Same as SaveToNewFolder, except MovingMessages is true, so SaveMessage moves the
        /// messages into the new folder.
        /// </summary>
        private void MoveToNewFolder(CreateFolderParams arg)
        {
            if (arg != null)
            {
                if (arg.IsLocal)
                {
                    CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(arg.Parent, false));
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("createFolder", HasSelectedRow ? SelectedRows[0].uid : string.Empty));
                }

                MovingMessages = true;
                _requestedCreateFolderAction = true;
            }
        }

        private bool ConfirmDeleteAllMail()
        {
            return DialogHandler.ShowLanravexMessage(Properties.Resources.DeleteAll, Properties.Resources.DeleteAllMessagesConfirmation, null, true, true,
                Properties.Resources.DeleteAll, "", "", Properties.Resources.CancelCommand, true, null, null, false, "", false, "", null, "deleteAllMail")
                == MessageBoxEx.SelectedButton.OK;
        }

        /// <summary>
        /// Takes a snapshot of every message in the current list after confirmation and sends all
        /// their uids in one delete call for the selected folder.
        /// </summary>
        private void DeleteAllMails()
        {
            if (!this.EmailList.IsEmailListEmpty())
            {
                if (ConfirmDeleteAllMail())
                {
                    var messages = this.EmailList.CopyToList();
                    EmailModel.Instance.DeleteMessages(SelectedFolder?.Path,
                        messages.Select(r => r.uid).ToList(), true);

                    if (InFocus == false)
                    {
                        InFocus = true;
                    }
                }
            }
        }

        /// <summary>
        /// A message passed in (a row's context menu) is marked seen alone; otherwise the whole
        /// selection is. The target folder comes from the first message.
        /// </summary>
        private void IgnoreMail(object obj)
        {
            var messages = GetMessagesForOperation(obj, out var preserveSelectionVisibility)?.ToArray();

            if (messages?.Any() == true && GetMessageLocation(messages[0]) != null)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    EmailModel.Instance.MarkMessagesAsSeen(GetMessageLocation(messages[0]), messages);
                }, preserveSelectionVisibility);
            }
        }

        private void MarkNotSpam(object obj)
        {
            var messages = GetMessagesForOperation(obj, out var preserveSelectionVisibility);

            if (messages != null && messages.Count > 0)
            {
                EmailModel.Instance.ReportNotSpam(messages[0].Folder, messages.Select(r => r.uid).ToList());
            }
        }

        private void SaveMessagesLocal(object destination)
        {
            if (HasSelectedRow)
            {
                EmailModel.Instance.SaveMessagesToLocalFolder(SelectedFolder, SelectedRows, destination);
            }
        }

        /// <summary>
        /// Moving messages wins over everything; otherwise local destinations get a local save and
        /// host destinations with a path a save command. The create-folder flags are cleared at the
        /// end in every case.
        /// </summary>
        private void SaveMessage(MailFolderBase destination)
        {
            if (destination != null)
            {
                if (MovingMessages)
                {
                    MoveMessages(destination);
                }
                else if (destination.IsLocal)
                {
                    SaveMessagesLocal(destination);
                }
                else if (!string.IsNullOrWhiteSpace(destination.Path) && HasSelectedRow)
                {
                    SaveMessageCommand command = new SaveMessageCommand(destination, SelectedRows[0].Folder, null,
                        SelectedRows.Select(d => d.uid).ToArray());
                    CommandHandler.Instance.HandleCommand(command);
                }
            }

            MovingMessages = false;
            _requestedCreateFolderAction = false;
        }

        /// <summary>
        /// Downloads any attachments on the selected mails and opens them.
        /// </summary>
        /// <param name="openFiles">True to open all downloaded files.</param>
        public void DownloadAttachments(bool openFiles)
        {
            string sourceMailId = null;
            var attachments = new List<IAttachmentInfo>();
            // For each file row, the attachment is found by part id on its parent message, and the
            // first such message's id is used for the download. When opening, an attachment
            // already downloaded is opened from its path and not downloaded again; the rest
            // download to a chosen folder and open when done.
            foreach (var row in SelectedRows)
            {
                var attachmentRow = row as AttachedMailPart;
                if (attachmentRow?.email?.Attachments != null)
                {
                    if (sourceMailId == null)
                    {
                        sourceMailId = attachmentRow.email.id;
                    }
                    var attachment = attachmentRow.email.Attachments.FirstOrDefault(
                        candidate => (candidate as JwsAttachment)?.partId == attachmentRow.partId);
                    if (attachment != null && openFiles)
                    {
                        var download = CombinedDownload.AttachmentDownload(attachment);
                        if (!string.IsNullOrEmpty(download?.NameOrPath))
                        {
                            FileUtility.OpenFile(download.NameOrPath);
                            attachment = null;
                        }
                    }
                    if (attachment != null)
                    {
                        attachments.Add(attachment);
                    }
                }
            }
            if (attachments.Any())
            {
                FileTransferHandler.Instance.SelectFolderAndDownloadMailAttachments(sourceMailId, attachments, FileTransferHandler.DefaultDownloadFolder,
                                                                                    (fileName) =>
                                                                                    {
                                                                                        if (openFiles && !string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                                                                                        {
                                                                                            FileUtility.OpenFile(fileName);
                                                                                        }
                                                                                    });
            }
        }

        private void EditMailItem(IMailInfo selectedItem)
        {
            if (selectedItem != null && !selectedItem.IsSaving)
            {
                EmailModel.Instance.EditDraft(selectedItem.uid, selectedItem.Folder);
            }
        }

        private void EditMail()
        {
            if (HasSelectedRow)
            {
                if (EmailList.HasValue(SelectedRows[0]))
                {
                    EditMailItem(SelectedRows[0]);
                }
            }
        }

        /// <summary>
        /// The Drafts folder opens the editor; every other folder opens the reader.
        /// </summary>
        private void FolderActionMail()
        {
            if (JwsSupport.Instance.DRAFTS_FOLDER == SelectedFolder.Id)
            {
                EditMail();
            }
            else
            {
                ReadMail();
            }
        }

        /// <summary>
        /// Without a locate delegate, both navigation flags stay true and the index is -1. The uid
        /// is recorded in openedMails, so the New filter keeps the row, and registered, so index
        /// updates reach the reader.
        /// </summary>
        private void ReadMailItem(IMailInfo selectedRow)
        {
            if (HasSelectedRow && selectedRow != null && ShouldOpenMessage(selectedRow))
            {
                bool canGoNext = true;
                bool canGoPrevious = true;
                int messageIndex = -1;
                if (LocateMessageInViewAction != null)
                {
                    messageIndex = LocateMessageInViewAction(selectedRow.uid, out canGoPrevious, out canGoNext);
                }

                CommandHandler.Instance.HandleCommand(new CommandData("openMail"), new OpenMailParameters
                {
                    ListNavigationRequestHandlerId = ViewModelId,
                    CurrentFolder = MessageLocation,
                    Folders = MailFolders,
                    MailHeader = selectedRow,
                    CanGoPrevious = canGoPrevious,
                    CanGoNext = canGoNext,
                    Index = messageIndex,
                    MessageCount = MailListCount
                });
                openedMails.Add(selectedRow.uid);

                RegisterMessageId(selectedRow.uid);
            }
        }

        /// <summary>
        /// Drafts found in search results open in the editor rather than the reader.
        /// </summary>
        private void ReadMail()
        {
            if (SelectedRows == null || SelectedRows.Count <= 0)
            {
                _logger.Error("SelectedRows is null while doing readmail.");
                return;
            }

            if (IsDraftSelectedInSearchResults)
            {
                EditMail();
            }
            else
            {
                ReadMailItem(SelectedRows[0]);
            }
        }

        private void MarkMailUnread(object obj)
        {
            var messages = GetMessagesForOperation(obj, out var preserveSelectionVisibility)?.ToArray();

            if (messages?.Any() == true && GetMessageLocation(messages[0]) != null)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    EmailModel.Instance.MarkMessagesAsUnseen(GetMessageLocation(messages[0]), messages);
                }, preserveSelectionVisibility);
            }
        }

        /// <summary>
        /// In search results each message carries its own folder path, so a temporary folder object
        /// is built from it; other modes use the selected folder.
        /// </summary>
        private MailFolderBase GetMessageLocation(IMailInfo mailInfo)
        {
            MailFolderBase location = null;
            if (Mode == MailboxActionType.SearchResults && mailInfo != null)
            {
                location = new MailFolderBase(mailInfo.Folder, "");
            }
            else
            {
                location = SelectedFolder;
            }

            return location;
        }
        /// <summary>
        /// The request goes through SwitchFolderRequest, which OnSwitchFolderRequested handles on
        /// the UI thread.
        /// </summary>
        private void OpenSpamFolder()
        {
            var f = MailFolders.SelectManyNested(fold => fold.SubFolders).FirstOrDefault(fold => fold.Type == MailFolderType.Spam);
            var isSearch = Mode == MailboxActionType.SearchResults;
            var spamFolderParam = new SwitchFolderParam(f, isSearch);
            GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Publish(spamFolderParam);
        }

        private void SpamControls()
        {
            CommandHandler.Instance.HandleCommand("ShowSpamSettings", null);
        }

        private void OpenDeletedFolder()
        {
            var f = MailFolders.SelectManyNested(fold => fold.SubFolders).FirstOrDefault(fold => fold.Type == MailFolderType.Deleted);
            var isSearch = Mode == MailboxActionType.SearchResults;
            var deletedFolderParam = new SwitchFolderParam(f, isSearch);
            GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Publish(deletedFolderParam);
        }

        public void DeleteMail(IEnumerable<IMailInfo> deletedRows)
        {
            DeleteMail(deletedRows, true);
        }

        /// <summary>
        /// Search results can mix folders, so rows are grouped by folder and deleted with one call
        /// per folder; rows with a blank folder are skipped. Other modes delete from the selected
        /// folder path.
        /// </summary>
        private void DeleteMail(IEnumerable<IMailInfo> deletedRows, bool preserveSelectionVisibility)
        {
            if (deletedRows != null && deletedRows.Any())
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    if (Mode == MailboxActionType.SearchResults)
                    {
                        foreach (var r in deletedRows.GroupBy(f => f.Folder))
                        {
                            if (!string.IsNullOrWhiteSpace(r.Key))
                            {
                                EmailModel.Instance.DeleteMessages(r.Key, r.Select(e => e.uid).ToList(), true);
                            }
                        }
                    }
                    else if (SelectedFolder != null && !string.IsNullOrWhiteSpace(SelectedFolder.Path))
                    {
                        EmailModel.Instance.DeleteMessages(SelectedFolder.Path, deletedRows.Select(r => r.uid), true);
                    }
                }, preserveSelectionVisibility);
            }
        }

        /// <summary>
        /// A message passed in gets only that message, and the selection is not brought back into
        /// view. A null argument uses the selection. A non-null object that is not a message yields
        /// null.
        /// </summary>
        private List<IMailInfo> GetMessagesForOperation(object obj, out bool preserveSelectionVisibility)
        {
            preserveSelectionVisibility = true;
            List<IMailInfo> messages = null;
            if (obj != null)
            {
                if (obj is IMailInfo message)
                {
                    messages = new List<IMailInfo>() { message };
                    preserveSelectionVisibility = false;
                }
            }
            else if (HasSelectedRow)
            {
                messages = SelectedRows.ToList();
            }

            return messages;
        }

        /// <summary>
        /// After confirmation, rows still saving are left out. The rest are removed from the list
        /// first, so they vanish at once, and then deleted on the server.
        /// </summary>
        private void DeleteMails(object obj = null)
        {
            List<IMailInfo> messages;
            messages = GetMessagesForOperation(obj, out var preserveSelectionVisibility);
            if (messages != null && messages.Count > 0)
            {
                if (ConfirmDeleteMail(messages.Count))
                {
                    var unsubmittedMessages = messages.Where(e => !e.IsSaving).ToList();
                    if (!unsubmittedMessages.Any())
                    {
                        return;
                    }

                    foreach (var mail in unsubmittedMessages)
                    {
                        this.EmailList.RemoveValue(mail);
                    }

                    this.DeleteMail(unsubmittedMessages, preserveSelectionVisibility);
                }
            }
        }

        /// <summary>
        /// No dialog when the confirm-delete setting is off and at most 50 messages are deleted; 51
        /// or more always ask.
        /// </summary>
        public bool ConfirmDeleteMail(int deleteMailCount)
        {            
            return (!MailSettings.Instance.ConfirmDelete && deleteMailCount <= 50) || DialogHandler.ShowDeleteSelectedMailsConfirmation(deleteMailCount);
        }

        private void ReportSpam(object obj)
        {
            var messages = this.GetMessagesForOperation(obj, out var preserveSelectionVisibility);

            if (messages != null && messages.Count > 0)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    EmailModel.Instance.ReportSpam(messages[0].Folder, messages.Select(r => r.uid));
                }, preserveSelectionVisibility);
            }
        }

        private void BlockSender()
        {
            if (HasSelectedRow)
            {
                MailSettings.Instance.AppendAddressToBlockedAddresses(SelectedRows[0].senderEmail, true);
            }
        }

        private void Reply()
        {
            if (HasSelectedRow)
            {
                EmailModel.ForwardOrReplyEmail(ComposeMailOption.Reply, SelectedRows[0] as IReadMailInfo);
            }
        }

        private void Forward()
        {
            if (HasSelectedRow)
            {
                EmailModel.ForwardOrReplyEmail(ComposeMailOption.Forward, SelectedRows[0] as IReadMailInfo);
            }
        }

        private void ReplyAll()
        {
            if (HasSelectedRow)
            {
                EmailModel.ForwardOrReplyEmail(ComposeMailOption.ReplyAll, SelectedRows[0] as IReadMailInfo);
            }
        }

        private void AddSenderToAddressBook()
        {
            if (HasSelectedRow)
            {
                string senderName = SelectedRows[0].senderName;
                string senderAddressFirstEmail = SelectedRows[0].senderEmail;
                if (SelectedRows[0].IsOutgoing)
                {
                    senderAddressFirstEmail = SelectedRows[0].To;
                    senderName = (SelectedRows[0] as JwsMessageData)?.toName;
                }

                EmailModel.NewAddressContactFromMailInfo(senderAddressFirstEmail, senderName, true);
            }
        }
        #endregion

        /// <summary>
        /// Loads a new empty-folder ad only while the banner shows and ads are allowed, counts the
        /// empty-folder event, and raises ShowBanner in every case.
        /// </summary>
        private void UpdateShowBannerAndRefreshAd()
        {
            if (this.ShowBanner)
            {
                if (this.ShowAd)
                {
                    this.AdUrl = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(new AdUrlBuilder(QuavaVex.Properties.Resources.Ad_MailList_EmptyFolder_Params).ToString(),
                        BusinessMetricType.Mail).ApplyCacheBuster();
                }
                Metrics.Instance.TrackEvent("Mail_Empty_Folder", null);
            }

            this.OnPropertyChanged(() => this.ShowBanner);
        }

        /// <summary>
        /// Only unknown senders with embedded images are checked; if the warning setting is on and
        /// the dialog is not accepted, the message stays closed.
        /// </summary>
        private bool ShouldOpenMessage(IMailInfo selectedMail)
        {
            bool result = true;
            if (!selectedMail.IsKnown)
            {
                if (selectedMail.AttachmentType == AttachmentType.EmbeddedImages
                || selectedMail.AttachmentType == AttachmentType.EmbeddedImagesAndFiles)
                {
                    if (MailSettings.Instance.WarnBeforeEmailWithPictures)
                    {
                        NeighborhoodWatch warningPopup = new NeighborhoodWatch();
                        if (warningPopup.ShowDialog() != true)
                        {
                            result = false;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Clears existing filters and re-hooks the folder change listener; removing before adding
        /// keeps it from being attached twice. A null folder empties the list. UpdateQuickFind then
        /// reinstalls whatever filter is active.
        /// </summary>
        void ApplyFilterToFolderByDisplayType(MailFolderBase folder, JwsSupport.MailViewType viewType)
        {
            if (folder != null)
            {
                if (this.MailList.Filter != null)
                {
                    this.MailList.Filter = null;

                    if (MailListImages != null)
                    {
                        MailListImages.Filter = null;
                    }

                    folder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                    folder.PropertyChanged += OnCurrentFolderPropertyChanged;
                }
            }
            else
            {
                MailList.Filter = null;
                if (this.MailListImages != null)
                {
                    MailListImages.Filter = null;
                }

                this.IsEmpty = true;
            }

            UpdateQuickFind();
        }

        /// <summary>
        /// Define what should be displayed in this view
        /// </summary>
        private void ApplyAppropriateFolderFilter(MailFolderBase folder)
        {
            // After Dispose nothing runs. The current item is kept for OnMailListChanged to
            // reselect. Clearing QuickFindCriteria runs UpdateQuickFind only if the text was not
            // empty, and openedMails starts over for the new folder.
            _logger.Warn("MailListViewModel navigating to {0}.", folder?.DisplayName ?? "[unknown]");

            if (_disposed)
            {
                return;
            }

            if (folder != null)
            {
                JwsSupport.Instance.MessageCache.ActiveFolderFilter = folder.Filter;
                JwsSupport.Instance.MessageCache.ActiveFolderId = folder.Id;
            }

            this.CurrenSelectedItem = MailList.CurrentItem;
            this.QuickFindCriteria = string.Empty;

            _outgoingFolder = folder?.IsOutgoing ?? false;
            openedMails.Clear();
            ApplyFilterToFolderByDisplayType(folder, JwsSupport.CurrentMailViewType);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Sets _disposed first, so later folder filters stop, then detaches model and folder
        /// listeners and disposes the ad refresher.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;
                if (folderChangeCancellation != null)
                {
                    folderChangeCancellation.Dispose();
                }

                EmailModel.Instance.PropertyChanged -= OnEmailModelPropertyChanged;
                if (SelectedFolder != null)
                {
                    SelectedFolder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                }

                _adRefresher?.Dispose();
                _adRefresher = null;
            }
        }

        private bool ShouldHandleNavigationRequest(EmailListNavigationRequest request)
        {
            return request != null && request.HandlerId == ViewModelId;
        }

        /// <summary>
        /// Drops the current message's registration, asks the list control to move, and, if a
        /// message should open, publishes it with its navigation flags to the requesting window and
        /// registers it.
        /// </summary>
        private void NavigateToMessage(EmailListNavigationRequest request)
        {
            if (NavigateListAction != null && request != null)
            {
                UnregisterMessageId(request.CurrentMessageId);

                bool canGoNext;
                bool canGoPrevious;
                int index;
                var mailInfo = NavigateListAction(request, out canGoPrevious, out canGoNext, out index);
                if (mailInfo != null && request.OpenMail && ShouldOpenMessage(mailInfo))
                {
                    openedMails.Add(mailInfo.uid);
                    GlobalEventHandler.Instance.GetEvent<MessageSelectedEvent>().Publish(new MessageSelectedEventArgs(request.RequestorId, mailInfo, canGoPrevious, canGoNext, index));
                    RegisterMessageId(mailInfo.uid);
                }
            }
        }

        /// <summary>
        /// An unknown id does nothing; a count that reaches zero removes the key.
        /// </summary>
        private void UnregisterMessageId(string messageId)
        {
            if (RegisteredMessageIds.ContainsKey(messageId))
            {
                RegisteredMessageIds[messageId]--;
                if (RegisteredMessageIds[messageId] <= 0)
                {
                    RegisteredMessageIds.Remove(messageId);
                }
            }
        }

        /// <summary>
        /// Counts repeats, so a message opened twice needs two unregistrations.
        /// </summary>
        private void RegisterMessageId(string uid)
        {
            if (!RegisteredMessageIds.ContainsKey(uid))
            {
                RegisteredMessageIds[uid] = 1;
            }
            else
            {
                RegisteredMessageIds[uid]++;
            }
        }

        /// <summary>
        /// Also saves the choice as a preference, which DetailMailboxInit reads when a mailbox
        /// opens.
        /// </summary>
        private void SetFolderListVisibility(bool visible)
        {
            FolderListVisible = visible;
            MailFoldersHidden = !visible;
            PrefsHandler.ShowMailFolderList = visible;
        }

        /// <summary>
        /// Folders with Create, CreateAndSave or Full permission accept new subfolders.
        /// </summary>
        private bool CanCreateFolder()
        {
            switch (FolderEditPermission)
            {
                case (FolderEditPermissionEnum.Create):
                case (FolderEditPermissionEnum.CreateAndSave):
                case (FolderEditPermissionEnum.Full):
                    return true;
            }
            return false;
        }

        private void CreateFolder()
        {
            CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(SelectedFolder, false));
        }

        private bool CanMoveFolder()
        {
            return FolderEditPermission == FolderEditPermissionEnum.Full;
        }

        private void MoveFolder()
        {
            CommandHandler.Instance.HandleCommand(new CommandData("comingSoon"));
        }

        /// <summary>
        /// Rename and delete need DeleteAndRename or Full permission, and never apply to the
        /// built-in local folders.
        /// </summary>
        private bool CanRenameFolder()
        {
            switch (FolderEditPermission)
            {
                case (FolderEditPermissionEnum.DeleteAndRename):
                case (FolderEditPermissionEnum.Full):
                    return !IsBuiltInLocalFolderSelected;
            }
            return false;
        }

        private void RenameFolder()
        {
            CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(SelectedFolder, true));
        }

        private bool CanDeleteFolder()
        {
            switch (FolderEditPermission)
            {
                case (FolderEditPermissionEnum.DeleteAndRename):
                case (FolderEditPermissionEnum.Full):
                    return !IsBuiltInLocalFolderSelected;
            }
            return false;
        }

        /// <summary>
        /// A folder with messages is refused with a notice; an empty one is deleted after
        /// confirmation, and failures are shown from the callback.
        /// </summary>
        private void DeleteFolder()
        {
            var prompt = Properties.Resources.DeleteFolderJwsConfirmationPrompt;
            if (0 < SelectedFolder.TotalMessageCount)
            {
                DialogHandler.ShowLanravexMessage(Properties.Resources.Delete, Properties.Resources.UnableToDeleteNotEmpty, null, false, true,
                    "", "", "", "", false, null, null, false, "", false, "", null, "");
                return;
            }

            if (DialogHandler.ShowLanravexMessage(Properties.Resources.Delete, prompt, "", false, true,
                    "", "", "", "", false, null, null, false, "", false, "", null, "") == MessageBoxEx.SelectedButton.OK)
            {
                EmailModel.Instance.DeleteFolder(SelectedFolder, (success, errorMessage) =>
                {
                    if (!success)
                    {
                        DialogHandler.ShowMessage(Properties.Resources.Error, errorMessage, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                });
            }
        }

        /// <summary>
        /// Defaults the selection to the New folder once folders exist. Once a folder is selected
        /// it unsubscribes itself and publishes the selection, so later collection changes do not
        /// move it.
        /// </summary>
        public void FolderCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (0 < EmailModel.Instance.AllMailFolders.GetCount())
            {
                if (SelectedFolder == null)
                {
                    SelectedFolder = EmailModel.Instance.AllMailFolders.GetFolder(MailFolderType.New);
                }

                if (SelectedFolder != null)
                {
                    EmailModel.Instance.AllMailFolders.CollectionChanged -= FolderCollectionChanged;
                    GlobalEventHandler.Instance.GetEvent<FolderSelectionChangedEvent>().Publish(SelectedFolder);
                }
            }
        }

        public void UnsubscribeDetailMaibBoxEvents()
        {
            if (mailBoxSubscriptionToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Unsubscribe(mailBoxSubscriptionToken);
            }

            if (folderSubscriptionToken != null)
            {
                GlobalEventHandler.Instance.GetEvent<FolderListChangedEvent>().Unsubscribe(folderSubscriptionToken);
            }
        }

        /// <summary>
        /// File rows open the preview, drafts open the editor, and other mail opens the reader.
        /// </summary>
        public void LaunchItem(object row)
        {
            if (row is IMailInfo mail)
            {
                if (row is AttachedMailPart fileRow)
                {
                    this.PreviewAttachment = fileRow;
                }
                else if (Mode != MailboxActionType.Drafts)
                {
                    this.ReadMailItem(mail);
                }
                else
                {
                    this.EditMailItem(mail);
                }
            }
        }

        /// <summary>
        /// Waits up to 1000 ms for the first folder's view context. If none arrives, msgLst_newMail
        /// is used. Then the launch view is sent once, with that context.
        /// </summary>
        private async void FireLaunchMetric()
        {
            if (_launchMetricSentTask.Task.Status != TaskStatus.RanToCompletion)
            {
                using (var timeoutCancellationTokenSource = new CancellationTokenSource())
                {
                    try
                    {
                        var completedTask = await Task.WhenAny(
                            _launchMetricSentTask.Task,
                            Task.Delay(MinProgressIndicatorShowTime, timeoutCancellationTokenSource.Token));

                        if (completedTask == _launchMetricSentTask.Task)
                        {
                            timeoutCancellationTokenSource.Cancel();
                        }
                        else
                        {
                            _launchMetricSentTask.TrySetResult("msgLst_newMail");
                        }
                    }
                    
                    catch (Exception e)
                    {
                        _logger.Warn(e, "Exception while doing websignout.");
                    }
                }

                BusinessMetrics.Instance.TrackView(BusinessMetricType.Mail, 
                    "Launch Mail{0}", _launchMetricSentTask.Task.Result, "", "", PageType.Home, PreviewPane.None);
            }
        }

        #region Drag and Drop

        /// <summary>
        /// Mail can be dropped on a different folder whose type accepts mail from the source type.
        /// </summary>
        private bool CanAcceptDraggedMail(DraggedEmail draggedEmail, MailFolderBase destination)
        {
            return destination != null && draggedEmail != null
                && draggedEmail.IsValid && destination != draggedEmail.SourceFolder
                && destination.Type.IsCompatibleDropTargetFor(draggedEmail.SourceFolder.Type);
        }

        /// <summary>
        /// Only a local personal folder can move, and only into a local folder that is not itself,
        /// not its current parent and not one of its own descendants.
        /// </summary>
        private bool CanAcceptDraggedFolder(MailFolderBase mailFolder, MailFolderBase destination)
        {
            if (destination != null && mailFolder != null
                && destination.IsLocal 
                && mailFolder.Type == MailFolderType.LocalPersonal
                && mailFolder != destination && mailFolder.Parent != destination)
            {
                return !mailFolder.SubFolders.SelectManyNested(f => f.SubFolders).Contains(destination);
            }

            return false;
        }

        public void DragOver(IDropInfo dropInfo)
        {
            var destination = dropInfo.TargetItem as MailFolderBase;
            if (CanAcceptDraggedMail(dropInfo.Data as DraggedEmail, destination)
                || CanAcceptDraggedFolder(dropInfo.Data as MailFolderBase, destination))
            {
                dropInfo.Effects = DragDropEffects.Link;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A drop on the folder the mail came from does nothing. The destination type chooses the
        /// action: Deleted deletes, Spam reports, New and Old move between those views, host
        /// folders move, local folders move or save, Sent takes only mail from Deleted, and Drafts
        /// ignores the drop. Dropping a folder moves it, asks for a new name on a conflict, and
        /// selects it.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            var draggedEmail = dropInfo.Data as DraggedEmail;
            var destination = dropInfo.TargetItem as MailFolderBase;            
            if (draggedEmail != null && draggedEmail.IsValid && destination != null)
            {
                var source = draggedEmail.SourceFolder;
                if (source.Path != destination.Path || source.Type != destination.Type)
                { 
                    this.MailListViewModel.PreserveListSelectionAfterAction(() =>
                    {
                        switch (destination.Type)
                        {
                            default:
                                break;
                            case MailFolderType.Deleted:
                                EmailModel.Instance.DeleteMessages(source.Path, draggedEmail.SelectedEMail.Select(d => d.uid), true);
                                break;
                            case MailFolderType.Spam:
                                EmailModel.Instance.ReportSpam(source.Path, draggedEmail.SelectedEMail.Select(d => d.uid));
                                break;
                            case MailFolderType.New:
                                EmailModel.Instance.MoveMessagesToNewFolder(source, draggedEmail.SelectedEMail.ToArray());
                                if (CurrentFolder.Type == MailFolderType.Old)
                                {
                                    // force re-sorting / position check.
                                    this.MailListViewModel.MailList.Refresh();
                                }
                                break;
                            case MailFolderType.Old:
                                EmailModel.Instance.MoveMessagesToOldFolder(source, draggedEmail.SelectedEMail.ToArray());
                                if (CurrentFolder.Type == MailFolderType.New)
                                {
                                    // force re-sorting / position check.
                                    this.MailListViewModel.MailList.Refresh();
                                }
                                break;
                            case MailFolderType.Inbox:
                            case MailFolderType.RemotePersonal:
                            case MailFolderType.RemoteSaved:
                            case MailFolderType.SavedIMs:
                                EmailModel.Instance.MoveMessages(source, destination, draggedEmail.SelectedEMail);
                                break;
                            case MailFolderType.LocalPersonal:
                            case MailFolderType.LocalSaved:
                            case MailFolderType.LocalSent:
                            case MailFolderType.LocalRead:
                                if (source.IsLocal)
                                {
                                    EmailModel.Instance.MoveMessages(source, destination, draggedEmail.SelectedEMail);
                                }
                                else
                                {
                                    EmailModel.Instance.SaveMessagesToLocalFolder(source, draggedEmail.SelectedEMail, destination);
                                }
                                break;
                            case MailFolderType.Sent:
                                if (draggedEmail.SourceFolder.Type == MailFolderType.Deleted)
                                {
                                    EmailModel.Instance.MoveMessagesToNewFolder(source, draggedEmail.SelectedEMail.ToArray());
                                }
                                break;
                            case MailFolderType.Drafts:
                                break;
                        }
                    }, true);
                }
            }
            else if (destination != null && dropInfo.Data is MailFolderBase)
            {
                var sourceFolder = dropInfo.Data as MailFolderBase;
                EmailModel.Instance.MoveLocalFolders(destination, OnNameConflicted, new MailFolderBase[] { sourceFolder });
                SelectedFolder = sourceFolder;
            }
        }

        /// <summary>
        /// Returns true with the new name when the rename dialog is accepted; cancelling gives
        /// false with an empty name.
        /// </summary>
        private bool OnNameConflicted(MailFolderBase folder, IEnumerable<string> invalidNames, out string newName)
        {
            var retry = false;
            newName = string.Empty;
            var conflictPopup = new FavoriteNameConflict(folder.DisplayName, invalidNames);
            if (true == conflictPopup.ShowDialog())
            {
                newName = conflictPopup.NewName;
                retry = true;
            }

            return retry;
        }

        #endregion

        #region file preview
        /// <summary>
        /// Also leaves files view; CloseFilePreview only closes the preview. Both report whether a
        /// preview was open.
        /// </summary>
        public bool EndFilePreview()
        {
            bool result = PreviewAttachment != null;
            ShowFileAttachments = false;
            this.PreviewAttachment = null;
            return result;
        }

        public bool CloseFilePreview()
        {
            bool result = PreviewAttachment != null;
            this.PreviewAttachment = null;
            return result;
        }

        /// <summary>
        /// Handles the browser's ClosePreview message; other messages are ignored.
        /// </summary>
        public void CyvinixEvent(string eventMessage)
        {
            if ("ClosePreview" == eventMessage)
            {
                this.CloseFilePreview();
            }
        }
        #endregion

        /// <summary>
        /// Case-insensitive. Pictures and files load the files or images for the current folder,
        /// and leaving pictures or headers ends any preview. An unrecognized type keeps the view
        /// type but still clears quick find and reapplies the filter.
        /// </summary>
        private void SetDisplayType(string type)
        {
            var displayType = type.ToLower();
            IsPictures = displayType.CompareTo("pictures") == 0;
            switch (displayType)
            {
                case "pictures":
                    JwsSupport.CurrentMailViewType = JwsSupport.MailViewType.pictures;
                    _mailViewLabel = Properties.Resources.MailListingCategoryPictures;
                    EndFilePreview();
                    JwsSupport.Instance.MessageCache.LoadCurrentFilesOrImages(SelectedTabIndex == 5, SelectedFolder?.Type ?? MailFolderType.InvalidType);
                    break;
                case "headers":
                    JwsSupport.CurrentMailViewType = JwsSupport.MailViewType.headers;
                    _mailViewLabel = Properties.Resources.MailListingCategoryHeaders;
                    EndFilePreview();
                    ShowFileAttachments = false;
                    break;
                case "files":
                    JwsSupport.CurrentMailViewType = JwsSupport.MailViewType.files;
                    _mailViewLabel = Properties.Resources.MailListingCategoryFiles;
                    JwsSupport.Instance.MessageCache.LoadCurrentFilesOrImages(SelectedTabIndex == 5, SelectedFolder?.Type ?? MailFolderType.InvalidType);
                    ShowFileAttachments = true;
                    break;
            }

            QuickFindCriteria = string.Empty;
            ApplyFilterToFolderByDisplayType(SelectedFolder, JwsSupport.CurrentMailViewType);
            OnPropertyChanged(() => MailViewLabel);
        }

        /// <summary>
        /// Dates start from local midnight and are stored in UTC; the end is exclusive. Example for
        /// 7Days on 10 March: start 4 March 00:00, seven calendar days including today. In January,
        /// previousMonth starts on 1 December of the year before. Custom only fills local defaults
        /// and opens the picker, and CustomDateFilterDone turns them into the filter.
        /// </summary>
        private void SetDateFilter(string type)
        {
            var now = DateTime.Now;
            switch (type)
            {
                case "":
                    DateFilterTitle = Properties.Resources.MailDateFilterNotSet;
                    FilterDateStart = DateTime.MinValue;
                    FilterDateEnd = DateTime.MaxValue;
                    DateFilterIsOn = false;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "7Days":
                    DateFilterTitle = Properties.Resources.MailDateFilter7Days;
                    FilterDateStart = new DateTime(now.Year, now.Month, now.Day).Subtract(new TimeSpan(6, 0, 0, 0)).ToUniversalTime();
                    FilterDateEnd = DateTime.MaxValue;
                    DateFilterIsOn = true;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "currentMonth":
                    DateFilterTitle = Properties.Resources.MailDateFilterCurrentMonth;
                    FilterDateStart = new DateTime(now.Year, now.Month, 1).ToUniversalTime();
                    FilterDateEnd = DateTime.MaxValue;
                    DateFilterIsOn = true;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "previousMonth":
                    DateFilterTitle = Properties.Resources.MailDateFilterPreviousMonth;
                    if (now.Month > 1)
                    {
                        FilterDateStart = new DateTime(now.Year, now.Month - 1, 1).ToUniversalTime();
                    }
                    else
                    {
                        FilterDateStart = new DateTime(now.Year - 1, 12, 1).ToUniversalTime();
                    }
                    FilterDateEnd = new DateTime(now.Year, now.Month, 1).ToUniversalTime();
                    DateFilterIsOn = true;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "currentYear":
                    DateFilterTitle = Properties.Resources.MailDateFilterCurrentYear;
                    FilterDateEnd = DateTime.MaxValue;
                    FilterDateStart = new DateTime(now.Year, 1, 1).ToUniversalTime();
                    DateFilterIsOn = true;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "previousYear":
                    DateFilterTitle = Properties.Resources.MailDateFilterPreviousYear;
                    FilterDateStart = new DateTime(now.Year - 1, 1, 1).ToUniversalTime();
                    FilterDateEnd = new DateTime(now.Year, 1, 1).ToUniversalTime();
                    DateFilterIsOn = true;
                    UpdateQuickFindIfNotInSearch();
                    break;
                case "custom":
                    DateFilterTitle = Properties.Resources.MailDateFilterCustom;
                    FilterDateStart = new DateTime(now.Year, now.Month, 1);
                    FilterDateEnd = new DateTime(now.Year, now.Month, now.Day);
                    ShowCustomDateFilter = true;
                    break;
            }
        }

        /// <summary>
        /// Selecting a user closes this mailbox view.
        /// </summary>
        private void OnUserSelected(UserSelectedEventArgs eventArgs)
        {
            CloseView?.Invoke();
        }

        /// <summary>
        /// The folder is set first, so updateTree is false; whether the tab moves comes from the
        /// request.
        /// </summary>
        private void OnSwitchFolderRequested(SwitchFolderParam param)
        {
            SelectedFolder = param?.Folder;
            var folderType = SelectedFolder?.Type;
            if (folderType.HasValue)
            {
                SwitchToFolderByType(folderType.Value, false, param?.SwitchToInboxTab ?? false);
            }
        }

        /// <summary>
        /// Returns the message's index in the current view and reports whether previous and next
        /// messages exist.
        /// </summary>
        public delegate int LocateMessageInViewDelegate(string messageUid, out bool canPrevious, out bool canNext);
    }
}
