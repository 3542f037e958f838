/*
 * Keeps the shared runtime state of the single EmailModel instance and the small helpers that read
 * it. Per-folder refresh flags live in refreshStates, and MailBoxRefreshEvent is published only
 * when RefreshingMailbox changes across a write. Several answers depend on JwsSupport.UseJwsApi():
 * the OAuth flag, default email domains, the inline-attachment prefix, folder id lookup, and
 * whether the constructor starts RefreshStateCheckProc. Address-book typeaheads are rebuilt on a
 * BackgroundWorker under locks on the two lists, and callers receive snapshot copies. In-flight
 * web requests are tracked in _activeRequests under _activeRequestsLock: each removes itself when
 * its response arrives, and DropPendingMailRequests abandons all of them at once.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Threading;
using QuavaVex.Controls;
using QuavaVex.Converters;
using QuavaVex.Enums;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas;
using QuavaVex.Jas.Parameters;
using QuavaVex.Jws;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.Jas;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Models.Email;
using QuavaVex.MailInterfaces;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

#endregion

namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        #region GenericMailboxRefresh

        private object refreshStartTimeLock = new object();

        /// <summary>
        /// DateTime.MaxValue is later than any real start time, so it stands for "no refresh start
        /// recorded yet".
        /// </summary>
        private DateTime refreshStartTime = DateTime.MaxValue;

        /// <summary>
        /// Created unsignaled; as an AutoResetEvent, each Set releases one waiting thread and then
        /// resets itself.
        /// </summary>
        private AutoResetEvent resetRefreshState = new AutoResetEvent(false);

        /// <summary>
        /// Per-folder refreshing flags keyed by folder path. SetRefreshStateForFolder writes them
        /// and ResetRefreshState clears them. A concurrent dictionary lets callers on several
        /// threads assign entries without taking a lock.
        /// </summary>
        private ConcurrentDictionary<string, bool> refreshStates = new ConcurrentDictionary<string, bool>();
        private DateTime lastRefreshTime = DateTime.MinValue;

        /// <summary>
        /// Stores the flag for one folder and publishes MailBoxRefreshEvent only when
        /// RefreshingMailbox reads differently after the write than before it. If it reads the
        /// same, nothing is published. A null or whitespace folder is ignored entirely, so no state
        /// changes and no event is raised.
        /// </summary>
        private void SetRefreshStateForFolder(string folder, bool state)
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // Captured before the write so that a transition caused by this call can be
                // detected.
                var curStat = RefreshingMailbox;

                refreshStates[folder] = state;

                if (state)
                {
                    // Only a start (state true) stamps the time; clearing a folder leaves
                    // RefreshStartTime unchanged.
                    RefreshStartTime = DateTime.Now;
                }

                var newStat = RefreshingMailbox;
                if (curStat != newStat)
                {
                    // The message stays empty when refreshing stops and becomes Resources.Loading
                    // when it starts.
                    var message = string.Empty;
                    if (newStat)
                    {
                        message = Resources.Loading;
                    }
                    GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Publish(new MailBoxRefreshEventArgs {Folder = folder, Refreshing = newStat, Message = message});
                }
            }
        }

        /// <summary>
        /// Drops every folder flag and publishes a stop event with no folder. Unlike
        /// SetRefreshStateForFolder, it publishes even if nothing was refreshing.
        /// </summary>
        private void ResetRefreshState()
        {
            refreshStates.Clear();

            GlobalEventHandler.Instance.GetEvent<MailBoxRefreshEvent>().Publish(new MailBoxRefreshEventArgs {Refreshing = false, Message = string.Empty});
        }

        #endregion GenericMailboxRefresh

        /// <summary>
        /// True if the stored flag is set or the JWS API is in use, so storing false has no visible
        /// effect while UseJwsApi() returns true.
        /// </summary>
        public bool AccountMigratedToOath
        {
            get
            {
                return _accountMigratedToOath || JwsSupport.UseJwsApi();
            }
        }

        /// <summary>
        /// Returns the stored flag, which is always the argument just passed; the
        /// AccountMigratedToOath getter may still report true.
        /// </summary>
        public bool SetAccountMigratedToOath(bool migrated)
        {
            _accountMigratedToOath = migrated;

            return _accountMigratedToOath;
        }

        public DateTime last500ErrorTime { get; set; } = DateTime.MinValue;

        public LoggerHook LoggerDelegate { get; set; }

        public BeaconSent BeaconFired { get; set; }

        /// <summary>
        /// When LoggerDelegate is set, it receives the formatted text with an "Error: " prefix, and
        /// its bool result decides whether _logger also records the error. Without a delegate,
        /// _logger always logs. The prefix is concatenated before formatting, so any braces in
        /// message act as format items.
        /// </summary>
        private void LogError(string message, params object[] args)
        {
            var doDefaultLogging = true;
            if (LoggerDelegate != null)
            {
                doDefaultLogging = LoggerDelegate(string.Format("Error: " + message, args));
            }
            if (doDefaultLogging)
            {
                _logger.Error(message, args);
            }
        }

        /// <summary>
        /// Passes the formatted text with a "Fatal: " prefix to LoggerDelegate when one is set.
        /// doDefaultLogging is never changed from 1, so _logger.Fatal runs in every case.
        /// </summary>
        private void LogFatal(string message, params object[] args)
        {
            var doDefaultLogging = 1;
            if (LoggerDelegate != null)
            {
                LoggerDelegate(string.Format("Fatal: " + message, args));
            }
            if (doDefaultLogging != 0)
            {
                _logger.Fatal(message, args);
            }
        }

        /// <summary>
        /// Exact, case-sensitive string comparison; null or any other text gives false.
        /// </summary>
        public bool IsNotFound(string error)
        {
            return "440:13004" == error;
        }

        /// <summary>
        /// URL-decodes the parameters and captures the quoted value after "folder":, allowing
        /// whitespace around the colon. For example, %22folder%22%3A%22Inbox%22 decodes to
        /// "folder":"Inbox" and yields Inbox. Escaped quotes stay in the result as written (A\"B),
        /// and null is returned when no folder parameter is found.
        /// </summary>
        public string GeFolderFromParams(string encodedParams)
        {
            string foundFolder = null;
            var folderParameterMatch = findFolderParam.Match(HttpUtility.UrlDecode(encodedParams));
            if (folderParameterMatch.Success && folderParameterMatch.Groups.Count > 1)
            {
                foundFolder = folderParameterMatch.Groups[1].Value;
            }
            return foundFolder;
        }

        /// <summary>
        /// Exact match against syncFailureJasErrors using the default case-sensitive comparer; a
        /// null argument gives false.
        /// </summary>
        public bool IsSyncFailureJasError(string err)
        {
            return syncFailureJasErrors.Contains(err);
        }

        public static string DefaultSenderEmailDomain
        {
            get
            {
                var result = "@lanravex.com";
                if (JwsSupport.UseJwsApi())
                {
                    var primaryEmailAddress = JwsSupport.Instance.UserMailInfo?.primaryEmail;
                    if (!string.IsNullOrEmpty(primaryEmailAddress))
                    {
                        var sliceIndex = primaryEmailAddress.IndexOf('@');
                        if (0 <= sliceIndex)
                        {
                            result = primaryEmailAddress.Substring(sliceIndex); // include the leading @
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Same derivation as DefaultSenderEmailDomain, as an instance property; the two return the
        /// same value for the same user state.
        /// </summary>
        public string DefaultRecipientEmailDomain
        {
            get
            {
                var result = "@lanravex.com";
                if (JwsSupport.UseJwsApi())
                {
                    var primaryEmailAddress = JwsSupport.Instance.UserMailInfo?.primaryEmail;
                    if (!string.IsNullOrEmpty(primaryEmailAddress))
                    {
                        var sliceIndex = primaryEmailAddress.IndexOf('@');
                        if (0 <= sliceIndex)
                        {
                            result = primaryEmailAddress.Substring(sliceIndex); // include the leading @
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Empty under the JWS API, so any code that prepends it adds nothing there.
        /// </summary>
        public static string InlineAttachmentPrefix
        {
            get
            {
                return JwsSupport.UseJwsApi() ? string.Empty : "AOLP.";
            }
        }

        /// <summary>
        /// Under the JWS API, removes every occurrence of the prefix anywhere in source, not only
        /// at the start; otherwise returns source unchanged. A null source throws under the JWS API
        /// because Replace is called on it.
        /// </summary>
        public static string RemoveInlineAttachmentPrefix(string source)
        {
            return JwsSupport.UseJwsApi() ? source.Replace("AOLP.", string.Empty) : source;
        }


        /// <summary>
        /// These collection properties all forward to ObservableCollectionManager; the model keeps
        /// no copies of its own, so every consumer sees the same shared instances.
        /// </summary>
        public ObservableCollectionWithAppend<IMailInfo> SearchResults
        {
            get
            {
                return ObservableCollectionManager.SearchResults;
            }
        }

        public ObservableUniqueCollection<IMailInfo> CurrentFolderDataList
        {
            get
            {
                return ObservableCollectionManager.CurrentFolderDataList;
            }
        }

        public ObservableCollectionWithAppend<MailFolderBase> AllMailFolders
        {
            get
            {
                return ObservableCollectionManager.AllMailFolders;
            }
        }

        public ObservableCollectionWithAppend<IAddressBookEntry> AddressBook
        {
            get
            {
                return ObservableCollectionManager.AddressBook;
            }
        }

        public ObservableCollectionWithAppend<string> AddressBookCategories
        {
            get
            {
                return ObservableCollectionManager.AddressBookCategories;
            }
        }

        public List<MailSearchItem> EmailSearchHistory { get; private set; } = new List<MailSearchItem>();

        public GroupListingResponse AddressBookGroups { get; set; }

        /// <summary>
        /// Guarded by locking the list object itself; DoDataLoad and
        /// CreateObservableAddressBookEmailTypeahead both lock on it.
        /// </summary>
        public List<string> AddressBookEmailTypeaheads { get; private set; } = new List<string>();

        /// <summary>
        /// Guarded by locking the list object itself, the same way as AddressBookEmailTypeaheads.
        /// </summary>
        public List<AddressData> AddressBookTypeaheads { get; private set; } = new List<AddressData>();



        /// <summary>
        /// Copies the list under its lock, so the caller gets a separate collection, and the copy
        /// waits while a rebuild in DoDataLoad holds the lock.
        /// </summary>
        public ObservableCollection<string> CreateObservableAddressBookEmailTypeahead()
        {
            lock (AddressBookEmailTypeaheads)
            {
                return new ObservableCollection<string>(AddressBookEmailTypeaheads);
            }
        }

        /// <summary>
        /// Snapshot copy taken under the list's lock, for the same reason as
        /// CreateObservableAddressBookEmailTypeahead.
        /// </summary>
        public ObservableCollection<AddressData> CreateObservableAddressBookTypeahead()
        {
            lock (AddressBookTypeaheads)
            {
                return new ObservableCollection<AddressData>(AddressBookTypeaheads);
            }
        }

        /// <summary>
        /// Starts a rebuild only when reload is requested or the typeahead list is empty, and
        /// returns at once. Each call creates its own BackgroundWorker, so overlapping rebuilds
        /// queue up on the list locks rather than running together.
        /// </summary>
        public void StartLoadingAddressBookTypeaheads(bool reload = false)
        {
            if (reload || !AddressBookTypeaheads.Any())
            {
                var bw = new BackgroundWorker();
                bw.DoWork += (DoDataLoad);
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Rebuilds both typeahead lists from scratch. Groups and distribution lists each add one
        /// entry flagged true. A contact adds one entry per address for each label it has: a name,
        /// a nickname, or both. If it has neither, it adds one bare address entry per address.
        /// Example: name "Ann Lee", nickname "al", primary a@x, other b@x gives four AddressData
        /// entries and two address strings.
        /// </summary>
        private void DoDataLoad(object sender, DoWorkEventArgs e)
        {
            // Locks are always taken in this order, email list first, while the Create methods
            // take only one lock each.
            lock (AddressBookEmailTypeaheads)
            {
                lock (AddressBookTypeaheads)
                {
                    AddressBookEmailTypeaheads.Clear();
                    AddressBookTypeaheads.Clear();

                    if (AddressBookGroups != null)
                    {
                        foreach (var g in AddressBookGroups.all_groups)
                        {
                            AddressBookTypeaheads.Add(new AddressData(g.name, g.id, g.name, true));
                        }
                    }

                    foreach (var c in Instance.AddressBook)
                    {
                        if (c.Type == ContactType.DistributionList)
                        {
                            AddressBookTypeaheads.Add(new AddressData(c.Distrolist_Name, c.Id, c.Distrolist_Name, true));
                        }
                        else
                        {
                            // If both name parts are empty, name is a single space, which
                            // IsNullOrWhiteSpace treats as no name.
                            var name = c.Name.FirstName + " " + c.Name.LastName;
                            var hasName = !string.IsNullOrWhiteSpace(name);

                            // Appended to every name or nickname label so the label carries
                            // AddressData.AddressSubstituteGuid in parentheses.
                            var contactGuidString = " (" + AddressData.AddressSubstituteGuid + ")";

                            if (!string.IsNullOrWhiteSpace(c.PrimaryEmail))
                            {
                                if (!hasName && string.IsNullOrWhiteSpace(c.Nickname))
                                {
                                    AddressBookTypeaheads.Add(new AddressData(c.Id, c.PrimaryEmail));
                                }
                                else
                                {
                                    if (hasName)
                                    {
                                        AddressBookTypeaheads.Add(new AddressData(name + contactGuidString, c.Id, c.PrimaryEmail));
                                    }
                                    if (!string.IsNullOrWhiteSpace(c.Nickname))
                                    {
                                        AddressBookTypeaheads.Add(new AddressData(c.Nickname + contactGuidString, c.Id, c.PrimaryEmail));
                                    }
                                }
                            }

                            // Secondary addresses equal to the primary are skipped here, but
                            // repeats inside Emails are left for the deduplication step.
                            foreach (EmailEntry email in c.Emails)
                            {
                                if (email.Value != c.PrimaryEmail)
                                {
                                    if (!hasName && string.IsNullOrWhiteSpace(c.Nickname))
                                    {
                                        AddressBookTypeaheads.Add(new AddressData(c.Id, email.Value));
                                    }
                                    else
                                    {
                                        if (hasName)
                                        {
                                            AddressBookTypeaheads.Add(new AddressData(name + contactGuidString, c.Id, email.Value));
                                        }
                                        if (!string.IsNullOrWhiteSpace(c.Nickname))
                                        {
                                            AddressBookTypeaheads.Add(new AddressData(c.Nickname + contactGuidString, c.Id, email.Value));
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(c.PrimaryEmail))
                            {
                                AddressBookEmailTypeaheads.Add(c.PrimaryEmail);
                            }

                            foreach (EmailEntry email in c.Emails)
                            {
                                if (email.Value != c.PrimaryEmail)
                                {
                                    AddressBookEmailTypeaheads.Add(email.Value);
                                }
                            }
                        }
                    }

                    // DeDupeSortedList is only ever called on a list that has just been sorted;
                    // the sort uses AddressData's default comparison.
                    AddressBookTypeaheads.Sort();
                    AddressBookTypeaheads.DeDupeSortedList();

                    AddressBookEmailTypeaheads.Sort();
                    AddressBookEmailTypeaheads.DeDupeSortedList();
                }
            }

            // Published after both locks are released; the count is read outside the lock.
            GlobalEventHandler.Instance.GetEvent<ContactsTypeaheadChangedEvent>().Publish(AddressBookTypeaheads.Count());
        }

        #region Timer/AutoUpdate settings

        /// <summary>
        /// Whenever the stored interval is zero or negative, the getter reloads
        /// PrefsHandler.AutoSaveSyncInterval, so setting 0 makes the next read fall back to the
        /// preference.
        /// </summary>
        private int AutoSaveOnHostInterval
        {
            get
            {
                if (0 >= _autoSaveOnHostInterval)
                {
                    _autoSaveOnHostInterval = PrefsHandler.AutoSaveSyncInterval;
                }
                return _autoSaveOnHostInterval;
            }
            set
            {
                _autoSaveOnHostInterval = value;
            }
        }

        private int _timerEventsPerUpdate = 1;
        /// <summary>
        /// Field initializers read these preferences once, when the instance is built; later
        /// preference changes do not reach these fields.
        /// </summary>
        private long _refreshMs = PrefCache.MailRefreshMs;
        /// <summary>
        /// Defaults to 30000 ms when the preference is absent.
        /// </summary>
        private long _maxGetMessageListWait = PrefCache.Instance.GetPref("TestConfig.GetMessageListMaxRefreshTime", 30000L, true);
        private DateTime _refreshThrottleCooldown = DateTime.MinValue;
        private object _refreshTimerLock = new object();
        private DateTime _lastGetMessageListReturn = DateTime.MinValue;
        private string _lastGetMessageListFolder = "";
        private bool _cyvinixIsActivated = true;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        private long _refreshCount = -1;
        private bool _needsFullFolderList = true;


        #endregion Timer/AutoUpdate settings

        #region Control methods

        // This is the methodset for managing activity for the timer and network
        private object _activeRequestsLock = new object();
        /// <summary>
        /// Created during field initialization, before the constructor body runs.
        /// </summary>
        private DispatcherTimer _idleTimer = MakeIdleTimer();


        /// <summary>
        /// Registered by AddActiveRequest as a response handler, so a request removes itself from
        /// _activeRequests once its response arrives. Removing a request that is already gone, for
        /// example after DropPendingMailRequests, does nothing.
        /// </summary>
        private bool CleanupActiveRequest(StreamOrString response, WebRequestState request)
        {
            lock (_activeRequestsLock)
            {
                _activeRequests.Remove(request);
            }
            return true;
        }

        /// <summary>
        /// The cleanup handler is attached before the request enters the set. The same request is
        /// returned so the call can be chained.
        /// </summary>
        private WebRequestState AddActiveRequest(WebRequestState request)
        {
            request.AddResponseHandler(new WebRequestDataReader(CleanupActiveRequest));
            lock (_activeRequestsLock)
            {
                _activeRequests.Add(request);
            }
            return request;
        }

        private int CountActiveRequests()
        {
            lock (_activeRequestsLock)
            {
                return _activeRequests.Count;
            }
        }

        /// <summary>
        /// Tells every tracked request to ignore its response and then empties the set. Their later
        /// cleanup callbacks therefore find nothing to remove.
        /// </summary>
        private void DropPendingMailRequests()
        {
            lock (_activeRequestsLock)
            {
                foreach (var ar in _activeRequests)
                {
                    ar?.IgnoreResponse();
                }
                _activeRequests.Clear();
            }
        }

        #endregion Control methods

        #region General Email Service Utilities

        /// <summary>
        /// String form of the Delete action type, computed once per instance.
        /// </summary>
        public string MessageActionTypeDelete { get; private set; } = MessageActionRequest.MessageActionType.Delete.ToString();
        #endregion General Email Service Utilities
        #region Singleton

        /// <summary>
        /// Creates the model on first access; later calls return that same object until
        /// ReleaseEmailModelInstance clears it.
        /// </summary>
        public static EmailModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EmailModel();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Never constructs: returns null before the first Instance call or after a release.
        /// </summary>
        public static EmailModel InstanceNoCreate
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Only clears the static reference. The next Instance access builds a fresh model, and
        /// code already holding the old one keeps using it.
        /// </summary>
        public static void ReleaseEmailModelInstance()
        {
            _instance = null;
        }

        #endregion Singleton

        #region Data and instance members

        public const string SHARED_ATAG = "SHARED.atag";
        public const string AtagPrefix = "EMAIL.atag.";
        public const string AtagNextValidationTimePrefix = "EMAIL.nextValidationTime.";
        public const string FolderIsLoaded = "EMAIL.Loaded.";
        public const string FolderCacheId = "EMAIL.CacheId.";
        public const string FolderContctx = "EMAIL.Contctx.";
        public const string FolderCountFails = "EMAIL.CountFails.";
        public const string FolderInProgresAtag = "EMAIL.InProgressAtag.";
        public const string AutomaticFlag = "automatic=true";
        public const string MessageActionAwaitingSync = "AwaitingSync";
        public const string MessageActionNonAction = "NonAction";
        /// <summary>
        /// A doubling series of 2, 4, 8 and 16 alongside _timerEventsPerUpdate, which starts at 1.
        /// </summary>
        private const int MAILBOX_CLOSED_EVENTS_PER_UPDATE = 2;
        private const int DEACTIVATED_EVENTS_PER_UPDATE = 4;
        private const int IDLE_EVENTS_PER_UPDATE = 8;
        private const int SLOWEST_IDLE_EVENTS_PER_UPDATE = 16;
        /// <summary>
        /// TimeSpan.TicksPerSecond is 10,000,000 ticks of 100 ns each.
        /// </summary>
        private const long TICKS_PER_SECOND = TimeSpan.TicksPerSecond;

        private static EmailModel _instance;
        private JavaScriptSerializer _serializer;
        private System.Timers.Timer _refreshTimer;
        private System.Timers.Timer _alvavikGroupUpdateTimer;
        private System.Timers.Timer _xobnificationTimer;
        private bool _accountMigratedToOath;
        private HashSet<WebRequestState> _activeRequests;
        private bool _aimPhoneBeaconFired;
        private int _autoSaveOnHostInterval;
        private bool _canAddToCurrentAttachmentsQueue;
        private bool _cyvinixIdle;
        private GetMessagesRequest _getMessagesInFolder;
        private bool _inboxRefreshStarted;
        private HashSet<string> _searchResultsIds;
        private bool _skipEmailCountUntilNextSync;
        private bool _CurrentFolderIsLocal;
        private string currentFolder;
        private long messageCount;
        private int messageProcessed;
        private int totalMessagesToProcess;
        private int spamCount;
        /// <summary>
        /// Cancellation sources keyed by local folder, held in a concurrent map so several threads
        /// can add and remove them.
        /// </summary>
        private ConcurrentDictionary<string, CancellationTokenSource> LocalFolderCancellations = new ConcurrentDictionary<string, CancellationTokenSource>();

        private IMailFolderConverter folderConvert = new JasMailFolderConverter();
        private readonly Logger logger = LogManager.GetLogger("EmailModel");
        private string lastRequestedFolderName = "";

        private object currentFolderLock = new object();
        private bool CheckDraftsCount { get; set; } = true;
        /// <summary>
        /// Re-reads the preference on every access (default 400) and narrows the long to int.
        /// </summary>
        private int MaxMessagesPerJasMessageAction
        {
            get
            {
                return (int)PrefCache.Instance.GetPref("Pref.MaxMessagesPerJasMessageAction", 400L, true);
            }
        }
        /// <summary>
        /// Re-read on every access, with a default of 10.
        /// </summary>
        private int MaxJasRequestsPerCall
        {
            get
            {
                return (int)PrefCache.Instance.GetPref("Pref.MaxJasRequestsPerCall", 10L, false);
            }
        }
        private AutoResetEvent syncMessagesCompletedEvent = new AutoResetEvent(false);
        private List<string> _messageListingActions = new List<string> { "GetMessageList", "SyncMessages" };
        private List<string> _messageAlteringActions = new List<string> { "GetMessage", "MessageAction" };
        private List<string> _messageChangingActions = new List<string> { "SendMessage", "SaveMessage" };
        // timestamps specifying the time that the last save action was initiated per message "AutoSaveId".
        // Used to throttle the save operations for AutoSave
        private Dictionary<string, DateTime> autoSaveTimestamps = new Dictionary<string, DateTime>();

        /// <summary>
        /// Cuts a raw response down to its header block. The code looks for the IP header match,
        /// then the Sid match, and if one is found cuts just after the next newline: a match at 40
        /// with a newline at 70 keeps characters 0 to 70. Otherwise it cuts at the regexEnds match.
        /// A cut of 0 or less, including a missing newline (-1 + 1), returns the whole trimmed
        /// text. Null becomes an empty string.
        /// </summary>
        public static string TrimFullHeaders(string rawResponse)
        {
            if (rawResponse == null)
            {
                rawResponse = string.Empty;
            }

            var headerMatch = regexXLanravexIp.Match(rawResponse);
            if (!headerMatch.Success)
            {
                headerMatch = regexXLanravexSid.Match(rawResponse);
            }

            var cutIndex = -1;
            if (headerMatch.Success && headerMatch.Index >= 0)
            {
                cutIndex = rawResponse.IndexOf("\n", headerMatch.Index) + 1;
            }
            else if (!headerMatch.Success)
            {
                var endMatch = regexEnds.Match(rawResponse);
                if (endMatch.Success)
                {
                    cutIndex = endMatch.Index;
                }
            }

            return cutIndex > 0 ? rawResponse.Substring(0, cutIndex).Trim() : rawResponse.Trim();
        }

        #endregion Data and instance members

        #region Ctor

        /// <summary>
        /// Private, so Instance is the only way to build one. It sets the default listing to newest
        /// received first and NewEmailCount to -1, and subscribes to folder-change, user-change and
        /// mailbox-closed events. RefreshStateCheckProc is started on the thread pool only when the
        /// JWS API is off.
        /// </summary>
        private EmailModel()
        {
            _serializer = new JavaScriptSerializer();
            _getMessagesInFolder = new GetMessagesRequest(null, GetMessagesRequest.SortType.Received, Jas.Enums.SortDirection.Descending);
            _accountMigratedToOath = false;
            _searchResultsIds = new HashSet<string>();
            SearchResults.ClearIfNeeded();

            NewEmailCount = -1;

            _activeRequests = new HashSet<WebRequestState>();

            Identities = new List<IdentityInfo>();

            SendAddresses = new List<SendAddressInfo>();

            GlobalEventHandler.Instance.GetEvent<FolderContentsChangedEvent>().Subscribe(HandleFolderContentsChangedEvent);
            UserAccount.ActiveUserChanged += OnOnlineChange;
            GlobalEventHandler.Instance.GetEvent<MailboxClosedEvent>().Subscribe(d => ClearSearchResults());
            if (!JwsSupport.UseJwsApi())
            {
                Task.Run(() => RefreshStateCheckProc());
            }
        }

        /// <summary>
        /// Finalizer: stops the idle timer and stops and disposes the refresh timer, if they exist.
        /// </summary>
        ~EmailModel()
        {
            if (null != _idleTimer)
            {
                _idleTimer.Stop();
                _idleTimer = null;
            }

            if (null != _refreshTimer)
            {
                _refreshTimer.Stop();
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }
        }
        #endregion Ctor

        #region Responses (Jas ctor)

        /// <summary>
        /// Consulted by IsSyncFailureJasError.
        /// </summary>
        private System.Collections.Generic.HashSet<string> syncFailureJasErrors = new System.Collections.Generic.HashSet<string>
        {
            "ERR24",  // expired HMAC webapi call
            "ERR138", // an error often seen when the mail back end server is getting restarted
            "ERR152", // missing bearer token
        };
        /// <summary>
        /// Retryable auth errors to try up to 3 times until handle as a hard failure.
        /// </summary>
        private HashSet<string> retryableJASAuthErrors = new HashSet<string>
        {
            "ERR401",
            "ERR1100",
            "ERR1101",
            "ERR1102",
            "ERR1103",
            "ERR1106",
            "ERR1107",
            "ERR1108",
            "ERR1109",
            "ERR1110",
            "ERR1120",
            "ERR1125",
            "ERR1126"
        };

        /// <summary>
        /// These auth errors will be handled as a hard failure.
        /// </summary>
        private HashSet<string> hardJASAuthErrors = new HashSet<string>
        {
            "ERR1104",
            "ERR1105",
            "ERR1111",
            "ERR1112",
            "ERR1113",
            "ERR1114",
            "ERR1115",
            "ERR1116",
            "ERR1117",
            "ERR1118",
            "ERR1119",
            "ERR1121",
            "ERR1122",
            "ERR1123",
            "ERR1124"
        };

        #endregion Responses (Jas ctor)
        
        #region Regex

        /// <summary>
        /// Matches messageAction":"Delete" with optional whitespace around the colon; no quote is
        /// required before messageAction.
        /// </summary>
        private Regex jasMessageActionDeleteMatch = new Regex("messageAction\"\\s*:\\s*\"Delete\"");

        #endregion Regex

        #region Send/Reply/Forward

        private List<SavedMessageInfo> savedMessagesInfo = new List<SavedMessageInfo>();
        private CancellationTokenSource signOutCancellation = new CancellationTokenSource();
        private object saveMessageLock = new object();

        /// <summary>
        /// Captures a quoted "folder" value, accepting \" escapes inside it; GeFolderFromParams
        /// uses it after URL decoding.
        /// </summary>
        private System.Text.RegularExpressions.Regex findFolderParam = new System.Text.RegularExpressions.Regex("\"folder\"\\s*:\\s*\"((?:\\\\\"|[^\"])*)");
        /// <summary>
        /// Same pattern shape as findFolderParam, for the "atag" value.
        /// </summary>
        private System.Text.RegularExpressions.Regex findAtagParam = new System.Text.RegularExpressions.Regex("\"atag\"\\s*:\\s*\"((?:\\\\\"|[^\"])*)");

        /// <summary>
        /// Defaults to 100 ms when the preference is absent.
        /// </summary>
        private long jasRetryDelayMs = PrefCache.Instance.GetPref("TestConfig.JasRetryDelay", 100L, true);
        private object _canAddToCurrentAttachmentsQueueLock = new object();

        #endregion Send/Reply/Forward


        /// <summary>
        /// The regex captures the value of the a query parameter after ? or &amp;, up to the next
        /// &amp; or the end: "...?x=1&amp;a=SyncMessages&amp;b=2" yields SyncMessages. The queue
        /// also receives the count 2 and these four action names.
        /// </summary>
        private WebRequestQueue _requestQueue = new WebRequestQueue(
            new Regex("(?:\\?|&)a=(.*?)(?:&|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase),
            2,
            new string[]
            {
                "SyncMessages", "ListFolders", "GetMessageList", "MessageAction"

            });

        #region Local Methods

        /// <summary>
        /// If the change carries neither an added/updated list nor a deleted list, or the bound
        /// list is empty, the whole binding is refreshed through UpdateDatabindingIfCurrentFolder.
        /// Otherwise the change is merged item by item through SyncDatabindingIfCurrentFolder,
        /// after an optional clear.
        /// </summary>
        private void HandleFolderContentsChangedEvent(FolderContentsChangedData changeInfo)
        {
            if ((null == changeInfo.AddedOrUpdated && null == changeInfo.Deleted) || 0 == CurrentFolderDataList.GetCount())
            {
                UpdateDatabindingIfCurrentFolder(changeInfo.FolderName, changeInfo.ClearDatabindingList);
            }
            else
            {
                // clear the databinding list so we can completely rebuild
                // from the backup in WireApi memory
                if (changeInfo.ClearDatabindingList)
                {
                    CurrentFolderDataList.Clear();
                }
                SyncDatabindingIfCurrentFolder(changeInfo);
            }
        }

        #endregion Local Methods

        #region Class Return Overloads

        /// <summary>
        /// Searches the folders that SelectManyNested yields through SubFolders, holding
        /// MailFolderUpdateLock, for the local folder whose path is Resources.LocalEmailRoot;
        /// returns null if none is found.
        /// </summary>
        public MailFolderBase LocalSavedRoot
        {
            get
            {
                lock (ObservableCollectionManager.MailFolderUpdateLock)
                {
                    return AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.IsLocal && f.Path == Resources.LocalEmailRoot);
                }
            }
        }

        /// <summary>
        /// Compares against the Folder value of a LocalStoreFolder built from folderPath rather
        /// than the raw path; returns null when no local folder matches.
        /// </summary>
        public MailFolderBase GetLocalFolder(string folderPath)
        {
            LocalStoreFolder localFolder = new LocalStoreFolder(folderPath);
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                return AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.IsLocal && f.Path == localFolder.Folder);
            }
        }

        /// <summary>
        /// Compares folder paths with folderPath exactly as given, under MailFolderUpdateLock.
        /// </summary>
        public bool FolderIsLocal(string folderPath)
        {
            LocalStoreFolder localFolder = new LocalStoreFolder(folderPath);
            lock (ObservableCollectionManager.MailFolderUpdateLock)
            {
                return AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.IsLocal && f.Path == folderPath) != null;
            }
        }

        /// <summary>
        /// Returns null outside the JWS API, and the inbox id for a blank name. Otherwise it tries,
        /// in order: a top-level AllMailFolders entry with that path, JwsSupport's lookup, and the
        /// lookup again without a leading '/'. For example, "/Archive" falls back to
        /// GetFolderId("Archive"). The new- and old-mail resource names map to the inbox if
        /// everything else fails.
        /// </summary>
        public string GetJwsFolderId(string folderName)
        {
            if (!JwsSupport.UseJwsApi())
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return JwsSupport.Instance.INBOX_FOLDER;
            }
            String folderId = AllMailFolders.FirstOrDefault(m => m.Path == folderName)?.Id;
            if (string.IsNullOrEmpty(folderId))
            {
                folderId = JwsSupport.Instance.GetFolderId(folderName);
                if (null == folderId && true == folderName?.StartsWith("/"))
                {
                    folderId = JwsSupport.Instance.GetFolderId(folderName.Substring(1));
                }
            }
            if (string.IsNullOrEmpty(folderId))
            {
                if (Resources.NewMailFolder == folderName || Resources.OldMailFolder == folderName)
                {
                    folderId = JwsSupport.Instance.INBOX_FOLDER;
                }
            }
            return folderId;
        }

        /// <summary>
        /// The setter compares and stores under currentFolderLock and publishes FolderChangedEvent
        /// only on a real change, after releasing that lock. Setting the same value twice raises
        /// one event.
        /// </summary>
        public string CurrentFolder
        {
            get
            {
                lock (currentFolderLock)
                {
                    return currentFolder;
                }
            }
            set
            {
                bool updated = false;
                lock (currentFolderLock)
                {
                    if (currentFolder != value)
                    {
                        currentFolder = value;
                        updated = true;
                    }
                }
                if (updated)
                {
                    lock (ObservableCollectionManager.MailFolderUpdateLock)
                    {
                        // fall back to a temporary MailFolderBase just so we can publish an event
                        MailFolderBase f = AllMailFolders.FirstOrDefault(d => d.Path == value) ?? new MailFolderBase(value, "");

                        GlobalEventHandler.Instance.GetEvent<FolderChangedEvent>().Publish(f);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the suggestion, or CurrentFolder when the suggestion is blank, only if the mailbox
        /// is open and a non-local folder with that path exists. Any other case, such as a local
        /// folder or a closed mailbox, gives the inbox's Jas name.
        /// </summary>
        public string GetFolderWithDefault(string suggestedFolder = null)
        {
            string folder = MailFolderType.Inbox.GetJasType(false);
            if (string.IsNullOrWhiteSpace(suggestedFolder))
            {
                suggestedFolder = CurrentFolder;
            }
            if (MailBox.IsOpen() && !string.IsNullOrWhiteSpace(suggestedFolder))
            {
                if (AllMailFolders.SelectManyNested(f => f.SubFolders).Any(f => f.Path == suggestedFolder && !f.IsLocal))
                {
                    folder = suggestedFolder;
                }
            }
            return folder;
        }

        /// <summary>
        /// False when no folder is current or the mailbox is closed; otherwise true only if a local
        /// folder has the current path.
        /// </summary>
        public bool IsCurrentFolderLocal()
        {
            if (string.IsNullOrEmpty(currentFolder) || MailBox.IsOpen() == false)
            {
                return false;
            }
            return AllMailFolders.SelectManyNested(f => f.SubFolders).Any(f => f.Path == currentFolder && f.IsLocal);
        }

        public long NewEmailCount { get; set; }

        /// <summary>
        /// Assigns on the UI thread and raises PropertyChanged by hand, because NewEmailCount is a
        /// plain auto-property that does not notify.
        /// </summary>
        public void UpdateNewEmailCount(long count)
        {
            QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                NewEmailCount = count;
                this.OnPropertyChanged(() => NewEmailCount);
            });

        }

        /// <summary>
        /// SetProperty raises PropertyChanged only when the new value differs from the stored one.
        /// </summary>
        public long MessageCount
        {
            get
            {
                return messageCount;
            }
            set
            {
                this.SetProperty(ref messageCount, value);
            }
        }

        #endregion Class Return Overloads

        #region UI binded members

        private SqlExecuteSupport _sqlExcute = new SqlExecuteSupport("emailList", typeof(EmailRow), true);

        public List<QuavaVex.Models.AddressBook.alvavik.GroupInfo> _missingCreatedGroups
        {
            get;
            private set;
        } = new List<QuavaVex.Models.AddressBook.alvavik.GroupInfo>();
        public object missingGroupLocker
        {
            get;
            private set;
        } = new object();

        #endregion UI binded members
    }
}
