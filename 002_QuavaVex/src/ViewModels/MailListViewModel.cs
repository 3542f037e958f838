/*
 * Backs a mail list control by wrapping the current folder's messages in a WPF ICollectionView,
 * filtering them, and turning user commands into EmailModel and CommandHandler calls. The messages
 * come from the Jws message cache when JwsSupport.UseJwsApi() is true, otherwise from EmailModel.
 * A folder change enters through the CurrentFolder setter, goes to SwitchToFolder or
 * JasSwitchToFolder, then to AssignCurrentFolder and ChangeFolder, which reset filters and
 * per-folder state and start a background list request. Collection change events re-derive the
 * selection, the empty/no-match banner and the header ad state, mostly on the UI thread. Opened
 * message views talk back through global events tagged with ViewModelId, and RegisteredMessageIds
 * counts them per uid.
 */
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.ViewModels
{
    public class MailListViewModel : BindableBase, IDisposable, IModelForMailListControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("MailListViewModel");
        private static Logger logger = LogManager.GetLogger("MailListViewModel");
        /// <summary>
        /// The view supplies this through SetNavigateListAction; NavigateToMessage calls it to move
        /// to the item a request asks for and gets back the mail, whether previous and next exist,
        /// and its index.
        /// </summary>
        public delegate QuavaVex.MailInterfaces.IMailInfo NavigateListActionDelegate(QuavaVex.Events.EmailListNavigationRequest request, out bool canGoPrevious, out bool canGoNext, out int selectedIndex);
        /// <summary>
        /// Returns the view index of a uid plus the previous/next flags; RefreshMessagesIndexes and
        /// ReadMailItem call it, and both fall back to doing nothing or to defaults when it is
        /// null.
        /// </summary>
        public delegate int LocateMessageInViewDelegate(string messageUid, out bool canPrevious, out bool canNext);

        /// <summary>
        /// A per-instance GUID string; event filters compare it with HandlerId or EventHandlerId so
        /// that only this instance reacts to navigation and close events for messages it opened.
        /// </summary>
        private readonly string viewModelId = Guid.NewGuid().ToString();

        /// <summary>
        /// Token source for the background RequestEmailList task; ChangeFolder cancels and replaces
        /// it on each folder change, and Dispose disposes it.
        /// </summary>
        private CancellationTokenSource folderChangeCancellation;

        private bool canSaveLocal = true;

        /// <summary>
        /// Backing field of SelectedRows; several members read it directly, so it must be changed
        /// only through the setter to keep the derived flags in step.
        /// </summary>
        private System.Collections.Generic.IList<IMailInfo> selectedRows;

        /// <summary>
        /// Reference counts per message uid of views opened from this list; RegisterMessageId adds
        /// one, UnregisterMessageId takes one away and removes the key at zero, and ChangeFolder
        /// clears all of them.
        /// </summary>
        private readonly Dictionary<string, int> registeredMessageIds = new Dictionary<string, int>();

        private string quickFindCriteria = string.Empty;

        /// <summary>
        /// Uids opened while the current folder is shown; IsNewFilter keeps a read, unflagged
        /// message visible in the New folder while its uid is here, and both folder-change paths
        /// clear the list.
        /// </summary>
        private List<string> openedMails = new List<string>();
        /// <summary>
        /// Computed once at construction: the active account must be ad-supported, the A/B test
        /// value must parse as true, and the header ad resource must be non-empty. bool.Parse
        /// throws on any text other than true or false.
        /// </summary>
        public bool HeaderAdEnabled { get; } = QuavaVex.Models.UserAccount.Active.IsAdSupported && bool.Parse(QuavaVex.AbTest.GetShowMailListHeaderAdTest().GetValue()) && !string.IsNullOrEmpty(QuavaVex.Properties.Resources.Ad_MailList_Header);
        private QuavaVex.MailInterfaces.MailFolderBase currentFolder;

        private QuavaVex.Enums.MailboxActionType mode;

        public DateTime DataChangeTimeout { get; set; } = DateTime.MinValue;
        private bool mailFoldersHidden;

        private ICollectionView mailList;

        private int selectedIndex;

        private bool inFocus;

        private bool _canMarkAsRead;

        private bool _canMarkAsUnread;

        private bool _canRead;

        private bool _isEmpty;

        private bool _noMatches;

        private string _adUrl = string.Empty;

        private string _headerAdUrl = string.Empty;
        private bool _showHeaderAd;

        /// <summary>
        /// Raises RefreshAd, which arms _canRefreshHeaderAd; ChangeFolder and OnActivatedChanged
        /// feed it action and focus triggers.
        /// </summary>
        private AdRefresher _adRefresher;

        /// <summary>
        /// Armed by the refresher's RefreshAd event and consumed by the ShowHeaderAd setter, which
        /// builds one new URL and then clears it.
        /// </summary>
        private bool _canRefreshHeaderAd;
        /// <summary>
        /// Supplies the rn query value so each regenerated header ad URL differs from the one
        /// before.
        /// </summary>
        private Random randomGenerator = new Random();

        /// <summary>
        /// Wires every command first, then subscribes to whichever collection feeds HasMessages,
        /// then builds MailList, because InitializeMailList reads EmailList and therefore Mode and
        /// ShowFileAttachments.
        /// </summary>
        public MailListViewModel()
        {
            logger.Warn("Constructing MailListViewModel.");
            OpenAttachmentsCommand = new DelegateCommand(() => DownloadAttachments(true));
            DownloadAttachmentsCommand = new DelegateCommand(() => DownloadAttachments(false));
            ReadMailCommand = new DelegateCommand(ReadMail);
            EditMailCommand = new DelegateCommand(EditMail);
            MarkMailUnreadCommand = new DelegateCommand(MarkMailUnread);
            ReportSpamCommand = new DelegateCommand(ReportSpam);
            DeleteMailCommand = new DelegateCommand(DeleteMail);
            GetRecentlyDeletedMailCommand = new DelegateCommand(OpenDeletedFolder);
            SpamControlsCommand = new DelegateCommand(SpamControls);
            SpamFolderCommand = new DelegateCommand(OpenSpamFolder);
            SaveMessageOnLanravexCommand = new DelegateCommand<MailFolderBase>(SaveMessage);
            CreateFolderCommand = new DelegateCommand<CreateFolderParams>(SaveToNewFolder);
            CreateFolderContextCommand = new DelegateCommand<CreateFolderParams>(SaveToNewFolder);
            MoveToNewFolderCommand = new DelegateCommand<CreateFolderParams>(MoveToNewFolder);
            MarkNotSpamCommand = new DelegateCommand(MarkNotSpam);
            DeleteAllMailsCommand = new DelegateCommand(DeleteAllMails);
            RestoreDeletedMailCommand = new DelegateCommand(RestoreDeletedMail);
            PermanentlyDeleteMailCommand = new DelegateCommand(DeleteMail);
            SendDraftCommand = new DelegateCommand(SendDraft, CanSendDraft);
            SendAllDraftsCommand = new DelegateCommand(SendAllDrafts);
            ShowFolderListCommand = new DelegateCommand(ShowFolderList);
            IgnoreMailCommand = new DelegateCommand(IgnoreMail);
            SaveMessagesLocalCommand = new DelegateCommand<object>(SaveMessagesLocal);
            MoveMessagesCommand = new DelegateCommand<object>(MoveMessages);
            // Takes the first selected row; a plain mail row is not an AttachedMailPart, so the
            // cast yields null and nothing is assigned.
            FilePreviewCommand = new DelegateCommand(() =>
            {
                var attachedMail = SelectedRows.FirstOrDefault();
                if (attachedMail != null)
                {
                    PreviewAttachment = attachedMail as AttachedMailPart;
                }
            });
            // Forwards the string parameter to CommandHandler with no extra data; the second
            // lambda makes the command always executable.
            CommandHandlerCommand = new DelegateCommand<string>(
                (cmd) => { CommandHandler.Instance.HandleCommand(cmd, null); },
                (cmd) => { return true; });

            // The unsubscribe in the MailboxClosedEvent handler and in Dispose calls UseJwsApi
            // again to pick the source, so it only detaches this handler if that call returns the
            // same value as here.
            if (QuavaVex.Jws.JwsSupport.UseJwsApi())
            {
                JwsSupport.Instance.MessageCache.ActiveCollectionChanged += InboxDataList_CollectionChanged;
            }
            else
            {
                QuavaVex.Models.EmailModel.Instance.CurrentFolderDataList.CollectionChanged += InboxDataList_CollectionChanged;
            }
            // Cleared before InitializeMailList so the New/Old filters start out ignoring
            // quick-find.
            HasQuickFind = false;
            InitializeMailList();

            QuavaVex.Models.EmailModel.Instance.PropertyChanged += OnEmailModelPropertyChanged;

            // The filter admits only requests whose HandlerId matches this instance. Passing false
            // for keepSubscriberReferenceAlive means the Prism event keeps only a weak reference
            // to the handler.
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.EmailListNavigationRequestedEvent>().Subscribe(
                    NavigateToMessage,
                    ThreadOption.PublisherThread,
                    false,
                    ShouldHandleNavigationRequest);

            // On mailbox close the list stops tracking the message source, and
            // SetMailFoldersVisible is nulled, so ShowFolderList becomes a no-op from then on.
            GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Subscribe(obj =>
            {
                if (JwsSupport.UseJwsApi())
                {
                    JwsSupport.Instance.MessageCache.ActiveCollectionChanged -= InboxDataList_CollectionChanged;
                }
                else
                {
                    QuavaVex.Models.EmailModel.Instance.CurrentFolderDataList.CollectionChanged -= InboxDataList_CollectionChanged;
                }
                this.SetMailFoldersVisible = null;
            });

            // Same per-instance filtering as for navigation: a close event is handled only when
            // its EventHandlerId is this ViewModelId.
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.MessageClosedEvent>().Subscribe(
                    OnMessageClosed,
                    ThreadOption.PublisherThread,
                    false,
                    ShouldHandleMessageClosedEvent);

            // Both flags start false, so FolderCreatedEvent is ignored until SaveToNewFolder or
            // MoveToNewFolder sets RequestedCreateFolderAction.
            RequestedCreateFolderAction = false;
            MovingMessages = false;
            // Routes a newly created folder into SaveMessage, but only while
            // ShouldHandlerFolderCreatedEvent returns the pending-request flag; SaveMessage then
            // clears the flags again.
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.FolderCreatedEvent>().Subscribe(
                SaveMessage,
                ThreadOption.PublisherThread,
                false,
                ShouldHandlerFolderCreatedEvent);

            // MaxScreenRes for new ad sizes
            if (SystemParameters.PrimaryScreenHeight > 768 && UserAccount.Active.IsAdSupported)
            {
                // The screen must be strictly taller than 768 pixels: a 1366x768 screen leaves
                // ShowAd false even for an ad-supported account.
                ShowAd = true;
            }
            else
            {
                ShowAd = false;
            }

            // The header ad refresher is keyed "mailListHeaderAd"; its RefreshAd event only arms a
            // flag, and the reload happens on the next ShowHeaderAd set to true.
            _adRefresher = new AdRefresher("mailListHeaderAd");
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;
        }

        /// <summary>
        /// Does nothing without a selection. When delete confirmation is on, the dialog is shown
        /// with a count of 0.
        /// </summary>
        private void DeleteMail()
        {
            if (!HasSelectedRow)
            {
                return;
            }

            if (QuavaVex.Models.MailSettings.Instance.ConfirmDelete == false ||
                DialogHandler.ShowDeleteSelectedMailsConfirmation(0) == true)
            {
                // The selection is copied into a list before the loop, so removal from EmailList
                // and the later model delete both work on the same fixed set. Rows still saving
                // are left out and stay in the list.
                var selection = SelectedRows.Where(e => !e.IsSaving).ToList();
                if (!selection.Any())
                {
                    return;
                }

                foreach (var row in selection)
                {
                    // Rows leave the bound collection at once, before DeleteMail(IEnumerable) asks
                    // the model to delete them.
                    EmailList.Remove(row);
                }

                DeleteMail(selection);
            }
        }

        /// <summary>
        /// Runs only when IsEmpty or NoMatches actually changes. While the banner shows and ads are
        /// allowed, it builds a fresh empty-folder ad URL with the business metric and a cache
        /// buster, and records a metric event.
        /// </summary>
        private void UpdateShowBannerAndRefreshAd()
        {
            if (ShowBanner)
            {
                if (ShowAd)
                {
                    AdUrl = QuavaVex.Models.BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric((new AdUrlBuilder(Resources.Ad_MailList_EmptyFolder_Params)).ToString(), BusinessMetricType.Mail).ApplyCacheBuster();
                }

                QuavaVex.Models.Metrics.Instance.TrackEvent("Mail_Empty_Folder");
            }

            // ShowBanner is computed and has no setter of its own, so its change is raised here on
            // every call, banner or not.
            OnPropertyChanged(() => ShowBanner);
        }

        /// <summary>
        /// The header ad shows only when no banner is up and HeaderAdEnabled is true; setting
        /// ShowHeaderAd to true may also reload the ad URL.
        /// </summary>
        private void RefreshShowHeaderAdState()
        {
            ShowHeaderAd = !ShowBanner && HeaderAdEnabled;
        }

        /// <summary>
        /// True when the current folder is on the host (IsLocal false) or when every selected row
        /// is non-local.
        /// </summary>
        public bool AllowHostDestinations
        {
            get
            {
                return IsHostFolder || AreAllSelectedOnHost;
            }
        }

        public bool AreAllSelectedOnHost
        {
            get
            {
                IList<IMailInfo> selectedRows = this.SelectedRows;
                // A null selection gives false, but an empty list gives true, because Any finds no
                // local row.
                return selectedRows != null && !selectedRows.Any(f => f.IsLocal);
            }
        }

        public bool IsHostFolder
        {
            // A null folder compares null with false, which is false, so no folder counts as a
            // host folder.
            get { return CurrentFolder?.IsLocal == false; }
        }

        public bool IsEmpty
        {
            get
            {
                return this._isEmpty;
            }

            // The banner and ad logic reruns only when SetProperty reports a real change.
            private set
            {
                if (SetProperty(ref _isEmpty, value))
                {
                    UpdateShowBannerAndRefreshAd();
                }
            }
        }

        public bool NoMatches
        {
            get
            {
                return this._noMatches;
            }

            private set
            {
                if (SetProperty(ref _noMatches, value))
                {
                    UpdateShowBannerAndRefreshAd();
                }
            }
        }

        private object _previewAttachment;

        public object PreviewAttachment
        {
            get => _previewAttachment;
            set
            {
                // Raises the change on every assignment, even when the value is the same.
                _previewAttachment = value;
                OnPropertyChanged(() => PreviewAttachment);
            }
        }

        public bool ShowBanner
        {
            get
            {
                // The banner covers both an empty folder and a quick-find that matched nothing.
                return IsEmpty || NoMatches;
            }
        }

        private bool _showAd;
        public bool ShowAd
        {
            get { return _showAd; }
            // Assigned only in the constructor, and the setter raises no change notification.
            private set
            {
                _showAd = value;
            }
        }

        public string AdUrl
        {
            get { return _adUrl; }
            private set
            {
                SetProperty(ref _adUrl, value);
            }
        }

        public string HeaderAdUrl
        {
            get { return _headerAdUrl; }
            private set
            {
                SetProperty(ref _headerAdUrl, value);
            }
        }

        public bool ShowHeaderAd
        {
            get { return _showHeaderAd; }
            // The setter stores the value, then, when it is true, builds a new URL if none is
            // loaded, the page is about:blank, or the refresher has armed the flag. For example,
            // after RefreshAd fires, the next true set gives the header resource with ?rn= and a
            // random number, then clears the flag.
            private set
            {
                SetProperty(ref _showHeaderAd, value);
                if (value == true && (string.IsNullOrEmpty(HeaderAdUrl) || HeaderAdUrl == "about:blank" || _canRefreshHeaderAd == true))
                {
                    HeaderAdUrl = $"{ Resources.Ad_MailList_Header}?rn={randomGenerator.Next().ToString()}";

                    _canRefreshHeaderAd = false;
                }
            }
        }

        /// <summary>
        /// True only for exactly one selected row in search results that is a draft, either by its
        /// IsDraft flag or because its Folder equals the Drafts type from GetJasType(false).
        /// </summary>
        private bool IsDraftSelectedInSearchResults
        {
            get
            {
                return (SelectedRows?.Count == 1) && SelectedRows?.FirstOrDefault() != null && Mode == MailboxActionType.SearchResults &&
                    (SelectedRows?.FirstOrDefault()?.IsDraft == true || SelectedRows?.FirstOrDefault()?.Folder == MailFolderType.Drafts.GetJasType(false));
            }
        }

        public bool CanRead
        {
            get
            {
                return this._canRead;
            }

            private set
            {
                this.SetProperty(ref _canRead, value);
            }
        }

        public bool CanMarkAsRead
        {
            get
            {
                return this._canMarkAsRead;
            }

            private set
            {
                this.SetProperty(ref _canMarkAsRead, value);
            }
        }

        public bool CanMarkAsUnread
        {
            get
            {
                return this._canMarkAsUnread;
            }

            private set
            {
                this.SetProperty(ref _canMarkAsUnread, value);
            }
        }

        private bool Disposed { get; set; }

        private object CurrenSelectedItem { get; set; }

        private bool AutoSelectFirstRow { get; set; }

        private bool OutgoingFolder { get; set; }

        /// <summary>
        /// The Old and New filters read HasQuickFind themselves, so a term typed while one of them
        /// is installed only needs a refresh. A fresh QuickFindFilter is installed only when no
        /// filter is present.
        /// </summary>
        public string QuickFindCriteria
        {
            get { return quickFindCriteria; }
            set
            {
                if (SetProperty(ref quickFindCriteria, value))
                {
                    HasQuickFind = !string.IsNullOrEmpty(value);

                    if (HasQuickFind)
                    {
                        if (MailList.Filter == null)
                        {
                            MailList.Filter = QuickFindFilter;
                            if (MailListImages != null)
                            {
                                MailListImages.Filter = QuickFindImagesFilter;
                            }
                        }
                        else
                        {
                            MailList.Refresh();
                            MailListImages?.Refresh();
                        }
                    }
                    else
                    {
                        // In New and Old the folder filter must stay, so clearing the term only
                        // refreshes it; elsewhere the filter is removed entirely.
                        if (CurrentFolder?.Type == MailFolderType.New ||
                            CurrentFolder?.Type == MailFolderType.Old)
                        {
                            if (MailList.Filter != null)
                            {
                                MailList.Refresh();
                                MailListImages?.Refresh();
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
                    }

                    // After every change the selection jumps to the first visible row, if there is
                    // one.
                    if (!MailList.IsEmpty)
                    {
                        SelectedIndex = 0;
                    }
                    OnPropertyChanged(() => CanDeleteAll);
                }
            }
        }

        /// <summary>
        /// DeleteAllMails deletes every row of EmailList, including rows a quick-find filter hides,
        /// so the action is offered only when no term is active.
        /// </summary>
        public bool CanDeleteAll
        {
            get
            {
                return this.HasMessages && string.IsNullOrEmpty(quickFindCriteria);
            }
        }

        /// <summary>
        /// In search results the location is the first selected row's folder, wrapped in a new
        /// MailFolderBase with an empty display name; otherwise it is the current folder.
        /// </summary>
        private MailFolderBase MessageLocation
        {
            get
            {
                MailFolderBase result = null;
                if (Mode == MailboxActionType.SearchResults
                    && SelectedRows.Any())
                {
                    result = new MailFolderBase(this.SelectedRows[0].Folder, "");
                }
                else
                {
                    result = this.CurrentFolder;
                }


                return result;
            }
        }
        /// <summary>
        /// Counts through CollectionView, so this is the number of filtered, visible rows; it is 0
        /// when the view is not a CollectionView.
        /// </summary>
        public int MessageCount
        {
            get
            {
                return (this.MailList as CollectionView)?.Count ?? 0;
            }
        }
        public ICollectionView MailList
        {
            get
            {
                return mailList;
            }
            set
            {
                SetProperty(ref mailList, value);
            }
        }

        /// <summary>
        /// Attachment mode uses a 48-wide icon, message mode a 32-wide one; ShowFileAttachments
        /// raises this change.
        /// </summary>
        public double IconWidth
        {
            get
            {
                if (this._showAttachments)
                {
                    return 48;
                }
                else
                {
                    return 32;
                }
            }
        }

        private ICollection _lastImageCollection = null;
        private ICollectionView _mailListImages = null;
        /// <summary>
        /// Only the Jws path has an image collection. The view is rebuilt only when the cache hands
        /// out a different ActiveFolderImages instance. GetDefaultView returns the shared default
        /// view, so filters set on it apply to every binding of that collection.
        /// </summary>
        public ICollectionView MailListImages
        {
            get
            {
                if (QuavaVex.Jws.JwsSupport.UseJwsApi())
                {
                    if (_lastImageCollection != JwsSupport.Instance.MessageCache.ActiveFolderImages)
                    {
                        _lastImageCollection = JwsSupport.Instance.MessageCache.ActiveFolderImages;
                        _mailListImages = CollectionViewSource.GetDefaultView(_lastImageCollection);
                    }
                    return _mailListImages;
                }
                else
                {
                    return null;
                }
            }
        }

        private bool RequestedCreateFolderAction { get; set; }
        private bool MovingMessages { get; set; }
        public Dictionary<string, int> RegisteredMessageIds => registeredMessageIds;
        public string ViewModelId => viewModelId;

        /// <summary>
        /// True for a single selected row in Drafts mode that is still in EmailList, or for a
        /// single draft in search results.
        /// </summary>
        public bool CanEditDraft
        {
            get
            {
                return (Mode == MailboxActionType.Drafts &&
                       SelectedRows != null && SelectedRows.Count == 1 &&
                       EmailList.Contains(SelectedRows[0])) || IsDraftSelectedInSearchResults;
            }
        }

        public bool MailFoldersHidden
        {
            get { return mailFoldersHidden; }
            set
            {
                this.SetProperty(ref mailFoldersHidden, value);
            }
        }

        public bool HasMessages
        {
            // Uses the unfiltered EmailList, so a quick-find that hides everything still leaves
            // HasMessages true.
            get { return this.EmailList != null && EmailList.Count > 0; }
        }

        public bool DisplayLocation
        {
            get { return this.Mode == MailboxActionType.SearchResults; }
        }

        /// <summary>
        /// A real change rebuilds MailList, because EmailList returns a different collection in
        /// search mode. The dependent notifications are raised even when the value is unchanged.
        /// </summary>
        public MailboxActionType Mode
        {
            get { return mode; }
            set
            {
                if (this.SetProperty(ref mode, value))
                {
                    InitializeMailList();
                }

                this.OnPropertyChanged(() => this.DisplayLocation);
                this.OnPropertyChanged(() => this.CanEditDraft);
                this.OnPropertyChanged(() => this.IsHostFolder);
                this.OnPropertyChanged(() => this.AllowHostDestinations);
            }
        }

        void EmailList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ((DelegateCommand)this.SendAllDraftsCommand).RaiseCanExecuteChanged();
        }

        public bool HasSelectedRow
        {
            get
            {
                return SelectedRows != null && SelectedRows.Count > 0;
            }
        }

        /// <summary>
        /// The Jws folder switch rejects a null folder, an empty display name or a Location folder.
        /// It acts only when the type or id differs, detaches the old folder's handler at once, and
        /// does the rest on the UI thread.
        /// </summary>
        public void SwitchToFolder(QuavaVex.MailInterfaces.MailFolderBase nextFolder)
        {
            if (string.IsNullOrEmpty(nextFolder?.DisplayName) ||
                MailFolderType.Location == nextFolder?.Type)
            {
                logger.Warn("MailListViewModel:SwitchToFolder attempt to set an null or invalid folder.");
                return;
            }

            // Example: the same id with type New changing to Old gives idChanged false, so the
            // list is not cleared and only the filter changes.
            bool idChanged = currentFolder?.Id != nextFolder?.Id;

            // Captured before assignment; ChangeFolder uses it to tell the cache the previous
            // active id was unknown.
            bool oldFolderIdIsUnknown = string.IsNullOrEmpty(currentFolder?.Id);

            if (currentFolder?.Type != nextFolder?.Type || idChanged)
            {
                if (currentFolder != null)
                {
                    currentFolder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                }
                this.StartOnUiThread(() =>
                {
                    // The backing fields are written directly so the banner resets without running
                    // the setters, which would rebuild the ad URL and record a metric.
                    _isEmpty = false; OnPropertyChanged(() => IsEmpty);
                    _noMatches = false; OnPropertyChanged(() => NoMatches);
                    OnPropertyChanged(() => ShowBanner);

                    if (ShowAd)
                    {
                        AdUrl = "about:blank";
                    }

                    if (idChanged)
                    {
                        EmailList.Clear();
                    }

                    logger.Warn("MailListViewModel:SwitchToFolder switching to {0} - {1}.", nextFolder?.Path, nextFolder?.Type);

                    AssignCurrentFolder(nextFolder);

                    ChangeFolder(nextFolder, oldFolderIdIsUnknown);

                    logger.Warn("MailListViewModel:SwitchToFolder ChangeFolder is complete.");
                }, false);
            }
        }

        /// <summary>
        /// The non-Jws path. It first syncs the view's current item to SelectedIndex, so
        /// ChangeFolder can remember that item as CurrenSelectedItem.
        /// </summary>
        private void JasSwitchToFolder(QuavaVex.MailInterfaces.MailFolderBase nextFolder)
        {
            if (QuavaVex.Jws.JwsSupport.UseJwsApi())
            {
                logger.Error("MailListViewModel:JasChangeCurrentFolder is for JAS only!");
                return;
            }

            MailList.MoveCurrentToPosition(SelectedIndex);
            var previousFolderType = currentFolder?.Type;
            var previousFolder = currentFolder;
            bool oldFolderIdIsUnknown = string.IsNullOrEmpty(currentFolder?.Id);
            if (AssignCurrentFolder(nextFolder))
            {
                if (previousFolder != null)
                {
                    previousFolder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                }

                // When the new folder's path differs from EmailModel's CurrentFolder path, the old
                // rows are dropped at once; a change of type alone only resets the banner.
                if (currentFolder == null ||
                    currentFolder.Path != QuavaVex.Models.EmailModel.Instance.CurrentFolder)
                {
                    EmailList.Clear();
                    ResetShowBannerState();
                }
                else if (currentFolder != null && previousFolderType != null &&
                         currentFolder?.Type != previousFolderType.Value)
                {
                    ResetShowBannerState();
                }

                // ChangeFolder is queued on the UI thread and runs only when AssignCurrentFolder
                // actually replaced the folder.
                this.StartOnUiThread(() => ChangeFolder(nextFolder, oldFolderIdIsUnknown), false);
            }
        }

        /// <summary>
        /// Returns whether it replaced currentFolder and raised CurrentFolder. A different id or
        /// type always counts; without the Jws API a different path also counts. Example: two
        /// folders with the same empty id and type but different paths switch only on the non-Jws
        /// path.
        /// </summary>
        private bool AssignCurrentFolder(QuavaVex.MailInterfaces.MailFolderBase nextFolder)
        {
            bool shouldRefreshFolder = currentFolder?.Id != nextFolder?.Id || currentFolder?.Type != nextFolder?.Type;
            if (!shouldRefreshFolder && !QuavaVex.Jws.JwsSupport.UseJwsApi())
            {
                shouldRefreshFolder = currentFolder?.Path != nextFolder?.Path;
            }

            if (shouldRefreshFolder == true)
            {
                currentFolder = nextFolder;
                this.OnPropertyChanged(() => this.CurrentFolder);
            }

            return shouldRefreshFolder;
        }

        public QuavaVex.MailInterfaces.MailFolderBase CurrentFolder
        {
            get
            {
                return currentFolder;
            }
            set
            {
                // Reassigning the same folder normally does nothing, because both paths compare it
                // with the current one first.
                if (QuavaVex.Jws.JwsSupport.UseJwsApi())
                {
                    SwitchToFolder(value);
                }
                else
                {
                    JasSwitchToFolder(value);
                }
            }
        }

        private void ResetShowBannerState()
        {
            IsEmpty = false;
            NoMatches = false;
        }

        /// <summary>
        /// Called from ChangeFolder and from ShowFileAttachments. In Jws mode it pushes the
        /// folder's filter and id to the cache, then resets per-folder state, installs the New/Old
        /// row filters, and for other folders watches TotalMessageCount. A null folder leaves no
        /// filter and marks the list empty.
        /// </summary>
        private void ApplyAppropriateFolderFilter(QuavaVex.MailInterfaces.MailFolderBase folder)
        {
            logger.Warn("MailListViewModel navigating to {0}.", folder?.DisplayName ?? "[unknown]");

            if (Disposed)
            {
                return;
            }

            if (QuavaVex.Jws.JwsSupport.UseJwsApi() && (folder != null))
            {
                QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolderFilter = folder.Filter;
                QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolderId = folder.Id;
            }

            // Remembered so that OnMailListChanged can reselect the same item after the next
            // Reset.
            this.CurrenSelectedItem = this.MailList.CurrentItem;
            // Assigning the empty string runs the quick-find setter logic only if a term was set.
            this.QuickFindCriteria = string.Empty;
            this.OutgoingFolder = folder?.IsOutgoing == true;
            this.openedMails.Clear();

            if (folder != null)
            {
                if (folder.Type == MailFolderType.New)
                {
                    MailList.Filter = NewFolderFilter;
                    if (MailListImages != null)
                    {
                        MailListImages.Filter = NewFolderImageFilter;
                    }
                }
                else if (folder.Type == MailFolderType.Old)
                {
                    MailList.Filter = OldFolderFilter;
                    if (MailListImages != null)
                    {
                        MailListImages.Filter = OldFolderImageFilter;
                    }
                }
                else
                {
                    MailList.Filter = null;
                    if (MailListImages != null)
                    {
                        MailListImages.Filter = null;
                    }

                    // Removing before adding keeps exactly one subscription, even when the same
                    // folder passes through here more than once.
                    folder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                    folder.PropertyChanged += OnCurrentFolderPropertyChanged;
                }
            }
            else
            {
                MailList.Filter = null;
                if (MailListImages != null)
                {
                    MailListImages.Filter = null;
                }
                IsEmpty = true;
            }
        }

        /// <summary>
        /// Runs after the folder is assigned. It updates the cache and resets state through
        /// ApplyAppropriateFolderFilter, drops registered ids, cancels the previous list request,
        /// starts a new one in the background, and finally sets Mode from the folder type.
        /// </summary>
        private void ChangeFolder(MailFolderBase folder, bool oldFolderIdIsUnknown)
        {
            logger.Warn("MailListViewModel navigating to {0}.", folder?.DisplayName ?? "[unknown]");

            if (Disposed)
            {
                return;
            }

            if (QuavaVex.Jws.JwsSupport.UseJwsApi() && (folder != null))
            {
                // The cache is told its active id was unknown before the new filter and id are
                // set.
                if (oldFolderIdIsUnknown)
                {
                    QuavaVex.Jws.JwsSupport.Instance.MessageCache.SetUnknownActiveFolderId();
                }

                QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolderFilter = folder.Filter;
                QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolderId = folder.Id;
            }

            _adRefresher.ActionTrigger();
            this.CurrenSelectedItem = this.MailList.CurrentItem;
            this.QuickFindCriteria = string.Empty;
            this.OutgoingFolder = folder?.IsOutgoing == true;
            this.openedMails.Clear();
            ApplyAppropriateFolderFilter(folder);
            this.RegisteredMessageIds.Clear();
            this.InFocus = true;

            logger.Info($"MailListViewModel Folder Changed: {(folder != null ? folder.Path : "Empty")}");

            // Cancelling the token only stops a task that has not started yet; the lambda does not
            // check the token, so a RequestEmailList call already running is not interrupted.
            if (this.folderChangeCancellation != null && !this.folderChangeCancellation.IsCancellationRequested && !Disposed)
            {
                this.folderChangeCancellation.Cancel();
                this.folderChangeCancellation.Dispose();
            }

            _adRefresher.ActionTrigger();

            this.folderChangeCancellation = new System.Threading.CancellationTokenSource();
            Task.Run(() =>
            {
                if (folder != null)
                {
                    // The request is made only if the folder is still current by path when the
                    // task runs, so after a quick second switch the stale folder is not requested.
                    if (folder.Path == CurrentFolder?.Path)
                    {
                        string path = folder?.Path ?? string.Empty;
                        bool isLocal = folder?.IsLocal ?? false;
                        QuavaVex.Models.EmailModel.Instance.RequestEmailList(path, isLocal, true);
                    }
                }
            }, this.folderChangeCancellation.Token);

            // A null folder maps to New, which UpdateModeProperty turns into Inbox mode; a Mode
            // change rebuilds MailList.
            this.UpdateModeProperty(folder != null ? folder.Type : MailFolderType.New);
        }

        /// <summary>
        /// Subscribed only for folders other than New and Old, whose emptiness comes from their own
        /// TotalMessageCount.
        /// </summary>
        private void OnCurrentFolderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == "TotalMessageCount")
            {
                this.RefreshShowBannerState();
            }
        }

        /// <summary>
        /// New and Old derive their emptiness from EmailModel.NewEmailCount, so for them a change
        /// in that count recomputes the banner.
        /// </summary>
        private void OnEmailModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(QuavaVex.Models.EmailModel.NewEmailCount))
            {
                if (this.CurrentFolder?.Type == MailFolderType.New ||
                    this.CurrentFolder?.Type == MailFolderType.Old)
                {
                    this.RefreshShowBannerState();
                }
            }
        }

        public QuavaVex.Util.ObservableCollectionWithAppend<QuavaVex.MailInterfaces.MailFolderBase> MailFolders
        {
            get
            {
                return QuavaVex.Models.EmailModel.Instance.AllMailFolders;
            }
        }

        private bool _showAttachments;
        /// <summary>
        /// Switching mode changes which collection EmailList returns, so MailList is rebuilt and
        /// the folder filter is reapplied to the new view; this also clears quick-find and
        /// openedMails.
        /// </summary>
        public bool ShowFileAttachments
        {
            get
            {
                return this._showAttachments;
            }
            set
            {
                if (this._showAttachments != value)
                {
                    this._showAttachments = value;
                    OnPropertyChanged(() => this.IconWidth);
                    OnPropertyChanged(() => this.ShowFileAttachments);
                    OnPropertyChanged(() => this.FileAttachmentsVisibility);
                    OnPropertyChanged(() => this.MailHeadersVisibility);
                    InitializeMailList();
                    this.ApplyAppropriateFolderFilter(CurrentFolder);
                }

            }
        }

        public Visibility FileAttachmentsVisibility
        {
            get
            {
                // Visible only in attachment mode with at least one selected row.
                if (!_showAttachments || (selectedRows == null) || (0 >= selectedRows.Count))
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Visibility FileOpenVisibility
        {
            get
            {
                // Visible for 1 to 5 selected attachments; selecting 6 hides the open action.
                if (!_showAttachments || (selectedRows == null) || (0 >= selectedRows.Count) || (6 <= selectedRows.Count))
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Visibility FilePreviewVisibility
        {
            get
            {
                // Preview needs exactly one selected row in attachment mode.
                if (!_showAttachments || (selectedRows == null) || (1 != selectedRows.Count))
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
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
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Four sources: search results or the active folder, each from the Jws cache or
        /// EmailModel. The file-attachment variants exist only on the Jws path, so
        /// ShowFileAttachments has no effect on the source otherwise.
        /// </summary>
        public ObservableCollection<IMailInfo> EmailList
        {
            get
            {
                if (Mode == MailboxActionType.SearchResults)
                {
                    if (QuavaVex.Jws.JwsSupport.UseJwsApi())
                    {
                        return ShowFileAttachments
                            ? QuavaVex.Jws.JwsSupport.Instance.MessageCache.SearchFolderFiles
                            : QuavaVex.Jws.JwsSupport.Instance.MessageCache.SearchFolder;
                    }
                    else
                    {
                        return QuavaVex.Models.EmailModel.Instance.SearchResults;
                    }
                }
                else
                {
                    if (QuavaVex.Jws.JwsSupport.UseJwsApi())
                    {
                        return ShowFileAttachments
                            ? QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolderFiles
                            : QuavaVex.Jws.JwsSupport.Instance.MessageCache.ActiveFolder;
                    }
                    else
                    {
                        return QuavaVex.Models.EmailModel.Instance.CurrentFolderDataList;
                    }
                }
            }
        }

        public bool CanSaveLocal
        {
            get { return this.canSaveLocal; }
            set
            {
                this.SetProperty(ref canSaveLocal, value);
            }
        }

        public QuavaVex.Models.EmailModel Mailbox
        {
            get { return QuavaVex.Models.EmailModel.Instance; }
        }

        /// <summary>
        /// On a real change it raises the dependent properties and recomputes the read flags. A
        /// null selection makes CanRead, CanMarkAsRead and CanMarkAsUnread all false, because the
        /// null-conditional Any yields null.
        /// </summary>
        public IList<IMailInfo> SelectedRows
        {
            get { return this.selectedRows; }
            set
            {
                if (this.SetProperty(ref this.selectedRows, value))
                {
                    this.OnPropertyChanged(() => this.HasSelectedRow);
                    ((DelegateCommand)this.SendDraftCommand).RaiseCanExecuteChanged();
                    this.OnPropertyChanged(() => this.CanEditDraft);
                    this.OnPropertyChanged(() => this.AreAllSelectedOnHost);
                    this.OnPropertyChanged(() => this.AllowHostDestinations);
                    this.OnPropertyChanged(() => FileAttachmentsVisibility);
                    this.OnPropertyChanged(() => FileOpenVisibility);
                    this.OnPropertyChanged(() => FilePreviewVisibility);
                    // CanRead needs exactly one row; a single draft in search results is edited
                    // instead of read.
                    this.CanRead = (selectedRows?.Count == 1) && (this.IsDraftSelectedInSearchResults == false);
                    // Unread and New both count as markable as read; any one such row in the
                    // selection enables the action.
                    this.CanMarkAsRead = true == selectedRows?.Any(m => (QuavaVex.Enums.MessageState.Unread == m.Status) || (QuavaVex.Enums.MessageState.New == m.Status));
                    this.CanMarkAsUnread = true == selectedRows?.Any(m => QuavaVex.Enums.MessageState.Read == m.Status);
                }
            }
        }

        /// <summary>
        /// Supplied by the view; ShowFolderList calls it with true, and the MailboxClosedEvent
        /// handler sets it to null.
        /// </summary>
        public System.Action<bool> SetMailFoldersVisible { get; set; }

        public NavigateListActionDelegate NavigateListAction
        {
            get;
            set;
        }
        public void SetNavigateListAction(NavigateListActionDelegate action)
        {
            NavigateListAction = action;
        }


        public LocateMessageInViewDelegate LocateMessageInViewAction
        {
            get;
            set;
        }
        public void SetLocateMessageInViewAction(LocateMessageInViewDelegate action)
        {
            LocateMessageInViewAction = action; ;
        }

        /// <summary>
        /// -1 means nothing is selected; OnMailListChanged and PreserveListSelectionAfterAction
        /// repair negative values by clamping to the visible count.
        /// </summary>
        public int SelectedIndex
        {
            get { return this.selectedIndex; }
            set
            {
                this.SetProperty(ref this.selectedIndex, value);
            }
        }

        public bool InFocus
        {
            get { return this.inFocus; }
            set
            {
                this.SetProperty(ref this.inFocus, value);
            }
        }

        /// <summary>
        /// Mirrors whether QuickFindCriteria is non-empty; the New/Old filters and
        /// RefreshShowBannerState read it.
        /// </summary>
        private bool HasQuickFind { get; set; }

        public ICommand EditMailCommand { get; set; }

        public ICommand SendDraftCommand { get; private set; }

        public ICommand SendAllDraftsCommand { get; private set; }

        public ICommand RestoreDeletedMailCommand { get; set; }

        public ICommand PermanentlyDeleteMailCommand { get; set; }

        public ICommand OpenAttachmentsCommand { get; set; }

        public ICommand DownloadAttachmentsCommand { get; set; }

        public ICommand ReadMailCommand { get; set; }

        public ICommand MarkMailUnreadCommand { get; set; }

        public ICommand ReportSpamCommand { get; set; }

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

        public ICommand ShowFolderListCommand { get; set; }

        public ICommand IgnoreMailCommand { get; set; }

        public ICommand SaveMessagesLocalCommand { get; private set; }

        public ICommand MoveMessagesCommand { get; private set; }

        public ICommand FilePreviewCommand { get; private set; }

        public ICommand MoveToNewFolderCommand { get; private set; }

        public ICommand CommandHandlerCommand { get; private set; }

        public ICommand DisplayType { get; private set; }

        /// <summary>
        /// Only arms the flag; the header ad reloads the next time ShowHeaderAd is set to true.
        /// </summary>
        private void _adRefresher_RefreshAd(object sender, string e)
        {
            _canRefreshHeaderAd = true;
        }

        /// <summary>
        /// Passes window activation to the refresher, then re-evaluates the header ad, which may
        /// reload it if the refresher had armed the flag.
        /// </summary>
        public void OnActivatedChanged(bool activated)
        {
            _adRefresher?.FocusTrigger(activated);
            this.RefreshShowHeaderAdState();
        }

        /// <summary>
        /// When the action leaves no selection, the old index is clamped to the last visible row.
        /// Example: index 4 with 3 rows left gives 2; with no rows left it gives -1.
        /// </summary>
        public void PreserveListSelectionAfterAction(System.Action action)
        {
            if (action != null)
            {
                var selectedIndex = this.SelectedIndex;
                action();
                if (this.SelectedIndex < 0)
                {
                    this.SelectedIndex = Math.Min(selectedIndex, this.MailList.Cast<object>().Count() - 1);
                }
            }
        }

        /// <summary>
        /// A forced refresh in the New folder ignores openedMails for that one pass, so read
        /// messages opened earlier drop out; the finally block restores normal filtering even if
        /// Refresh throws.
        /// </summary>
        public void Refresh(bool force)
        {
            if (force && CurrentFolder != null && CurrentFolder.Type == Enums.MailFolderType.New)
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

        /// <summary>
        /// A null row passes. Otherwise the mail's own quick-find match is tried first, with the
        /// outgoing flags; if it fails, the optional lowercase text, such as an attachment file
        /// name, is searched for the lowercased criteria.
        /// </summary>
        bool QuickFindFilter(MailInterfaces.IMailInfo row, string lowercaseSearchable = null)
        {
            bool result = true;
            if (row != null)
            {
                result = row.IsQuickFindMatch(this.QuickFindCriteria, this.OutgoingFolder, this.CurrentFolder?.Type.CanContainOutgoingMail() == true);
                if (!result && lowercaseSearchable != null)
                {
                    result = lowercaseSearchable.Contains(QuickFindCriteria.ToLower());
                }
            }
            return result;
        }

        bool QuickFindFilter(object item)
        {
            return this.QuickFindFilter(item as IMailInfo, null);
        }

        /// <summary>
        /// Attachment rows are matched by their owning mail and by their file name.
        /// </summary>
        bool QuickFindImagesFilter(object item)
        {
            return this.QuickFindFilter((item as AttachedMailPart)?.email, (item as AttachedMailPart)?.searchableFileName);
        }

        /// <summary>
        /// Old keeps read, unflagged messages that also pass quick-find when it is active; a null
        /// row passes.
        /// </summary>
        private bool IsOldFilter(MailInterfaces.IMailInfo row)
        {
            bool result = true;
            if (row != null)
            {
                result = (true == row.IsRead) && (true != row.IsFlagged) && (!HasQuickFind || this.QuickFindFilter(row)) ? true : false;
            }
            return result;
        }

        bool OldFolderFilter(object item)
        {
            return this.IsOldFilter(item as IMailInfo);
        }

        private bool OldFolderImageFilter(object item)
        {
            return this.IsOldFilter((item as AttachedMailPart)?.email);
        }

        /// <summary>
        /// New hides a read, unflagged message unless it was opened during this visit and no forced
        /// refresh is running, and it hides any quick-find miss. Example: a read message opened
        /// from New stays until Refresh(true); a flagged read message always stays.
        /// </summary>
        private bool IsNewFilter(MailInterfaces.IMailInfo row)
        {
            bool result = true;
            if (row != null)
            {
                result = (true == row.IsRead && true != row.IsFlagged && (_ignoreOpenedMailsInRefresh || !openedMails.Contains(row.uid))) || (HasQuickFind && !QuickFindFilter(row)) ? false : true;
            }
            return result;
        }

        bool NewFolderFilter(object item)
        {
            return this.IsNewFilter(item as IMailInfo);
        }

        private bool NewFolderImageFilter(object item)
        {
            return this.IsNewFilter((item as AttachedMailPart)?.email);
        }

        /// <summary>
        /// Swaps the change handler over to the default view of the current EmailList; since
        /// default views are shared per collection, the same view can come back.
        /// </summary>
        private void InitializeMailList()
        {
            if (MailList != null)
            {
                MailList.CollectionChanged -= OnMailListChanged;
            }

            this.MailList = CollectionViewSource.GetDefaultView(this.EmailList) as ICollectionView;

            MailList.CollectionChanged += OnMailListChanged;
        }

        /// <summary>
        /// Every change publishes the visible count. Reset and Remove repair a lost selection on
        /// the UI thread, and Add only re-evaluates the banner.
        /// </summary>
        void OnMailListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.MessageListChangedEvent>().Publish(new MessageListChangedEventArgs(this.CurrentFolder, MessageCount));

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // The index is read now, before the queued work runs.
                var oldIndex = SelectedIndex;

                this.StartOnUiThread(() =>
                {
                    if (this.SelectedIndex < 0)
                    {
                        // Restore order after a reset: the item remembered at the last folder
                        // change, then the old index clamped to the new count, then the first row.
                        if (CurrenSelectedItem != null && this.MailList.Contains(CurrenSelectedItem))
                        {
                            this.MailList.MoveCurrentTo(CurrenSelectedItem);
                            this.SelectedIndex = this.MailList.CurrentPosition;
                        }
                        else if (oldIndex >= 0)
                        {
                            this.SelectedIndex = Math.Min(oldIndex, this.MailList.Cast<object>().Count() - 1);
                        }
                        else
                        {
                            try
                            {
                                if (this.MailList.CurrentItem != null && !MailList.IsEmpty)
                                {
                                    this.MailList.MoveCurrentToFirst();
                                }

                                this.SelectedIndex = this.MailList.CurrentPosition;
                            }
                            catch (ArgumentOutOfRangeException aoex)
                            {
                                _logger.Error(aoex, "Attempted to move current item that was out of range to first item. " + aoex.Message);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Exception while moving current item to first");
                            }
                        }
                    }
                    else if (QuavaVex.Jws.JwsSupport.UseJwsApi())
                    {
                        try
                        {
                            if ((mailList.CurrentItem != null) && (!MailList.IsEmpty))
                            {
                                this.MailList.MoveCurrentToPosition(selectedIndex);
                            }
                        }
                        catch (ArgumentOutOfRangeException aoex)
                        {
                            _logger.Error(aoex, $"Attempted to move current item that was out of range to {this.selectedIndex}. {aoex.Message}");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Exception while moving current item to first");
                        }
                    }

                    // Positions may shift after a reset, so open message views get their index and
                    // previous/next flags again.
                    this.RefreshMessagesIndexes();
                    this.RefreshShowBannerState();
                }, false);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                this.StartOnUiThread(() =>
                {
                    if (this.SelectedIndex < 0)
                    {
                        // After a removal the selection moves to the removed position, clamped to
                        // the last row.
                        this.SelectedIndex = Math.Min(e.OldStartingIndex, this.MailList.Cast<object>().Count() - 1);
                    }

                    this.RefreshShowBannerState();
                }, false);
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                this.RefreshShowBannerState();
            }
        }

        /// <summary>
        /// Does nothing when there is no current folder. New counts as really empty with no new
        /// mail; Old when the inbox total equals the new count, e.g. 10 of 10; other folders when
        /// their total is 0 or less. An empty view shows the banner only if the folder is really
        /// empty.
        /// </summary>
        private void RefreshShowBannerState()
        {
            this.StartOnUiThread(() =>
            {
                if (this.CurrentFolder != null)
                {
                    bool isReallyEmpty = false;

                    if (this.CurrentFolder.Type == MailFolderType.New)
                    {
                        isReallyEmpty = QuavaVex.Models.EmailModel.Instance.NewEmailCount <= 0;
                    }
                    else if (this.CurrentFolder.Type == MailFolderType.Old)
                    {
                        // The inbox is searched through every nested level of AllMailFolders; if
                        // none is found, Old never counts as really empty.
                        var inbox = QuavaVex.Models.EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Type == MailFolderType.Inbox);

                        if (inbox != null)
                        {
                            isReallyEmpty = (inbox.TotalMessageCount == QuavaVex.Models.EmailModel.Instance.NewEmailCount);
                        }
                    }
                    else
                    {
                        isReallyEmpty = this.CurrentFolder.TotalMessageCount <= 0;
                    }

                    if (!this.MailList.IsEmpty)
                    {
                        IsEmpty = false;
                    }
                    else
                    {
                        IsEmpty = isReallyEmpty;
                    }

                    if (this.HasQuickFind)
                    {
                        // NoMatches means the folder has mail but the quick-find left the view
                        // empty.
                        NoMatches = (IsEmpty == false) && (true == this.MailList?.IsEmpty);
                    }
                    else
                    {
                        NoMatches = false;
                    }

                    this.RefreshShowHeaderAdState();
                }
            }, false);
        }

        /// <summary>
        /// The selection is clamped afterwards, because the refresh in New drops the rows just
        /// marked seen.
        /// </summary>
        private void IgnoreMail()
        {
            if (this.HasSelectedRow && this.MessageLocation != null && this.selectedRows != null)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    // Mark the message(s) as seen then refresh the screen if this is the 'new mail' folder
                    QuavaVex.Models.EmailModel.Instance.MarkMessagesAsSeen(this.MessageLocation, this.SelectedRows.ToArray());

                    if (this.CurrentFolder?.Type == MailFolderType.New)
                    {
                        this.MailList.Refresh();
                    }
                });
            }
        }

        /// <summary>
        /// Runs only for events aimed at this instance; whitespace ids are skipped before the
        /// dictionary lookup.
        /// </summary>
        private void OnMessageClosed(MessageClosedEventArgs eventArgs)
        {
            if (eventArgs != null && !string.IsNullOrWhiteSpace(eventArgs.MessageId))
            {
                this.UnregisterMessageId(eventArgs.MessageId);
            }
        }

        private bool ShouldHandleMessageClosedEvent(MessageClosedEventArgs eventArgs)
        {
            return eventArgs != null && eventArgs.EventHandlerId == this.ViewModelId;
        }

        /// <summary>
        /// Publishes a MessageIndexChangedEvent for each registered uid with its current position;
        /// nothing happens while LocateMessageInViewAction is unset.
        /// </summary>
        public void RefreshMessagesIndexes()
        {
            foreach (string messageId in this.RegisteredMessageIds.Keys)
            {
                if (this.LocateMessageInViewAction != null)
                {
                    bool canGoPrevious;
                    bool canGoNext;
                    int index = this.LocateMessageInViewAction(messageId, out canGoPrevious, out canGoNext);
                    GlobalEventHandler.Instance.GetEvent<MessageIndexChangedEvent>().Publish(
                        new MessageIndexChangedEventArgs()
                        {
                            MessageId = messageId,
                            PublisherId = this.ViewModelId,
                            Index = index,
                            CanGoPrevious = canGoPrevious,
                            CanGoNext = canGoNext
                        });
                }
            }
        }

        /// <summary>
        /// Shows an error dialog only on failure; success is silent.
        /// </summary>
        private void SendDraftCallback(bool success, string errorMessage)
        {
            if (!success)
            {
                DialogHandler.ShowMessage(
                    Resources.Error,
                    errorMessage,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private bool ShouldHandleNavigationRequest(QuavaVex.Events.EmailListNavigationRequest request)
        {
            return request != null && request.HandlerId == this.ViewModelId;
        }

        /// <summary>
        /// Unregisters the message the requesting view was showing, then navigates. Only when a
        /// mail comes back, the request wants it opened and the picture warning allows it, is the
        /// new mail recorded, published to the requester and registered.
        /// </summary>
        private void NavigateToMessage(QuavaVex.Events.EmailListNavigationRequest request)
        {
            if (this.NavigateListAction != null && request != null)
            {
                this.UnregisterMessageId(request.CurrentMessageId);
                bool canNext;
                bool canPrevious;
                int selIdx;
                IMailInfo selectedMail = this.NavigateListAction(request, out canPrevious, out canNext, out selIdx);
                if (null != selectedMail && request.OpenMail && this.ShouldOpenMessage(selectedMail))
                {
                    openedMails.Add(selectedMail.uid);
                    GlobalEventHandler.Instance.GetEvent<MessageSelectedEvent>().Publish(
                        new QuavaVex.Events.MessageSelectedEventArgs(
                            request.RequestorId,
                            selectedMail,
                            canPrevious,
                            canNext,
                            selIdx));
                    this.RegisterMessageId(selectedMail.uid);
                }
            }
        }

        /// <summary>
        /// An unknown id is ignored; a count falling to zero or below removes the key.
        /// </summary>
        private void UnregisterMessageId(string messageId)
        {
            if (this.RegisteredMessageIds.ContainsKey(messageId))
            {
                this.RegisteredMessageIds[messageId]--;
                if (this.RegisteredMessageIds[messageId] <= 0)
                {
                    this.RegisteredMessageIds.Remove(messageId);
                }
            }
        }

        /// <summary>
        /// Example: the same uid opened in two views counts 2; closing one leaves it registered
        /// with 1.
        /// </summary>
        private void RegisterMessageId(string uid)
        {
            if (!this.RegisteredMessageIds.ContainsKey(uid))
            {
                this.RegisteredMessageIds[uid] = 1;
            }
            else
            {
                this.RegisteredMessageIds[uid]++;
            }
        }

        private void ShowFolderList()
        {
            if (SetMailFoldersVisible != null)
            {
                SetMailFoldersVisible(true);
            }
        }

        /// <summary>
        /// Both flags read EmailList, so any change to the source collection may flip them.
        /// </summary>
        private void InboxDataList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(() => this.HasMessages);
            this.OnPropertyChanged(() => CanDeleteAll);
        }

        /// <summary>
        /// Sends every non-saving row of the unfiltered EmailList in one call, so rows hidden by
        /// quick-find are sent too.
        /// </summary>
        private void SendAllDrafts()
        {
            var Drafts = EmailList.Where(e => !e.IsSaving);
            if (Drafts.Any())
            {
                QuavaVex.Models.EmailModel.Instance.SendDraftMessages(
                    SendDraftCallback,
                    Drafts.Select(e => e.uid).ToArray());
            }
        }

        /// <summary>
        /// Only the first selected row is sent, and not while it is saving.
        /// </summary>
        private void SendDraft()
        {
            if (this.HasSelectedRow && !this.SelectedRows[0].IsSaving)
            {
                QuavaVex.Models.EmailModel.Instance.SendDraftMessages(
                    SendDraftCallback,
                    this.SelectedRows[0].uid);
            }
        }

        /// <summary>
        /// Re-evaluated when SelectedRows changes, through RaiseCanExecuteChanged in its setter.
        /// </summary>
        private bool CanSendDraft()
        {
            return this.HasSelectedRow && this.SelectedRows[0].CanBeSent;
        }

        /// <summary>
        /// All selected uids are restored using the first row's folder.
        /// </summary>
        private void RestoreDeletedMail()
        {
            if (this.HasSelectedRow)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    QuavaVex.Models.EmailModel.Instance.RestoreDeletedMessages(this.SelectedRows[0].Folder, this.SelectedRows.Select(r => r.uid));
                });
            }
        }

        /// <summary>
        /// Maps folder types to list modes; New, Old, Inbox and every unlisted type give Inbox
        /// mode, and SearchResults is never produced here.
        /// </summary>
        private void UpdateModeProperty(MailFolderType type)
        {
            if (type == MailFolderType.Spam)
            {
                this.Mode = MailboxActionType.Spam;
            }
            else if (type == MailFolderType.Sent)
            {
                this.Mode = MailboxActionType.Sent;
            }
            else if (type == MailFolderType.RemotePersonal || type == MailFolderType.LocalPersonal || type == MailFolderType.RemoteSaved || type == MailFolderType.SavedIMs)
            {
                this.Mode = MailboxActionType.PersonalFolder;
            }
            else if (type == MailFolderType.Deleted)
            {
                this.Mode = MailboxActionType.Trash;
            }
            else if (type == MailFolderType.Drafts)
            {
                this.Mode = MailboxActionType.Drafts;
            }
            else
            {
                this.Mode = MailboxActionType.Inbox;
            }
        }

        /// <summary>
        /// The dialog is skipped only when confirmation is off and at most 50 messages are
        /// involved; 51 messages still ask even with confirmation off.
        /// </summary>
        public bool ConfirmDeleteMail(int deleteMailCount)
        {
            return (!QuavaVex.Models.MailSettings.Instance.ConfirmDelete && deleteMailCount <= 50) || DialogHandler.ShowDeleteSelectedMailsConfirmation(deleteMailCount);
        }

        /// <summary>
        /// True only when the user presses the OK button, which is labelled Delete All.
        /// </summary>
        private bool ConfirmDeleteAllMail()
        {
            bool result;
            var response = DialogHandler.ShowLanravexMessage(
                Resources.DeleteAll, Resources.DeleteAllMessagesConfirmation, overrideTitleAlignment: true,
                primaryButtonLocationRight: true,
                okContent: Resources.DeleteAll,
                cancelContent: Resources.CancelCommand,
                hideCancel: true,
                metricId: "deleteAllMail");

            result = (response == MessageBoxEx.SelectedButton.OK);
            return result;
        }

        /// <summary>
        /// Deletes every uid of the unfiltered EmailList in the current folder's path.
        /// </summary>
        private void DeleteAllMails()
        {
            if (EmailList.Count > 0 && ConfirmDeleteAllMail())
            {
                QuavaVex.Models.EmailModel.Instance.DeleteMessages(this.CurrentFolder?.Path, this.EmailList.Select(r => r.uid).ToList(), true);
            }
        }

        /// <summary>
        /// All selected uids are reported using the first row's folder.
        /// </summary>
        private void MarkNotSpam()
        {
            if (this.HasSelectedRow)
            {
                QuavaVex.Models.EmailModel.Instance.ReportNotSpam(this.SelectedRows[0].Folder, this.SelectedRows.Select(r => r.uid).ToList());
            }
        }

        /// <summary>
        /// Starts folder creation, locally under arg.Parent or remotely with the first selected
        /// uid, and sets both flags so the next FolderCreatedEvent moves the selection into the new
        /// folder.
        /// </summary>
        private void MoveToNewFolder(CreateFolderParams arg)
        {
            if (arg != null)
            {
                if (arg.IsLocal)
                {
                    CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(arg.Parent, false), null);
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("createFolder", HasSelectedRow ? this.SelectedRows[0].uid : string.Empty), null);
                }
                this.MovingMessages = true;
                this.RequestedCreateFolderAction = true;

            }
        }

        /// <summary>
        /// Same as MoveToNewFolder, but MovingMessages stays false, so the created folder receives
        /// copies through SaveMessage.
        /// </summary>
        private void SaveToNewFolder(CreateFolderParams arg)
        {
            if (arg != null)
            {
                if (arg.IsLocal)
                {
                    CommandHandler.Instance.HandleCommand(new MailFolderActionCommand(arg.Parent, false), null);
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("createFolder", HasSelectedRow ? this.SelectedRows[0].uid : string.Empty), null);
                }
                this.MovingMessages = false;
                this.RequestedCreateFolderAction = true;
            }
        }

        /// <summary>
        /// After the model reports back, IsEmpty is set from the view on the UI thread. Both flags
        /// are cleared in every case, which ends any pending create-folder request.
        /// </summary>
        private void MoveMessages(object destination)
        {
            if (this.HasSelectedRow && destination != null)
            {
                QuavaVex.Models.EmailModel.Instance.MoveMessages(CurrentFolder, destination, SelectedRows, (success) =>
                {
                    this.StartOnUiThread(() =>
                    {
                        IsEmpty = MailList.IsEmpty;
                    }, false);
                });
            }
            this.MovingMessages = false;
            this.RequestedCreateFolderAction = false;
        }

        private void SaveMessagesLocal(object destination)
        {
            if (this.HasSelectedRow)
            {
                QuavaVex.Models.EmailModel.Instance.SaveMessagesToLocalFolder(this.CurrentFolder, this.SelectedRows, destination);
            }
        }

        /// <summary>
        /// A pending move takes precedence; otherwise local folders go through SaveMessagesLocal
        /// and remote ones through SaveMessageCommand with the first row's folder. The flags are
        /// cleared even for a null destination.
        /// </summary>
        private void SaveMessage(MailFolderBase destination)
        {
            if (destination != null)
            {
                if (MovingMessages)
                {
                    this.MoveMessages(destination);
                }
                else if (destination.IsLocal == true)
                {
                    this.SaveMessagesLocal(destination);
                }
                else if (!string.IsNullOrWhiteSpace(destination.Path) && this.HasSelectedRow)
                {
                    var cmd = new SaveMessageCommand(destination, this.SelectedRows[0].Folder, null, this.SelectedRows.Select(d => d.uid).ToArray());

                    CommandHandler.Instance.HandleCommand(cmd, null);
                }
            }

            this.MovingMessages = false;
            this.RequestedCreateFolderAction = false;
        }

        /// <summary>
        /// Only AttachedMailPart rows count, matched to their attachment by JwsAttachment partId.
        /// The message id comes from the first such row and is used for the whole batch. When
        /// opening, an attachment with a download path is opened directly and left out; the rest go
        /// through the folder picker, and each saved file that exists is opened.
        /// </summary>
        public void DownloadAttachments(bool openFiles)
        {
            string messageId = null;
            var attachmentList = new List<IAttachmentInfo>();

            foreach (var mvm in this.SelectedRows)
            {
                var attachmentRow = mvm as AttachedMailPart;
                if (attachmentRow?.email?.Attachments != null)
                {
                    if (messageId == null)
                    {
                        messageId = attachmentRow.email.id;
                    }

                    var attachment = attachmentRow.email.Attachments.FirstOrDefault(a => (a as JwsAttachment)?.partId == attachmentRow.partId);
                    if ((null != attachment) && openFiles)
                    {
                        var download = CombinedDownload.AttachmentDownload(attachment);
                        if (!string.IsNullOrEmpty(download?.NameOrPath))
                        {
                            FileUtility.OpenFile(download.NameOrPath);
                            attachment = null;
                        }
                    }

                    if (null != attachment)
                    {
                        attachmentList.Add(attachment);
                    }
                }
            }

            if (attachmentList.Any())
            {
                FileTransferHandler.Instance.SelectFolderAndDownloadMailAttachments(messageId, attachmentList, FileTransferHandler.DefaultDownloadFolder, fileName =>
                {
                    if (openFiles && (!String.IsNullOrEmpty(fileName)) && System.IO.File.Exists(fileName))
                    {
                        FileUtility.OpenFile(fileName);
                    }
                });
            }
        }

        /// <summary>
        /// Attachment rows open the preview; in Drafts mode rows open the editor; otherwise they
        /// open for reading.
        /// </summary>
        public void LaunchItem(object row)
        {
            var selectedRow = row as IMailInfo;
            if (null != selectedRow)
            {
                var attachmentRow = row as AttachedMailPart;
                if (null != attachmentRow)
                {
                    this.PreviewAttachment = attachmentRow;
                }
                else if (this.Mode != MailboxActionType.Drafts)
                {
                    this.ReadMailItem(selectedRow);
                }
                else
                {
                    this.EditMailItem(selectedRow);
                }
            }
        }

        /// <summary>
        /// A draft still saving is not opened for editing.
        /// </summary>
        private void EditMailItem(IMailInfo selectedItem)
        {
            if (selectedItem != null && !selectedItem.IsSaving)
            {
                QuavaVex.Models.EmailModel.Instance.EditDraft(selectedItem.uid, selectedItem.Folder);
            }
        }

        private void EditMail()
        {
            if (this.HasSelectedRow && this.EmailList.Contains(this.SelectedRows[0]))
            {
                this.EditMailItem(this.SelectedRows[0]);
            }
        }

        /// <summary>
        /// Needs a selection and the picture warning to pass. Without the Jws API the row is first
        /// marked temporary and written to the user database. Without a locate action the index is
        /// -1 and both navigation flags stay true. Passing viewModelId lets later navigation
        /// requests find this list.
        /// </summary>
        private void ReadMailItem(IMailInfo selectedRow)
        {
            if (this.HasSelectedRow && null != selectedRow && ShouldOpenMessage(selectedRow))
            {
                if (!JwsSupport.UseJwsApi())
                {
                    var emailRow = selectedRow as EmailRow;
                    if (null != emailRow)
                    {
                        emailRow.MakeTemp();
                        using (var dbc = Database.Instance.OpenUserContext())
                        {
                            EmailRow.InsertOrReplace(emailRow, dbc);
                        }
                    }
                }
                bool canNext = true;
                bool canPrevious = true;
                int selIdx = -1;
                if (LocateMessageInViewAction != null)
                {
                    selIdx = LocateMessageInViewAction(selectedRow.uid, out canPrevious, out canNext);
                }

                CommandHandler.Instance.HandleCommand(new CommandData("openMail"),
                new OpenMailParameters()
                {
                    ListNavigationRequestHandlerId = viewModelId,
                    CurrentFolder = MessageLocation,
                    Folders = MailFolders,
                    MailHeader = selectedRow.GetMailHeaderObject(),
                    CanGoPrevious = canPrevious,
                    CanGoNext = canNext,
                    Index = selIdx,
                    MessageCount = this.MessageCount

                });
                this.openedMails.Add(selectedRow.uid);
                this.RegisterMessageId(selectedRow.uid);
            }
        }

        private bool _ignoreOpenedMailsInRefresh;

        /// <summary>
        /// Logs an error and returns with no selection; a single draft in search results is edited
        /// instead.
        /// </summary>
        private void ReadMail()
        {
            if (this.SelectedRows == null || this.SelectedRows.Count <= 0)
            {
                logger.Error("SelectedRows is null while doing readmail.");
                return;
            }
            if (this.IsDraftSelectedInSearchResults)
            {
                this.EditMail();
            }
            else
            {
                ReadMailItem(SelectedRows[0]);
            }
        }

        /// <summary>
        /// The warning dialog appears only for mail whose IsKnown is false, with embedded images,
        /// while the warn setting is on; any dialog result other than true blocks opening.
        /// </summary>
        private bool ShouldOpenMessage(IMailInfo selectedMail)
        {
            bool shouldOpenMessage = true;
            if (!selectedMail.IsKnown && (selectedMail.AttachmentType == AttachmentType.EmbeddedImages ||
                                          selectedMail.AttachmentType == AttachmentType.EmbeddedImagesAndFiles) &&
                                          MailSettings.Instance.WarnBeforeEmailWithPictures)
            {
                var warningView = new NeighborhoodWatch();

                if (warningView.ShowDialog() != true)
                {
                    shouldOpenMessage = false;
                }
            }
            return shouldOpenMessage;
        }

        /// <summary>
        /// The selection is clamped afterwards, because the refresh in Old drops the rows just
        /// marked unread.
        /// </summary>
        private void MarkMailUnread()
        {
            if (this.HasSelectedRow && this.MessageLocation != null && this.selectedRows != null)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    // Mark the message(s) as unread then refresh the screen if this is the 'old mail' folder
                    QuavaVex.Models.EmailModel.Instance.MarkMessagesAsUnseen(this.MessageLocation, this.SelectedRows.ToArray());

                    if (this.CurrentFolder?.Type == MailFolderType.Old)
                    {
                        this.MailList.Refresh();
                    }
                });
            }
        }

        /// <summary>
        /// Only top-level MailFolders are searched, so folder may be null. The request carries
        /// whether the list was showing search results.
        /// </summary>
        private void OpenSpamFolder()
        {
            var searchResults = this.Mode == MailboxActionType.SearchResults;
            var folder = this.MailFolders.FirstOrDefault(f => f.Type == MailFolderType.Spam);

            SwitchFolderParam switchFolderParam = new SwitchFolderParam(folder, searchResults);
            GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Publish(switchFolderParam);
        }

        private void SpamControls()
        {
            QuavaVex.Util.CommandHandler.Instance.HandleCommand("ShowSpamSettings", null);
        }

        private void OpenDeletedFolder()
        {
            var searchResults = this.Mode == MailboxActionType.SearchResults;

            var folder = this.MailFolders.FirstOrDefault(f => f.Type == MailFolderType.Deleted);

            SwitchFolderParam switchFolderParam = new SwitchFolderParam(folder, searchResults);

            GlobalEventHandler.Instance.GetEvent<SwitchFolderRequest>().Publish(switchFolderParam);
        }

        /// <summary>
        /// In search results the rows are grouped by folder, one delete per folder, skipping rows
        /// with a blank folder; e.g. 3 rows from one folder and 1 from another give two calls.
        /// Otherwise everything is deleted from the current folder's path.
        /// </summary>
        public void DeleteMail(IEnumerable<IMailInfo> deletedRows)
        {
            if (deletedRows != null && deletedRows.Any())
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    if (this.Mode == MailboxActionType.SearchResults)
                    {
                        foreach (var grp in deletedRows.GroupBy(f => f.Folder))
                        {
                            if (!string.IsNullOrWhiteSpace(grp.Key))
                            {
                                QuavaVex.Models.EmailModel.Instance.DeleteMessages(grp.Key, grp.Select(r => r.uid), true);
                            }
                        }
                    }
                    else
                    {
                        if (this.CurrentFolder != null && !string.IsNullOrWhiteSpace(this.CurrentFolder.Path))
                        {
                            QuavaVex.Models.EmailModel.Instance.DeleteMessages(this.CurrentFolder.Path, deletedRows.Select(r => r.uid), true);
                        }
                    }
                }
                );
            }
        }

        /// <summary>
        /// All selected uids are reported using the first row's folder, then the selection is
        /// clamped.
        /// </summary>
        private void ReportSpam()
        {
            if (this.HasSelectedRow)
            {
                this.PreserveListSelectionAfterAction(() =>
                {
                    QuavaVex.Models.EmailModel.Instance.ReportSpam(this.SelectedRows[0].Folder, this.SelectedRows.Select(r => r.uid));
                }
                );
            }
        }

        /// <summary>
        /// Reflects only whether a create-folder request is pending, whatever folder was created.
        /// </summary>
        private bool ShouldHandlerFolderCreatedEvent(MailFolderBase folder)
        {
            return this.RequestedCreateFolderAction;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Disposed is set first, so UI-thread work already queued returns early in ChangeFolder
        /// and ApplyAppropriateFolderFilter. Then the token source is disposed and the handlers on
        /// the model, the message source, the view and the current folder are detached.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disposed = true;
                if (this.folderChangeCancellation != null)
                {
                    this.folderChangeCancellation.Dispose();
                }

                QuavaVex.Models.EmailModel.Instance.PropertyChanged -= OnEmailModelPropertyChanged;

                if (JwsSupport.UseJwsApi())
                {
                    JwsSupport.Instance.MessageCache.ActiveCollectionChanged -= InboxDataList_CollectionChanged;
                }
                else
                {
                    QuavaVex.Models.EmailModel.Instance.CurrentFolderDataList.CollectionChanged -= InboxDataList_CollectionChanged;
                }

                if (MailList != null)
                {
                    MailList.CollectionChanged -= OnMailListChanged;
                }

                if (this.CurrentFolder != null)
                {
                    this.CurrentFolder.PropertyChanged -= OnCurrentFolderPropertyChanged;
                }

                _adRefresher?.Dispose();
            }
        }
    }
}
