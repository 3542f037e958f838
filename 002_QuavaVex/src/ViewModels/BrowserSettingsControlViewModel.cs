/*
 * Backs the browser settings and website preference tabs. It exposes the LANRAVEXBrowserSettings
 * singleton, command objects for buttons and context menus, and lists read lazily from the active
 * user's database: saved passwords, excluded domains and allowed popup domains. Static change
 * events from the model types keep the saved-password and excluded-domain lists current instead of
 * re-reading them, and a text filter narrows both lists through their default collection views.
 * Allowed popup domains live in a collection shared through ObservableCollectionManager and are
 * written straight to the database on add and remove. Cleanup must be called when the view goes
 * away to detach the static event handlers and the event-aggregator subscription.
 */
namespace QuavaVex.ViewModels
{
    using QuavaVex.Events;
    using QuavaVex.Ext;
    using QuavaVex.Models;
    using QuavaVex.Properties;
    using QuavaVex.Util;
    using QuavaVex.Views;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Mvvm;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Data.Linq;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using MVM = QuavaVex.Models.LANRAVEXBrowserSettings.BrowserPrefCategory;
    using WIAP = QuavaVex.Models.WebIdAndPassword;
    using XD = QuavaVex.Models.ExcludedDomain;

    /// <summary>
    /// view-model for My Account's Browser Setting's Settings and Website Preferences tab control.
    /// </summary>
    public class BrowserSettingsControlViewModel : BindableBase
    {
        public class BrowserSettingsShareApi
        {
            Action _openSaveToFavorites;

            int _windowHashCode;

            public void closeWindow() { }

            public void toMail(string url, string title) { }

            public void toToolbar(string url, string title) { }

            public void toFavorites(string url, string title) { }

            public void print() { }

            /// <summary>
            /// Returns whatever the static settings helper produces for the argument true; no
            /// instance state of this class is used.
            /// </summary>
            public string historyToSocialShares()
            {
                return QuavaVex.Models.LANRAVEXBrowserSettings.HistoryToSocialShares(true);
            }
        }

        /// <summary>
        /// Token from the AllowListChangedEvent subscription, kept so Cleanup can unsubscribe; it
        /// is set back to null there so a second Cleanup call does nothing.
        /// </summary>
        Microsoft.Practices.Prism.PubSubEvents.SubscriptionToken _allowListChangedToken = null;
        public BrowserSettingsShareApi shareApi { get; private set; }

        /// <summary>
        /// Backing field for SearchFilter; it starts empty, which both filter procedures treat as
        /// match-everything.
        /// </summary>
        string searchFilter = string.Empty;

        /// <summary>
        /// Filled once in the constructor with "Chrome" and/or "Firefox" for each browser the
        /// import handler detects; RunBrowserImport compares SelectedBrowser against lower-case
        /// forms of these names.
        /// </summary>
        ObservableCollection<string> _installedBrowsers = new ObservableCollection<string>();
        public ObservableCollection<string> InstalledBrowsers
        {
            get { return _installedBrowsers; }
        }

        /// <summary>
        /// Commands that act on SelectedSavedPassword or SelectedNeverSave read the selection when
        /// they execute, not when they are created, so they follow whatever is selected at that
        /// moment.
        /// </summary>
        public BrowserSettingsControlViewModel()
        {
            Settings = LANRAVEXBrowserSettings.Instance;
            shareApi = new BrowserSettingsShareApi();
            AddPopupInclusionCommand = new DelegateCommand(AddAllowedDomain);
            RemoveAllowedPopupDomainCommand = new DelegateCommand<string>(RemoveAllowedPopupdDomain);
            MarketResearchButton = new DelegateCommand(() => { CommandHandler.Instance.HandleCommand(Resources.BrowserSettingMarketingPreferences); });
            ClearFootprintsCommand = new DelegateCommand(OnClearFootprints);
            ManageSearchHistoryCommand = new DelegateCommand(() => { CommandHandler.Instance.HandleCommand(Resources.BrowserSettingManageSearchHistoryUrl); });

            PlayBlockedPopupSoundCommand = new DelegateCommand(() => {
                AudioHandler.PlayWavFile(AudioHandler.WavFileEnum.PopupBlock);
            });
            ResetSecurityCommand = new DelegateCommand(() => { LANRAVEXBrowserSettings.Instance.Reset(MVM.security); });
            ResetPopupCommand = new DelegateCommand(() => { LANRAVEXBrowserSettings.Instance.Reset(MVM.popups); });
            ResetTabCommand = new DelegateCommand(() => { LANRAVEXBrowserSettings.Instance.Reset(MVM.tabs); });

            RemoveExcludedDomainCommand = new DelegateCommand<XD>((domain) => {
                // A null command parameter is ignored.
                if (domain != null) domain.Delete();
            });
            DeleteSavedPasswordCommand = new DelegateCommand<WIAP>(DeleteSavedPassword);
            CopyUsernameCommand = new DelegateCommand(() => {
                StringUtil.SafeClipboardText(SelectedSavedPassword.Id);
            });
            CopyPasswordCommand = new DelegateCommand(() => {
                StringUtil.SafeClipboardText(SelectedSavedPassword.WebPassword);
            });
            CopySavedPasswordUrlCommand = new DelegateCommand(() => {
                StringUtil.SafeClipboardText(SelectedSavedPassword.Domain);
            });
            GoToSavedPasswordUrlCommand = new DelegateCommand(() => {
                CommandHandler.Instance.HandleCommand(SelectedSavedPassword.Domain);
            });
            CopyExcludedDomainUrlCommand = new DelegateCommand(() => {
                StringUtil.SafeClipboardText(SelectedNeverSave.Domain);
            });
            GoToExcludedDomainUrlCommand = new DelegateCommand(() => {
                CommandHandler.Instance.HandleCommand(SelectedNeverSave.Domain);
            });
            RemoveSavedPasswordCommand = new DelegateCommand(() => { DeleteSavedPassword(SelectedSavedPassword); });
            MoveToNeverSaveCommand = new DelegateCommand(() => { MoveToNeverSave(SelectedSavedPassword); });
            EditSavedPasswordCommand = new DelegateCommand(() => { EditSavedPassword(SelectedSavedPassword); });
            RemoveNeverSaveCommand = new DelegateCommand(() => { DeleteNeverSave(SelectedNeverSave); });
            RunBrowserImportCommand = new DelegateCommand(RunBrowserImport);
            GotoImportTabCommand = new DelegateCommand(() => { CommandHandler.Instance.HandleCommand(new CommandData("settings", "browser - import")); });

            // These events are static, so each handler keeps this instance reachable and updating
            // its lists until Cleanup detaches it.
            WIAP.SavedPasswordChanged += WebIdAndPassword_SavedPasswordChanged;
            XD.ExcludedDomainChanged += ExcludedDomain_ExcludedDomainChanged;

            // Reading ExcludedDomains and SavedPasswords here triggers their lazy database load,
            // so the backing fields are non-null by the time the change handlers below use them
            // directly; the filter predicate is attached to these views later by SearchFilter.
            FilteredExcludedDomains = CollectionViewSource.GetDefaultView(ExcludedDomains);
            FilteredSavedPasswords = CollectionViewSource.GetDefaultView(SavedPasswords);

            // The payload is ignored; raising PropertyChanged for AllowedPopupDomains makes
            // bindings re-read the shared collection whenever an allow-list change is published.
            _allowListChangedToken = GlobalEventHandler.Instance.GetEvent<AllowListChangedEvent>().Subscribe((addedOrRemoved) => {
                OnPropertyChanged(() => AllowedPopupDomains);
            });
            if (BrowserImportHandler.Instance.IsChromeInstalled()) InstalledBrowsers.Add("Chrome");
            if (BrowserImportHandler.Instance.IsFirefoxInstalled()) InstalledBrowsers.Add("Firefox");
        }

        /// <summary>
        /// Reverses the subscriptions made in the constructor, so the static model events stop
        /// holding and updating this instance once its view is gone.
        /// </summary>
        public void Cleanup()
        {
            WIAP.SavedPasswordChanged -= WebIdAndPassword_SavedPasswordChanged;
            XD.ExcludedDomainChanged -= ExcludedDomain_ExcludedDomainChanged;
            if (null != _allowListChangedToken)
            {
                GlobalEventHandler.Instance.GetEvent<AllowListChangedEvent>().Unsubscribe(_allowListChangedToken);
                _allowListChangedToken = null;
            }
        }

        public string SearchFilter
        {
            get { return searchFilter; }
            set {
                // SetProperty returns false when the value is unchanged, so repeating the same
                // text refreshes nothing.
                if (SetProperty(ref searchFilter, value)) {
                    // The predicate is attached only the first time non-empty text arrives; after
                    // that it stays attached and Refresh re-runs it. Clearing the text refreshes
                    // with an empty SearchFilter, for which the predicates pass every item, so the
                    // full list returns without detaching the filter. Example: typing "mail" keeps
                    // an entry whose Domain is "Mail.example.com".
                    if (FilteredExcludedDomains.Filter != null)
                        FilteredExcludedDomains.Refresh();
                    else if (!String.IsNullOrEmpty(searchFilter))
                        FilteredExcludedDomains.Filter = ExcludedDomainFilterProc;
                    if (FilteredSavedPasswords.Filter != null)
                        FilteredSavedPasswords.Refresh();
                    else if (!String.IsNullOrEmpty(searchFilter))
                        FilteredSavedPasswords.Filter = SavedPasswordFilterProc;
                }
            }
        }

        public LANRAVEXBrowserSettings Settings { get; private set; }

        /// <summary>
        /// Gets or sets the new allowed site.
        /// </summary>
        /// <value>
        /// The new allowed site.
        /// </value>
        public string NewAllowedSite
        {
            get { return _newAllowedSite; }
            set
            {
                // Raises PropertyChanged on every set, even for an unchanged value, so clearing
                // the text after an add always reaches the bound text box.
                _newAllowedSite = value;
                OnPropertyChanged(() => NewAllowedSite);
            }
        }

        /// <summary>
        /// Gets the saved passwords.
        /// </summary>
        /// <value>
        /// The saved passwords.
        /// </value>
        private string _newAllowedSite;
        private ObservableCollection<WIAP> _savedPasswords;
        public ICollectionView FilteredSavedPasswords { get; private set; }
        public ObservableCollection<WIAP> SavedPasswords
        {
            get{
                // Loaded once per instance from the active screenname's user context, newest
                // LastUsed first; a null table leaves an empty collection. The change handler
                // inserts new entries at index 0, which keeps the newest-first order for
                // additions.
                if (_savedPasswords == null) {
                    using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true)) {
                        Table<WIAP> table = Database.Instance.GetTable<WIAP>(ctx);
                        if (table != null) {
                            var query = table.OrderByDescending(x => x.LastUsed);
                            _savedPasswords = new ObservableCollection<WIAP>(query);
                        }
                    }
                    if (_savedPasswords == null)
                        _savedPasswords = new ObservableCollection<WIAP>();
                }
                return _savedPasswords;
             }
        }

        /// <summary>
        /// Gets the exclude Domain table.
        /// </summary>
        /// <value>
        /// The excluded domains.
        /// </value>
        private ObservableCollection<XD> _excludedDomains;
        public ICollectionView FilteredExcludedDomains { get; private set; }
        public ObservableCollection<XD> ExcludedDomains
        {
            get {
                if (_excludedDomains == null) {
                    using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true)) {
                        Table<XD> table = Database.Instance.GetTable<XD>(ctx);
                        if (table != null) {
                            // Rows whose Domain is null or empty are dropped at load, and no
                            // ordering is applied.
                            _excludedDomains = new ObservableCollection<XD>(table.Where(row => row.Domain != null && row.Domain != ""));
                        }
                    }
                    if (_excludedDomains == null)
                        _excludedDomains = new ObservableCollection<XD>();
                }
                return _excludedDomains;
            }
        }

        /// <summary>
        /// Both are built on first use by TestableAddAllowedDomain and shared across instances;
        /// _containsDot needs a word character, a dot and another word character, and
        /// _stripAfterSlash removes everything from the first slash on.
        /// </summary>
        private static Regex _containsDot = null;
        private static Regex _stripAfterSlash = null;

        /// <summary>
        /// Called when [add allowed popup site].
        /// </summary>
        public bool TestableAddAllowedDomain()
        {
            // The result is false only when the normalized text is not an acceptable host name; a
            // valid domain that is already stored still returns true and clears the input without
            // inserting anything.
            bool result = true;
            if (null == _containsDot)
                _containsDot = new Regex(@"\w\.\w");
            if (null == _stripAfterSlash)
                _stripAfterSlash = new Regex(@"\/[\s\S]*");

            using (var context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, readOnly: true)) {
                var newSite = (NewAllowedSite ?? string.Empty).ToLower();
                Uri uri;
                if (Uri.TryCreate(newSite, UriKind.Absolute, out uri))
                    newSite = uri.Host;
                else
                    newSite = _stripAfterSlash.Replace(newSite, "");
                // Empty text gives Unknown and is rejected; a bare name like "intranet" passes
                // CheckHostName but has no dot, so "localhost" is the only dotless name accepted.
                if (Uri.CheckHostName(newSite) != UriHostNameType.Unknown && (_containsDot.IsMatch(newSite) || "localhost" == newSite))
                {
                    // Need to at least throw out http:// from users attempting to fully specific addresses.
                    if (!string.IsNullOrEmpty(newSite))
                    {
                        var tbl = Database.Instance.GetTable<AllowedPopupDomain>(context);
                        var resultTest = tbl.Where(row => row.Domain == newSite);
                        // Inserts and submits only when no row with this exact domain exists, then
                        // adds it to the shared in-memory list so every binding to that list shows
                        // it without a reload.
                        if (resultTest.Count() == 0)
                        {
                            var newDomain = new AllowedPopupDomain { Domain = newSite };
                            tbl.InsertOnSubmit(newDomain);
                            Database.Instance.Submit(context);
                            AllowedPopupDomains.Add(newSite);
                        }
                    }
                    // Cleared on success and on a duplicate alike, but left in place on failure so
                    // AddAllowedDomain can quote the rejected text in its message.
                    NewAllowedSite = "";
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }
        private void AddAllowedDomain()
        {
            // On rejection, the invalid-domain message is shown with the input formatted into it,
            // and nothing is written.
            if (false == TestableAddAllowedDomain())
            {
                DialogHandler.ShowLanravexMessage(QuavaVex.Properties.Resources.BrowserSettingsInvalid, string.Format(QuavaVex.Properties.Resources.BrowserSettingsBadDomainName, NewAllowedSite));
            }
        }

        /// <summary>
        /// Removed a domain from the allowed popup table.
        /// </summary>
        /// <param name="domain"></param>
        private void RemoveAllowedPopupdDomain(string domain)
        {
            // A null domain does nothing. Otherwise every stored row equal to the domain is
            // deleted, and the entry is removed from the shared list even when no row matched.
            if (domain != null)
            {
                using (var context = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, readOnly: true))
                {
                    var tbl = Database.Instance.GetTable<AllowedPopupDomain>(context);

                    IQueryable<AllowedPopupDomain> resultTest = tbl.Where(row => row.Domain == domain);
                    if (resultTest != null && 0 < resultTest.Count())
                    {
                        tbl.DeleteAllOnSubmit(resultTest);
                        Database.Instance.Submit(context);
                    }

                    AllowedPopupDomains.Remove(domain);
                }
            }
        }

        /// <summary>
        /// Handy short cut to pull from the common pool.
        /// </summary>
        ObservableCollectionWithAppend<string> _allowedPopupDomains => ObservableCollectionManager.AllowedPopupDomains;

        /// <summary>
        /// The flag is an instance field, so each new view-model reads the table and passes its
        /// domains to Append on the shared collection at its first access; the collection itself
        /// outlives this instance.
        /// </summary>
        bool _allowedPopupDomainsInitialized = false;
        /// <summary>
        /// Gets or sets the Allowed Domain table.
        /// 
        /// Will clear from the commont ObservableCollectionManager pool and re initialize from DB.
        /// </summary>
        /// 
        // AllowedPopup domain section on the user website preferences page. The table 
        // holds user-specified sites to which to allow popups. On v11 We store these 
        // as a common collection to share with popup control, wrenched from DB 
        // only one time per run.
        public ObservableCollectionWithAppend<string> AllowedPopupDomains
        {
            get
            {
                if(!_allowedPopupDomainsInitialized)
                {
                    using (var ctx = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
                    {
                        Table<AllowedPopupDomain> tbl = Database.Instance.GetTable<AllowedPopupDomain>(ctx);
                        if (tbl != null)
                        {
                            // ToList materializes the domains before the context is disposed at
                            // the end of the using block.
                            List<string> domains = tbl.Select(row => row.Domain).ToList();
                            _allowedPopupDomains.Append(domains);
                        }
                    }
                    _allowedPopupDomainsInitialized = true;
                }
                return _allowedPopupDomains;
            }
        }

        /// <summary>
        /// Checkbox flags read by RunBrowserImport; the Firefox branch uses only ImportBookmarks.
        /// </summary>
        public bool ImportBookmarks { get; set; }
        public bool ImportPasswords { get; set; }

        /// <summary>
        /// The HTML radiobutton group that controls which browser to Import form uses a 
        /// two-way-binded IsChecked radiocontrol to update this property with which browser
        /// is specified for importing.
        /// </summary>
        public string SelectedBrowser { get; set; } // Takes chrome|firefox

        void OnClearFootprints()
        {
            WindowManager.Instance.ShowFormByName("QuavaVex.Views.ClearFootprintsNow", "", true);
        }

        void RunBrowserImport()
        {
            // A null or unknown name matches neither case, and nothing happens; ToLower lets
            // "Chrome" from InstalledBrowsers match "chrome".
            switch ((SelectedBrowser ?? string.Empty).ToLower())
            {
                case "chrome":
                    bool proceed = true;
                    // Keeps prompting while Chrome is running: Retry re-checks, and Cancel ends
                    // the loop and skips the import, so the import runs only after a check finds
                    // Chrome closed.
                    while (proceed && BrowserImportHandler.IsChromeRunning())
                    {
                        if (DialogHandler.ShowLanravexMessage(Resources.Error, Resources.QuitChromeBeforeImportPrompt, "", false, true, "Retry") == MessageBoxEx.SelectedButton.Cancel)
                            proceed = false;
                    }
                    if (proceed)
                    {
                        // Sends one combined or single command chosen from the two flags; with
                        // both flags off, no command is sent.
                        if (ImportBookmarks && ImportPasswords)
                            CommandHandler.Instance.HandleCommand("importChromeBookmarksAndPasswords");
                        else if (ImportPasswords)
                            CommandHandler.Instance.HandleCommand("importChromePasswords");
                        else if (ImportBookmarks)
                            CommandHandler.Instance.HandleCommand("importChromeBookmarks");
                    }
                    break;
                case "firefox":
                    // Only bookmarks are imported from Firefox; ImportPasswords has no effect for
                    // this browser.
                    if (ImportBookmarks)
                        CommandHandler.Instance.HandleCommand("importFirefoxBookmarks");
                    break;
            }
        }

#region Saved Passwords
        WIAP _selectedSavedPassword = null;

        public WIAP SelectedSavedPassword
        {
            set {
                // A reference comparison skips redundant notifications;
                // EnableSavedPasswordContextMenu is raised alongside because it is computed from
                // the same field.
                if(value != _selectedSavedPassword) {
                    _selectedSavedPassword = value;
                    OnPropertyChanged("SelectedSavedPassword");
                    OnPropertyChanged("EnableSavedPasswordContextMenu");
                }
            }
            get { return _selectedSavedPassword; }
        }// SelectedSavedPassword


        XD _selectedNeverSave = null;

        public XD SelectedNeverSave
        {
            set {
                // Same pattern as SelectedSavedPassword, paired with EnableNeverSaveContextMenu.
                if(value != _selectedNeverSave) {
                    _selectedNeverSave = value;
                    OnPropertyChanged("SelectedNeverSave");
                    OnPropertyChanged("EnableNeverSaveContextMenu");
                }
            }
            get { return _selectedNeverSave; }
        }// SelectedNeverSave

        /// <summary>
        /// Computed on read, so bindings see a change only because the selection setters raise this
        /// name.
        /// </summary>
        public bool EnableSavedPasswordContextMenu => _selectedSavedPassword != null;

        public bool EnableNeverSaveContextMenu =>  _selectedNeverSave != null;

        /// <summary>
        /// A delete removes the event's item. An update is matched on both Domain and Id and copies
        /// WebPassword and LastUsed onto the existing object, leaving its position unchanged. An
        /// unmatched item is treated as new and put at the top.
        /// </summary>
        void WebIdAndPassword_SavedPasswordChanged(object sender, WIAP.SavedPasswordChangedEventArgs eventArgs)
        {
            if (eventArgs.IsDelete) {
                _savedPasswords.Remove(eventArgs.Item);
            } else {
                var entry = _savedPasswords.FirstOrDefault(p => p.Domain == eventArgs.Item.Domain && p.Id == eventArgs.Item.Id);
                if (entry != null) {
                    entry.WebPassword = eventArgs.Item.WebPassword;
                    entry.LastUsed = eventArgs.Item.LastUsed;
                } else {
                    _savedPasswords.Insert(0, eventArgs.Item);
                }
            }
        }

        /// <summary>
        /// Every non-delete change is inserted at index 0; there is no match-and-update step as in
        /// the saved-password handler.
        /// </summary>
        void ExcludedDomain_ExcludedDomainChanged(object sender, XD.ExcludedDomainChangedEventArgs eventArgs)
        {
            if (eventArgs.IsDelete) {
                _excludedDomains.Remove(eventArgs.Item);
            } else {
                _excludedDomains.Insert(0, eventArgs.Item);
            }
        }

        /// <summary>
        /// Passes every item while SearchFilter is empty, and any object that is not an XD.
        /// Otherwise an item needs a non-empty Domain that contains the filter text, compared in
        /// lower case.
        /// </summary>
        bool ExcludedDomainFilterProc(object obj)
        {
            var result = true;
            if (!String.IsNullOrEmpty(SearchFilter)) {
                var xd = obj as XD;
                if (xd != null) {
                    result = (!String.IsNullOrEmpty(xd.Domain) && xd.Domain.ToLower().Contains(SearchFilter.ToLower()));
                }
            }
            return result;
        }

        /// <summary>
        /// Same rules, but an item passes when either Domain or Id contains the text. Example: the
        /// filter "bob" keeps an entry with Id "Bob@x" even when its Domain does not match.
        /// </summary>
        bool SavedPasswordFilterProc(object obj)
        {
            var result = true;
            if (!String.IsNullOrEmpty(SearchFilter)) {
                var wiap = obj as WIAP;
                if (wiap != null) {
                    var lower = SearchFilter.ToLower();
                    result = (!String.IsNullOrEmpty(wiap.Domain) && wiap.Domain.ToLower().Contains(lower)) ||
                                (!String.IsNullOrEmpty(wiap.Id) && wiap.Id.ToLower().Contains(lower));
                }
            }
            return result;
        }

        /// <summary>
        /// Command to delete a saved password from the list in the "settings-browser-general" tab
        /// </summary>
        void DeleteSavedPassword(WebIdAndPassword webIdToDelete)
        {
            // Deletes only after the user confirms with OK; this method does not touch
            // SavedPasswords, which changes only through the SavedPasswordChanged handler.
            if (webIdToDelete != null && ShowDeleteWebPasswordWarning(webIdToDelete.Domain))
            {
                webIdToDelete.Delete();
            }
        }
        void DeleteNeverSave(XD domainToDelete)
        {
            if (domainToDelete != null && ShowDeleteWebPasswordWarning(domainToDelete.Domain))
            {
                domainToDelete.Delete();
            }
        }
        /// <summary>
        /// Shared by both delete paths; any button other than OK counts as a refusal.
        /// </summary>
        bool ShowDeleteWebPasswordWarning(string domain)
        {
            var result = DialogHandler.ShowLanravexMessage(Resources.BrowserSettingsRemoveDomainMessageTitle, String.Format(Resources.BrowserSettingsRemoveDomainConfirmationFormatString, domain),
                    hasIconButton: true) == MessageBoxEx.SelectedButton.OK;
            return result;
        }
        void MoveToNeverSave(WebIdAndPassword movedPassword)
        {
            if (movedPassword != null)
            {
                //Confirm the action.
                var result = DialogHandler.ShowLanravexMessage(Resources.BrowserSettingsRemoveDomainMessageTitle, String.Format(Resources.BrowserSettingsRemoveDomainConfirmationFormatString, movedPassword.Domain),
                        hasIconButton: true) == MessageBoxEx.SelectedButton.OK;

                // After the same confirmation, the domain is written to the exclusion table
                // through Database.Instance.UserContext before the saved password is deleted.
                if (result)
                {
                    //Remove the existing password.
                    var excludeDomain = new XD {Domain = movedPassword.Domain};
                    excludeDomain.InsertOrUpdate(Database.Instance.UserContext);
                    movedPassword.Delete();
                }
            }
        }
        void EditSavedPassword(WebIdAndPassword movedPassword)
        {
            // Opens a modal edit window owned by the main window; the entry is passed by ref, and
            // ShowDialog blocks until the window closes.
            SavedWebPasswordEdit addSite = new SavedWebPasswordEdit();
            addSite.SetItemData(ref movedPassword);
            addSite.Owner = Application.Current.MainWindow;
            addSite.ShowDialog();
        }

#endregion //Saved Passwords

        /// <summary>
        /// Each command is assigned once in the constructor and bound by the view; the private
        /// setters keep them fixed for the instance's lifetime.
        /// </summary>
        public ICommand AddPopupInclusionCommand { get; private set; }
        public ICommand RemoveAllowedPopupDomainCommand { get; private set; }
        public ICommand MarketResearchButton { get; private set; }
        public ICommand ClearFootprintsCommand { get; private set; }
        public ICommand ManageSearchHistoryCommand { get; private set; }
        public ICommand PlayBlockedPopupSoundCommand { get; private set; }
        public ICommand ResetSecurityCommand { get; private set; }
        public ICommand ResetPopupCommand { get; private set; }
        public ICommand ResetTabCommand { get; private set; }
        public ICommand RemoveExcludedDomainCommand { get; private set; }
        public ICommand DeleteSavedPasswordCommand { get; private set; }
        public ICommand RunBrowserImportCommand { get; private set; }
        public ICommand GotoImportTabCommand { get; private set; }

        #region Context Menus
        /// <summary>
        /// These context-menu commands act on the current SelectedSavedPassword or
        /// SelectedNeverSave; the Enable...ContextMenu properties tell the view whether a selection
        /// exists.
        /// </summary>
        public ICommand CopyUsernameCommand { get; private set; }
        public ICommand CopyPasswordCommand { get; private set; }
        public ICommand CopySavedPasswordUrlCommand { get; private set; }
        public ICommand GoToSavedPasswordUrlCommand { get; private set; }
        public ICommand CopyExcludedDomainUrlCommand { get; private set; }
        public ICommand GoToExcludedDomainUrlCommand { get; private set; }
        public ICommand RemoveSavedPasswordCommand { get; private set; }
        public ICommand MoveToNeverSaveCommand { get; private set; }
        public ICommand EditSavedPasswordCommand { get; private set; }
        public ICommand RemoveNeverSaveCommand { get; private set; }
        #endregion //Context Menus
    } // BrowserSettingsControlViewModel
} // QuavaVex.ViewModels
