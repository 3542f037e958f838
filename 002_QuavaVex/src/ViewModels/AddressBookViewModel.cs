/*
 * Runs the address book screen. It keeps a sidebar tree of filters (all contacts, categories and
 * distribution lists) and a list of contact header view models mirrored from EmailModel. Both are
 * exposed through filtered and sorted collection views, and the selected contact is rendered into
 * an HTML card from an embedded template. User actions arrive as Prism commands or drag-and-drop
 * and go to EmailModel or JwsSupport as async calls; their callbacks mostly end in
 * RefreshAddressBook, which re-syncs through SyncAddrssBookData and restores the selected filter
 * and contact. SelectedGroupFilter is the main control point: choosing a distribution list fetches
 * it, and the filter predicate then reads that fetched list to decide membership.
 */
namespace QuavaVex.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.IO;

    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.Mvvm;

    using Jas.Parameters.AddressBook;
    using QuavaVex.Properties;
    using QuavaVex.Util;
    using QuavaVex.Util.Commands;
    using QuavaVex.Enums;
    using QuavaVex.Models;
    using QuavaVex.Models.AddressBook;
    using QuavaVex.Models.AddressBook.Jas;
    using QuavaVex.Models.AddressBook.alvavik;
    using QuavaVex.MailInterfaces;
    using GongSolutions.Wpf.DragDrop;
    using QuavaVex.ExtensionMethods;
    using QuavaVex.Jws;
    using QuavaVex.Events;
    using QuavaVex.Attributes;
    using Views;
    using QuavaVex.Jas;

    using System.Windows.Controls;

    using NLog;

    using CefSharp;
    using Newtonsoft.Json;

    using System.IO.Compression;
    using Newtonsoft.Json.Serialization;

    public class AddressBookViewModel : BindableBase, IDisposable, IDropTarget
    {
        /// <summary>
        /// Property names used in sort descriptions. Relevance also doubles as the default sort
        /// preference value read in the constructor.
        /// </summary>
        private const string Relevance = "Relevance";
        private const string ContactName = "ContactName";
        /// <summary>
        /// Preference key for the chosen sort. It holds a column binding path, which is written by
        /// OnSortMenuCommand and mapped back to a column at startup.
        /// </summary>
        private const string AddressBookSortPref = "AddressBook.SortType";

        private static Logger logger = LogManager.GetLogger("AddressBookVM");

        // This ensures we don't get wonky properties.
        private readonly string GroupEditorViewType = typeof(ManageGroup).ToString();

        // Holds the selected groupFilter
        private GroupFilter selectedGroupFilter = null;

        // Holds selected contact
        private ContactHeaderViewModel selectedContact = null;
        /// <summary>
        /// Row index into the filtered ContactList view, where -1 means no row.
        /// OnSelectedGroupFilterChanged resets it to 0 or -1 after every filter change.
        /// </summary>
        private int selectedIndex = -1;

        // Holds the contact's html
        private string addressCardMarkup = null;

        // Holds the quick find criteria
        private string quickFindCriteria;

        // Holds the sort arrow the UI should use for the column.
        private string sortByDescription;

        /// <summary>
        /// Ad URL before cache busting, set once in the constructor and possibly replaced by an
        /// alpha-channel preference. Each ad refresh reapplies the cache buster to this base rather
        /// than rebuilding the URL.
        /// </summary>
        private readonly string _bannerAdUrlBase = string.Empty;

        private readonly string _towerAdUrlBase = string.Empty;

        /// <summary>
        /// Full contact record for the selected header, filled asynchronously by ShowContactDetail.
        /// It stays null while a fetch is pending, which keeps the edit and full-view commands
        /// disabled.
        /// </summary>
        private IContact contactDetails;

        private bool canUseGroupOptions;

        /// <summary>
        /// Multi-selection pushed in by the view. Several members call Any() or Count() on it, so
        /// each read walks the sequence again.
        /// </summary>
        private IEnumerable<ContactHeaderViewModel> selectedContacts;

        private bool isBusy;

        private bool isPrinting;

        /// <summary>
        /// The fully fetched distribution list for the current filter. It is set only when the
        /// fetch callback confirms the filter still points to the same list. FilterContactList
        /// reads its contact uid list, so while it is null a list filter shows no contacts.
        /// </summary>
        private IMailList selectedGroup;

        /// <summary>
        /// Lock objects registered with BindingOperations.EnableCollectionSynchronization for
        /// Groups and Contacts. WPF takes these locks when the bound views read the collections.
        /// </summary>
        private object GroupsLock = new object();

        private object ContactsLock = new object();

        public MailSettings Settings { get { return MailSettings.Instance; } }

        /// <summary>
        /// True only when a category subgroup is selected and the filtered view holds at least one
        /// contact. RefreshCanSendMailFlags re-announces this flag and the group flag below after
        /// filter changes and list fetches.
        /// </summary>
        public bool CanSendMailToCategory { get { return CategorySelected && !ContactList.IsEmpty; } }

        public bool CanSendMailToGroup { get { return DistributionListSelected && !ContactList.IsEmpty; } }

        /// <summary>
        /// Set once in the constructor from the active account's ad support flag.
        /// </summary>
        public bool ShowAd { get; private set; }

        public bool IsBusy
        {
            get { return this.isBusy; }
            set { this.SetProperty(ref this.isBusy, value); }
        }

        /// <summary>
        /// Setting this refreshes the contact view, because the filter predicate reads this list's
        /// contact uids. The refresh goes through StartOnUiThread since the setter is also reached
        /// from fetch callbacks.
        /// </summary>
        private IMailList SelectedGroup
        {
            get { return this.selectedGroup; }
            set
            {
                this.selectedGroup = value;
                this.StartOnUiThread(() =>
                {
                    this.ContactList.Refresh();
                }, false);
            }
        }

        /// <summary>
        /// Changing the selection re-evaluates whether the delete and edit commands can run, and
        /// announces EditEnabled. Other selection-based properties are not announced here.
        /// </summary>
        public IEnumerable<ContactHeaderViewModel> SelectedContacts
        {
            get { return this.selectedContacts; }
            set
            {
                this.selectedContacts = value;
                ((DelegateCommand)this.DeleteContactsCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)this.EditContactCommand).RaiseCanExecuteChanged();
                this.OnPropertyChanged(() => this.EditEnabled);
            }
        }

        /// <summary>
        /// Root sidebar nodes whose SubGroups hold one GroupFilter per category or per list. Both
        /// roots carry a null Filter, which keeps them out of CategorySelected,
        /// DistributionListSelected and the drag targets.
        /// </summary>
        public GroupFilter Categories { get; set; }

        public GroupFilter DistriblutionLists { get; set; }

        private ObservableCollectionWithAppend<GroupFilter> Groups { get; set; }

        /// <summary>
        /// Backing collection for ContactList. It holds the address book entries of type Contact,
        /// plus header models built from a list's bare addresses while a list with no contact uids
        /// is selected.
        /// </summary>
        private ObservableCollectionWithAppend<ContactHeaderViewModel> Contacts { get; set; }

        public ICollectionView GroupList { get; private set; }

        /// <summary>
        /// Default view over Contacts, using FilterContactList as its predicate and the chosen sort
        /// descriptions. Actions that work on what is visible, such as mailing a category,
        /// enumerate this view rather than Contacts.
        /// </summary>
        public ICollectionView ContactList { get; private set; }

        private AdRefresher _adRefresher;
        private string _bannerAdUrl;

        private string _towerAdUrl;

        public string AddressCardMarkup
        {
            get { return addressCardMarkup; }
            set { SetProperty(ref addressCardMarkup, value); }
        }

        public string BannerAdUrl
        {
            get { return _bannerAdUrl; }
            set { SetProperty(ref _bannerAdUrl, value); }
        }

        public string TowerAdUrl
        {
            get { return _towerAdUrl; }
            set { SetProperty(ref _towerAdUrl, value); }
        }

        public string SortByDescription
        {
            get { return sortByDescription; }
            set { this.SetProperty(ref this.sortByDescription, value); }
        }

        /// <summary>
        /// Generic command routed through OnCommand, which passes its string parameter straight to
        /// CommandHandler. CanExecuteCommand always returns true.
        /// </summary>
        public ICommand AbButton { get; private set; }
        public ICommand AbSortMenu { get; private set; }
        /// <summary>
        /// Plain send, Cc and Bcc use the selected contacts. SendGroupMailCommand and
        /// SendCategoryMailCommand pass groupMail as true, so SendMail reads the selected list or
        /// the visible category members instead.
        /// </summary>
        public ICommand SendMailCommand { get; private set; }
        public ICommand CcCommand { get; private set; }
        public ICommand BccCommand { get; private set; }
        public ICommand EditContactCommand { get; private set; }
        public ICommand FullViewCommand { get; private set; }
        public ICommand AddContactCommand { get; private set; }
        public ICommand AddGroupCommand { get; private set; }
        public ICommand AddCategoryCommand { get; private set; }
        public ICommand AddContactToGroupCommand { get; private set; }
        public ICommand AddContactToCategoryCommand { get; private set; }
        public ICommand DeleteGroupCommand { get; private set; }
        public ICommand EditGroupCommand { get; private set; }
        public ICommand EditGroupOrCategoryCommand { get; private set; }
        public ICommand SendGroupMailCommand { get; private set; }

        public ICommand DeleteContactsCommand { get; private set; }
        public ICommand RemoveContactsCommand { get; private set; }
        public ICommand PrintCommand { get; private set; }
        public ICommand AddToGroup { get; private set; }
        public ICommand SetCategory { get; private set; }
        public ICommand RemoveFromGroupOrCategory { get; private set; }
        public ICommand EditCategoryCommand { get; private set; }
        public ICommand DeleteCategoryCommand { get; private set; }
        public ICommand SendCategoryMailCommand { get; private set; }

        // Add or remove a contact column
        public ICommand AddOrRemoveColumnCommand { get; private set; }

        // Select font size in Settings
        public ICommand AddressBookSettingsTextSizeCommand { get; set; }


        // Selected group filter
        // Does UI updates / contact list updates from filter change.
        public GroupFilter SelectedGroupFilter
        {
            get { return this.selectedGroupFilter; }
            set
            {
                // The follow-up work runs only when SetProperty reports a change. Assigning the
                // same GroupFilter again therefore neither refetches a list nor resets the row
                // selection.
                if (this.SetProperty(ref this.selectedGroupFilter, value))
                {
                    this.OnSelectedGroupFilterChanged();
                    this.OnPropertyChanged(() => this.GroupFilteredAddresses);
                    this.OnPropertyChanged(() => this.RemoveGroupDisplay);
                }
            }
        }

        /// <summary>
        /// Non-empty only for a category or list filter. In both cases it is the remove label
        /// followed by the filter's display name.
        /// </summary>
        public string RemoveGroupDisplay
        {
            get
            {
                return this.SelectedGroupFilter?.Grouping == GroupingType.ByCategory
                            ? Resources.MoveContactContextRemoveFromGroup + this.SelectedGroupFilter.DisplayName
                            : this.SelectedGroupFilter?.Grouping == GroupingType.ByDistributionList
                                                ? Resources.MoveContactContextRemoveFromGroup + this.SelectedGroupFilter.DisplayName
                                                : string.Empty;
            }
        }

        public Visibility GroupFilteredAddresses
        {
            get
            {
                var grouping = this.SelectedGroupFilter;

                return grouping?.Grouping == GroupingType.ByCategory || grouping?.Grouping == GroupingType.ByDistributionList ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // The currently selected contact, for display.

        public ContactHeaderViewModel SelectedContact
        {
            get { return this.selectedContact; }
            set
            {
                // ShowContactDetail runs only when the selection actually changes, so selecting
                // the same header again does not refetch its details.
                if (this.SetProperty(ref this.selectedContact, value))
                {
                    this.ShowContactDetail(this.selectedContact);
                }
            }
        }

        public int SelectedIndex
        {
            get { return this.selectedIndex; }
            set
            {
                this.SetProperty(ref this.selectedIndex, value);
            }
        }

        // Quick find criteria

        public string QuickFindCriteria
        {
            get { return this.quickFindCriteria; }
            set
            {
                // A change reruns FilterContactList over every item. That predicate ANDs the
                // quick-find match with the current group filter.
                if (this.SetProperty(ref this.quickFindCriteria, value))
                {
                    this.ContactList.Refresh();
                }
            }
        }

        /// <summary>
        /// Set by the view through SetUpdateSortArrow. OnSortMenuCommand calls it with the sort
        /// path so the column header arrow follows the sort. It is skipped while null, which is the
        /// case during construction.
        /// </summary>
        public Action<String, ListSortDirection> UpdateSortArrow { get; private set; }


        public void SetUpdateSortArrow(Action<String, ListSortDirection> updateAction)
        {
            this.UpdateSortArrow = updateAction;
        }


        public IContact ContactDetails
        {
            get
            {
                return this.contactDetails;
            }

            set
            {
                // Only assigning a different instance raises CanExecuteChanged for edit and full
                // view, whose predicates compare this record's Uid with the selected header's Id.
                // No PropertyChanged is raised for this property.
                if (this.contactDetails != value)
                {
                    this.contactDetails = value;
                    ((DelegateCommand)this.EditContactCommand).RaiseCanExecuteChanged();
                    ((DelegateCommand)this.FullViewCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool CanUseGroupOptions
        {
            get
            {
                return this.canUseGroupOptions;
            }

            set
            {
                this.SetProperty(ref this.canUseGroupOptions, value);
            }
        }

        public bool ContactSelected
        {
            get
            {
                return this.SelectedContacts?.Any() ?? false;
            }
        }

        public bool SingleContactSelected
        {
            get
            {
                // Count() walks the selection. A null selection gives false, because a null count
                // is never equal to 1.
                return this.SelectedContacts?.Count() == 1;
            }
        }

        public bool DistributionListSelected
        {
            get
            {
                // Requires the Filter to be an IMailList, so the Groups root node, whose Filter is
                // null, never counts as a selected list.
                return this.SelectedGroupFilter != null
                        && this.SelectedGroupFilter.Grouping == GroupingType.ByDistributionList
                        && this.SelectedGroupFilter.Filter is IMailList;
            }
        }

        public string RemoveFromText
        {
            get
            {
                // Reads the name from the fetched SelectedGroup, which is set only after the fetch
                // for the current list filter has completed.
                return this.DistributionListSelected
                            ? Resources.RemoveContactFrom + " " + this.SelectedGroup.Name
                            : Resources.RemoveContactFromNoSelection;
            }
        }

        public bool CategorySelected
        {
            get
            {
                // The root Categories node has a null Filter and fails the string test. A category
                // subgroup carries its name as a string Filter.
                return this.SelectedGroupFilter != null
                        && this.SelectedGroupFilter.Grouping == GroupingType.ByCategory
                        && this.SelectedGroupFilter.Filter is string
                        && !string.IsNullOrWhiteSpace(this.SelectedGroupFilter.Filter?.ToString());
            }
        }

        public bool DistributionListOrGroupSelected
        {
            get
            {
                // Unlike the two checks above, this one tests only Grouping, so the Categories and
                // Groups root nodes also count as selected.
                return this.SelectedGroupFilter != null
                        && (this.SelectedGroupFilter.Grouping == GroupingType.ByDistributionList || this.SelectedGroupFilter.Grouping == GroupingType.ByCategory);
            }
        }

        public string UserName { get; private set; }

        private static string templateContent = string.Empty;

        /// <summary>
        /// Read lazily from the ContactDetailsTemplate.html entry inside the embedded zip resource,
        /// then cached in the static field for every instance. Any failure, such as a missing
        /// resource or entry, is logged and leaves the cache empty. The next read then tries again,
        /// and until one succeeds, cards are built from an empty template.
        /// </summary>
        private static string TemplateContent
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(templateContent))
                    {
                        Assembly assembly = Assembly.GetExecutingAssembly();
                        using (Stream resourceZip = assembly.GetManifestResourceStream("QuavaVex.htmlresources.zip"))
                        {
                            using (ZipArchive archive = new ZipArchive(resourceZip, ZipArchiveMode.Read))
                            {
                                ZipArchiveEntry entry = archive.GetEntry("ContactDetailsTemplate.html");
                                using (StreamReader reader = new StreamReader(entry.Open()))
                                {
                                    templateContent = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                catch (Exception unhandledException)
                {
                    logger.Error(unhandledException, "AddressBookViewModel.templateContent - Unable to read in QuavaVex.HTMLResources.zip/ContactDetailsTemplate.html");
                }

                return templateContent;
            }
        }

        public bool IsPrinting
        {
            get
            {
                return isPrinting;
            }
            private set
            {
                SetProperty(ref isPrinting, value);
            }
        }

        public string PrimaryContactHeader
        {
            get
            {
                return Resources.PrimaryEmail;
            }
        }

        /// <summary>
        /// Re-announced at the end of OnSelectedGroupFilterChanged, because it depends on the
        /// selected filter.
        /// </summary>
        public bool CanDeleteCategory
        {
            get
            {
                // Can only delete a category below the root and not the default one
                return this.SelectedGroupFilter?.Grouping == GroupingType.ByCategory && !this.SelectedGroupFilter.RootLevel && !EmailModel.IsDefaultCategory(this.SelectedGroupFilter.DisplayName);
            }
        }

        private GridLength _groupColumnWidth;
        /// <summary>
        /// The setter persists the width under Position.ABGroupColumnWidth immediately. The
        /// constructor's first assignment, made from the stored preference, therefore writes that
        /// same value back.
        /// </summary>
        public GridLength GroupColumnWidth
        {
            get => this._groupColumnWidth;
            set
            {
                this._groupColumnWidth = value;
                PrefCache.Instance.SetPref("Position.ABGroupColumnWidth", this._groupColumnWidth.Value, false);
                this.OnPropertyChanged(nameof(GroupColumnWidth));
            }
        }

        private GridLength _cardColumnWidth;
        /// <summary>
        /// Same behaviour as the group column: every assignment is written to
        /// Position.ABCardColumnWidth at once.
        /// </summary>
        public GridLength CardColumnWidth
        {
            get => this._cardColumnWidth;
            set
            {
                this._cardColumnWidth = value;
                PrefCache.Instance.SetPref("Position.ABCardColumnWidth", this._cardColumnWidth.Value, false);
                this.OnPropertyChanged(nameof(CardColumnWidth));
            }
        }

        /// <summary>
        /// Drive the checked states of the font size menu. SetAddressBookTextSize changes the
        /// underlying setting.
        /// </summary>
        public bool UsingSmallFont => MailSettings.Instance.AddressBookFontSize == FontSize.Small;

        public bool UsingMediumFont => MailSettings.Instance.AddressBookFontSize == FontSize.Medium;

        public bool UsingLargeFont => MailSettings.Instance.AddressBookFontSize == FontSize.Large;

        public bool UsingExtraLargeFont => MailSettings.Instance.AddressBookFontSize == FontSize.ExtraLarge;

        /// <summary>
        /// Menu item collections that GroupMenuItems and CategoryMenuItems fill on the first read
        /// that finds them empty.
        /// </summary>
        private ObservableCollection<MenuItem> _groupMenuItems = new ObservableCollection<MenuItem>();
        private ObservableCollection<MenuItem> _categoryMenuItems = new ObservableCollection<MenuItem>();

        public AddressBookViewModel()
        {
            // Default ad URLs built from the banner and tower parameter resources. The banner may
            // be swapped for its alternate below.
            string bannerAdUrl = new AdUrlBuilder(Resources.Ad_AddressBook_Banner_Params).ToString();
            string towerAdUrl = new AdUrlBuilder(Resources.Ad_AddressBook_Tower_Params).ToString();

            int adTime = AdRefresher.DefaultMinMsecsForAutoRefresh;

            // The A/B branch runs only when alternate banner parameters exist. The refresh
            // interval is parsed from the test's value. The alternate banner is used only before
            // the test expires and when that value differs from the test's default primary value.
            // For example, a value equal to the default keeps the normal banner but still sets the
            // interval.
            if (!string.IsNullOrWhiteSpace(Resources.Ad_AddressBook_Banner_Params_Alt))
            {
                adTime = int.Parse(AbTest.Get20SecondAdAbTest().GetValue());
                if (DateTime.UtcNow <= AbTest.Get20SecondAdAbTest().Expiration
                    && adTime.ToString() != AbTest.Get20SecondAdAbTest().DefaultPrimaryValue)
                {
                    bannerAdUrl = new AdUrlBuilder(Resources.Ad_AddressBook_Banner_Params_Alt).ToString();
                }
                // Reports the chosen refresh interval as an event each time this branch runs.
                Metrics.Instance.TrackEvent("AddressBookAdRefreshTime", new Dictionary<string, string>()
                {
                    { "c_str1", $"{adTime}" }
                });
            }

            // Adds the address book business metric to both URLs. The results are kept as bases so
            // that ad refreshes only need to reapply the cache buster.
            _bannerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(bannerAdUrl, BusinessMetricType.AddressBook);
            _towerAdUrlBase = BusinessMetrics.Instance.FormatAdUrlWithBusinessMetric(towerAdUrl, BusinessMetricType.AddressBook);

            this.ShowAd = UserAccount.Active.IsAdSupported;

            // On the alpha channel, a single preference key overrides both bases. When it holds a
            // value, the banner and the tower load the same URL.
            if (UpdateHandler.ReleaseChannel == "alpha")
            {
                _bannerAdUrlBase = PrefCache.Instance.GetPref("TestConfig.AddressBookAdOverride", _bannerAdUrlBase, true);
                _towerAdUrlBase = PrefCache.Instance.GetPref("TestConfig.AddressBookAdOverride", _towerAdUrlBase, true);
            }

            BannerAdUrl = this._bannerAdUrlBase.ApplyCacheBuster();
            TowerAdUrl = this._towerAdUrlBase.ApplyCacheBuster();

            // Widths default to 150 and 300 when no preference is stored.
            this.GroupColumnWidth = new GridLength(PrefCache.Instance.GetPref("Position.ABGroupColumnWidth", 150d, false));
            this.CardColumnWidth = new GridLength(PrefCache.Instance.GetPref("Position.ABCardColumnWidth", 300d, false));

            this.AbButton = new DelegateCommand<string>(this.OnCommand, this.CanExecuteCommand);

            this.AbSortMenu = new DelegateCommand<ContactColumnsIds?>(
                    param => { this.OnSortMenuCommand(param); });

            this.SendMailCommand = new DelegateCommand(() => { this.SendMail(); });
            this.CcCommand = new DelegateCommand(() => { this.SendMail(SendOption.Cc); });
            this.BccCommand = new DelegateCommand(() => { this.SendMail(SendOption.Bcc); });

            // Both mail-to-group commands read .Value from their nullable parameter, so the
            // binding must supply a SendOption.
            this.SendGroupMailCommand = new DelegateCommand<SendOption?>((SendOption? sendOption) => this.SendMail(sendOption.Value, true));

            this.EditContactCommand = new DelegateCommand(this.EditSelectedContact, this.CanEditSelectedContact);
            this.FullViewCommand = new DelegateCommand(this.FullViewSelectedContact, CanFullViewSelectedContact);

            this.AddContactCommand = new DelegateCommand(this.AddContact);
            this.AddGroupCommand = new DelegateCommand(this.AddGroup);
            this.AddCategoryCommand = new DelegateCommand(this.AddCategory);

            this.AddContactToGroupCommand = new DelegateCommand<string>(this.AddContactToGroup);
            this.AddContactToCategoryCommand = new DelegateCommand<string>(this.AddContactToCategory);

            this.DeleteGroupCommand = new DelegateCommand(this.DeleteGroup);
            this.RemoveContactsCommand = new DelegateCommand(this.RemoveContacts);
            this.EditGroupCommand = new DelegateCommand(this.EditGroup);
            this.EditGroupOrCategoryCommand = new DelegateCommand(this.EditGroupOrCategory);
            this.DeleteContactsCommand = new DelegateCommand(this.DeleteContacts, this.CanDeleteContacts);

            this.PrintCommand = new DelegateCommand<IWebBrowser>(this.Print, this.CanPrint);

            this.AddToGroup = new DelegateCommand<string>(this.AddContactsToDistributionGroup);

            this.SetCategory = new DelegateCommand<string>(this.SetCategoryOnContacts);

            this.RemoveFromGroupOrCategory = new DelegateCommand(this.RemoveFromGrouping);

            this.EditCategoryCommand = new DelegateCommand(this.EditCategory);

            this.DeleteCategoryCommand = new DelegateCommand(this.DeleteCategory);

            this.SendCategoryMailCommand = new DelegateCommand<SendOption?>((SendOption? sendOption) => this.SendMail(sendOption.Value, true));

            // Toggles one column bit in Settings.ContactColumns. For example, with ContactColumns
            // at 5 (bits 1 and 4) and a column id of 4, the bit is set, so the result is 5 & ~4 =
            // 1. Toggling again gives 1 | 4 = 5. When Settings raises PropertyChanged for
            // ContactColumns, OnSettingChanged can move the sort back to relevance if the sorted
            // column was hidden.
            this.AddOrRemoveColumnCommand = new DelegateCommand<ContactColumnsIds?>((ContactColumnsIds? columnId) =>
            {
                if (columnId.HasValue)
                {
                    if ((Settings.ContactColumns & (uint)columnId.Value) != 0)
                    {
                        Settings.ContactColumns &= ~(uint)columnId.Value;
                    }
                    else
                    {
                        Settings.ContactColumns |= (uint)columnId.Value;
                    }
                }
            });

            this.AddressBookSettingsTextSizeCommand = new DelegateCommand<FontSize?>(this.SetAddressBookTextSize);

            // Setup grouping

            GroupFilter allContacts = new GroupFilter(Resources.AllContacts, GroupingType.ShowAll, string.Empty, true);
            // Root nodes: All Contacts has ShowAll grouping and an empty-string Filter. Categories
            // and Groups have null Filters and only hold subgroups, and Groups starts expanded.
            this.Categories = new GroupFilter(Resources.Categories, GroupingType.ByCategory, null, true);
            this.DistriblutionLists = new GroupFilter(Resources.Groups, GroupingType.ByDistributionList, null, true) { IsExpanded = true };

            this.Groups = new ObservableCollectionWithAppend<GroupFilter>
            {
                allContacts,
                this.Categories,
                this.DistriblutionLists
            };

            this.Contacts = new ObservableCollectionWithAppend<ContactHeaderViewModel>();

            // Registers the lock objects so the bound views stay consistent while async callbacks
            // add or remove items in these collections.
            BindingOperations.EnableCollectionSynchronization(this.Groups, this.GroupsLock);
            BindingOperations.EnableCollectionSynchronization(this.Contacts, this.ContactsLock);

            // build GroupList
            this.GroupList = CollectionViewSource.GetDefaultView(this.Groups);

            // build ContactList
            this.ContactList = CollectionViewSource.GetDefaultView(Contacts);

            // The stored preference is a binding path, the same value OnSortMenuCommand saves as
            // SortType, and the string overload maps it back to a column. This must come after
            // ContactList is assigned, because sorting edits that view's SortDescriptions.
            string sortPref = PrefCache.Instance.GetPref(AddressBookSortPref, Relevance);

            this.OnSortMenuCommand(sortPref);

            // Falls back to relevance if the restored sort column is hidden by the current column
            // settings.
            CorrectSortIfNotMatched();

            Settings.PropertyChanged += OnSettingChanged;

            // The predicate is installed before the initial filter is chosen, so the first refresh
            // already filters.
            this.ContactList.Filter = new Predicate<object>(this.FilterContactList);

            // Selecting All Contacts runs OnSelectedGroupFilterChanged while Contacts is still
            // empty, which leaves SelectedIndex at -1. SyncAddrssBookData then fills the sidebar
            // subgroups and Contacts from EmailModel.
            this.SelectedGroupFilter = allContacts;
            this.SyncAddrssBookData();

            UserAccount.ActiveUserChanged += this.UserAccount_ActiveUserChanged;

            // These global events lead to non-forced refreshes. ContactDeleteConfirmed delivers
            // the mode chosen in the confirmation that DeleteContacts starts.
            GlobalEventHandler.Instance.GetEvent<ContactsUpdated>().Subscribe(this.OnContactUpdated);
            GlobalEventHandler.Instance.GetEvent<DistributionListUpdated>().Subscribe(this.OnDistributionListUpdated);
            GlobalEventHandler.Instance.GetEvent<ContactCategoryAdded>().Subscribe(this.OnContactCategoryAdded);

            // subscribe to view's event
            GlobalEventHandler.Instance.GetEvent<ContactDeleteConfirmed>().Subscribe(this.OnDeleteConfirmed);

            this.UserName = UserAccount.ActiveScreenname;

            // The refresher raises RefreshAd at the chosen interval, and the handler reapplies the
            // cache buster to both ad URLs.
            _adRefresher = new AdRefresher("addressBookAd", adTime);
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;
        }

        /// <summary>
        /// Keeps the sort on a column that is still shown. It finds the column whose resource
        /// string equals SortByDescription. If that column's bit is set in ContactColumns, the sort
        /// stays; otherwise it switches to Relevance. If no column matches the description, nothing
        /// changes.
        /// </summary>
        public void CorrectSortIfNotMatched()
        {
            if (Resources.Relevance == this.SortByDescription)
            {
                return;
            }
            foreach (var c in Enum.GetValues(typeof(ContactColumnsIds)))
            {
                var message = c as ContactColumnsIds?;
                if (message == null)
                {
                    continue;
                }
                if (string.Compare(this.SortByDescription, message.Value.GetEnumAttribute<ResourceStringAttribute>()?.ResourceString) == 0)
                {
                    // Casting the nullable to uint gives the column's bit. The sort is kept only
                    // while that bit is set in the column settings.
                    if ((Settings.ContactColumns & (uint)message) != 0)
                    {
                        return;
                    }
                    this.OnSortMenuCommand(ContactColumnsIds.Relevance);
                    return;
                }
            }
        }

        /// <summary>
        /// Only ContactColumns changes matter here; other settings, such as the font size, are
        /// ignored.
        /// </summary>
        private void OnSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(Settings.ContactColumns))
            {
                CorrectSortIfNotMatched();
            }
        }

        /// <summary>
        /// Opens the group editor in category mode without data, for creating a category.
        /// </summary>
        private void AddCategory()
        {
            CommandHandler.Instance.HandleCommand(new CommandData()
            {
                form = GroupEditorViewType,
                ContextObject = new ManageGroupParameters()
                {
                    Type = ManageGroupParameters.DataType.Category,
                }
            }, null);
        }

        /// <summary>
        /// Once the user confirms, every contact whose category equals the selected name goes to
        /// BulkUpdateContactsCategories with the default empty category, which clears it.
        /// FilterContactList then shows those contacts under the uncategorized label named in the
        /// prompt.
        /// </summary>
        private void DeleteCategory()
        {
            if (this.CanDeleteCategory)
            {
                // Confirm delete
                if (DialogHandler.ShowLanravexMessage(
                            Resources.Category,
                            string.Format(Resources.DeleteCategoryConfirmation, this.SelectedGroupFilter.DisplayName, Resources.CategoryUncategorized),
                            string.Empty,
                            false,
                            true,
                            Resources.Delete) == QuavaVex.Views.MessageBoxEx.SelectedButton.OK)
                {
                    this.BulkUpdateContactsCategories(this.Contacts.Where(contact => contact.Source?.Category == this.SelectedGroupFilter.DisplayName).Select(contact => contact.Id));
                }
            }
        }

        /// <summary>
        /// Passes the category name and a list of its member headers taken from Contacts, not just
        /// the rows visible after quick find, to the group editor.
        /// </summary>
        private void EditCategory()
        {
            if (this.CategorySelected)
            {
                CommandHandler.Instance.HandleCommand(new CommandData()
                {
                    form = GroupEditorViewType,
                    ContextObject = new ManageGroupParameters()
                    {
                        Type = ManageGroupParameters.DataType.Category,
                        Data = new Tuple<string, IEnumerable<ContactHeaderViewModel>>(this.SelectedGroupFilter.DisplayName, this.Contacts.Where(contact => contact?.Source?.Category == this.SelectedGroupFilter.DisplayName).ToList())
                    }
                }, null);
            }
        }

        /// <summary>
        /// Sort key for printed items: contacts and mail lists sort by Name, and anything else or a
        /// null name sorts as the empty string, so OrderBy never sees null.
        /// </summary>
        private string GetDisplayName(object arg)
        {
            string retVal = string.Empty;
            if (arg is IContact)
            {
                retVal = ((IContact)arg).Name;
            }
            else if (arg is IMailList)
            {
                retVal = ((IMailList)arg).Name;
            }

            return retVal ?? string.Empty;
        }

        /// <summary>
        /// Disabled during a print run; Print also returns early in that case.
        /// </summary>
        private bool CanPrint(IWebBrowser arg)
        {
            return !this.IsPrinting;
        }

        /// <summary>
        /// Prints either the selected contacts or all of them. After the dialog it starts fetching
        /// contact records (and, for all contacts, each distribution list). It then injects a
        /// hidden print iframe into the browser, feeds it JSON through populateTable, and sends the
        /// iframe's resulting HTML to the print preview command. Once IsPrinting has been set, each
        /// branch below clears it again.
        /// </summary>
        async private void Print(IWebBrowser browser)
        {
            if (this.IsPrinting) { return; }

            AddressBookPrint dlg = new AddressBookPrint();

            if (dlg.ShowDialog() == true && browser != null)
            {
                this.IsPrinting = true;

                // Only the all-contacts choice also fetches distribution lists. Otherwise the
                // fetched records are narrowed to the current selection.
                bool allContacts = dlg.Selection == QuavaVex.Enums.PrintSelection.AllContacts;

                Task<IEnumerable<IMailList>> fetchDLists = null;
                IEnumerable<IMailList> mailLists = null;

                // The fetch callback completes this source. Task.Run unwraps the returned Task, so
                // awaiting fetchContacts waits for the callback rather than only for the request
                // call.
                TaskCompletionSource<IEnumerable<IContact>> result = new TaskCompletionSource<IEnumerable<IContact>>();
                Task<IEnumerable<IContact>> fetchContacts = Task.Run(() =>
                {
                    string requestid;

                    QuavaVex.Jws.JwsSupport.Instance.FetchAllAddresses(out requestid, null, (ContactsByRankResponse response) =>
                    {
                        // A null response yields an empty list instead of a fault, so printing
                        // continues with lists only.
                        if (response == null)
                        {
                            result.TrySetResult(new List<IContact>());
                            return;
                        }

                        try
                        {
                            // Keeps every record when printing all contacts, otherwise only
                            // records whose id matches a selected header's id. Where and Select
                            // are lazy, so the filtering and conversion happen when the records
                            // are enumerated later.
                            result.TrySetResult(
                                    response.contactsWithRanks.Where(
                                        c => allContacts || (this.SelectedContacts.Select(d => d.Id)).Contains(c.id))
                                            .Select((ContactTransfer address) => { return address.ConvertToContactDataContainer(); }));
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Exception while fetching all contacts for printing.");
                            result.TrySetException(ex);
                        }
                    });

                    return result.Task;
                });

                if (allContacts)
                {
                    fetchDLists = Task.Run<IEnumerable<IMailList>>(() =>
                    {
                        List<IMailList> retVal = new List<IMailList>();
                        // Assigned inside the task, but the awaited result replaces it before it
                        // is used.
                        mailLists = this.ExtractGroups();
                        foreach (IMailList group in mailLists)
                        {
                            // Groups are fetched one after another. The loop waits at most one
                            // second per group and keeps a group only if its fetch completed in
                            // that time. For example, with three groups where the second reply
                            // never arrives or is cancelled, the printout carries the first and
                            // third.
                            var fetchGroup = Task.Run(() =>
                            {
                                TaskCompletionSource<AddressBookData> fetchGroupResult = new TaskCompletionSource<AddressBookData>();
                                string requestid;

                                QuavaVex.Jws.JwsSupport.Instance.FetchGroup(out requestid, group.Uid, null, (GetGroupResponse response) =>
                                {
                                    if (response != null)
                                    {
                                        var groupResult = response.ConvertToAddressBookData();
                                        fetchGroupResult.TrySetResult(groupResult);
                                    }
                                    else
                                    {
                                        // A null response cancels the task, so WhenAny returns at
                                        // once and the group is skipped.
                                        fetchGroupResult.TrySetCanceled();
                                    }
                                }, null);

                                return fetchGroupResult.Task;
                            });

                            Task.WhenAny(fetchGroup, Task.Delay(TimeSpan.FromSeconds(1))).Wait();

                            if (fetchGroup.Status == TaskStatus.RanToCompletion)
                            {
                                retVal.Add(fetchGroup.Result);
                            }
                        }

                        return retVal;
                    });
                }

                // Creates a hidden, off-screen iframe named toPrint that loads the print template.
                // It does so only when the page has no iframe at all, so repeated prints do not
                // stack frames.
                string jsTemplate = @"var frames = document.getElementsByTagName('iframe'); var f; if (frames.length==0) {{f = document.createElement('iframe'); f.name = 'toPrint'; f.style.position = 'absolute'; f.style.top = '-100px'; f.style.width = '50px'; f.style.height = '50px'; f.src='waol-embed://QuavaVex.htmlresources.zip/AddressBookPrintTemplate.html'; document.body.appendChild(f); }} ";

                JavascriptResponse setResult = null;
                try
                {
                    var mainFrame = browser.GetBrowser().MainFrame;

                    setResult = await mainFrame.EvaluateScriptAsync(jsTemplate);
                }
                catch (Exception scriptException)
                {
                    logger.Error(scriptException, "Print AddressBook exception.");
                }

                // Continues only when the injection script reported success.
                if (setResult?.Success == true)
                {
                    try
                    {
                        IEnumerable<IContact> contacts = null;

                        if (fetchContacts != null)
                        {
                            // Both fetches ran while the script was being injected; awaiting them
                            // here collects their results.
                            contacts = await fetchContacts;
                        }

                        if (fetchDLists != null)
                        {
                            mailLists = await fetchDLists;
                        }

                        List<object> allItems = new List<object>();
                        // Each contact is named from its matching header and kept only if
                        // PrepareItemForPrint returns true. Mail lists are added unchanged.
                        if (contacts?.Any() ?? false)
                        {
                            foreach (IContact contact in contacts)
                            {
                                if (PrepareItemForPrint(contact, this.Contacts))
                                {
                                    allItems.Add(contact);
                                }
                            }
                        }
                        if (mailLists?.Any() ?? false)
                        {
                            allItems.AddRange(mailLists);
                        }

                        // Items are ordered by GetDisplayName and serialized with camelCase
                        // property names.
                        string json = JsonConvert.SerializeObject(allItems.OrderBy(GetDisplayName), new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver() { NamingStrategy = new CamelCaseNamingStrategy() } });
                        bool isComplete = dlg.Format == PrintFormat.Complete;

                        // The JSON is escaped for a JavaScript string literal and passed along
                        // with the format flag, which interpolates as True or False. The trailing
                        // expression makes the script's result the iframe's filled-in HTML, which
                        // becomes the preview content.
                        var script = $"window.frames[\"toPrint\"].contentWindow.populateTable(\"{HttpUtility.JavaScriptStringEncode(json)}\", \"{isComplete}\");"
                                        + "window.frames[\"toPrint\"].contentDocument.documentElement.innerHTML;";

                        JavascriptResponse scriptResult = await browser.GetBrowser().MainFrame.EvaluateScriptAsync(script);
                        if (scriptResult.Success)
                        {
                            CommandHandler.Instance.HandleCommand(
                                    new QuavaVex.Util.Commands.PrintPreviewCommand(new QuavaVex.Util.Commands.PrintPreviewParameters()
                                    {
                                        Html = scriptResult.Result.ToString(),
                                        Type = QuavaVex.Util.Commands.PrintPreviewParameters.ContentType.HTML,
                                        Title = string.Empty,
                                        Footer = string.Format(Resources.AddressBookPrintFooter, UserAccount.ActiveScreenname)
                                    }), null);
                        }
                        else
                        {
                            // Falls back to UNKNOWN when the failed script reported no message.
                            string message = "UNKNOWN";
                            if (!string.IsNullOrWhiteSpace(scriptResult.Message))
                            {
                                message = scriptResult.Message;
                            }

                            logger.Error("Print AddressBook failed: {0}", message);
                        }
                    }
                    catch (Exception unhandledException)
                    {
                        logger.Error(unhandledException, "Print AddressBook exception.");
                    }
                    finally
                    {
                        this.IsPrinting = false;
                    }
                }
                else
                {
                    this.IsPrinting = false;
                }
            }
            else
            {
                this.IsPrinting = false;
            }
        }

        /// <summary>
        /// Names a fetched contact from the header with the same id. When a name was found and the
        /// category is blank, the category defaults to the localized Uncategorized label. The
        /// result is whether the category is non-blank afterwards: a contact whose header has a
        /// non-blank name is always kept, while one without a match gets a null Name and is kept
        /// only if its own category was already set.
        /// </summary>
        public static bool PrepareItemForPrint(IContact item, IEnumerable<ContactHeaderViewModel> contacts)
        {
            item.Name = contacts?.FirstOrDefault(c => c.Id == item.Uid)?.ContactName;
            if (!string.IsNullOrWhiteSpace(item.Name) && string.IsNullOrWhiteSpace(item.Category))
            {
                item.Category = Resources.Uncategorized;
            }

            return !string.IsNullOrWhiteSpace(item.Category);
        }

        /// <summary>
        /// Re-announces both send flags, which also depend on whether the view is empty and on list
        /// fetches finishing.
        /// </summary>
        private void RefreshCanSendMailFlags()
        {
            this.OnPropertyChanged(() => this.CanSendMailToCategory);
            this.OnPropertyChanged(() => this.CanSendMailToGroup);
        }

        /// <summary>
        /// Applies a new filter. For a distribution list it clears the previously fetched list and
        /// starts fetching the new one. It then refreshes the view, resets the row selection,
        /// updates menu states, records a view metric and re-announces the dependent flags. The
        /// list fetch finishes later and refreshes the view again through SelectedGroup.
        /// </summary>
        private void OnSelectedGroupFilterChanged()
        {
            // get group and update content

            if (this.SelectedGroupFilter != null && this.SelectedGroupFilter.Grouping == GroupingType.ByDistributionList)
            {
                IMailList mailList = this.SelectedGroupFilter.Filter as IMailList;
                // Clearing SelectedGroup first leaves the view empty until the fetch lands, so
                // members of the previous list never appear under the new one.
                this.SelectedGroup = null;

                if (mailList != null)
                {
                    // IsBusy stays set until the fetch callback's finally block runs, or until the
                    // call itself throws.
                    if (!this.IsBusy)
                    {
                        // Prevent Group select from triggering a delete dialog if the group isn't fully loaded
                        this.IsBusy = true;
                    }

                    // Header models built from a previous list's bare addresses are dropped before
                    // the new list is fetched.
                    this.RemoveContactsFromList(this.Contacts.Where(c => c.IsInAdditionalContacts).ToList());

                    try
                    {
                        EmailModel.Instance.GetDistributionListAsync(
                            mailList.Uid,
                            (bool success, string error, IMailList contact) =>
                            {
                                // Replies can arrive out of order. For example, if list A and then
                                // list B are clicked quickly, A's reply may arrive after B is
                                // selected; its Uid no longer matches the current filter, so
                                // nothing changes.
                                try
                                {
                                    // Bail if there's a request pending for a different group
                                    if (success && contact != null && (this.SelectedGroupFilter?.Filter as IMailList)?.Uid == contact.Uid)
                                    {
                                        this.SelectedGroup = contact;

                                        // Members of the group are already in the contact list.
                                        if (contact?.DistroList_Contact_Uid_List?.Any() != true)
                                        {
                                            // For a list without contact uids, each distinct bare
                                            // address becomes a header model, appended to Contacts
                                            // from within the callback.
                                            this.Contacts.Append(this.SelectedGroup.Addresses.Distinct().Select(emailAddress => new ContactHeaderViewModel(emailAddress)));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, "AddressBook Get Group Callback Error");
                                }
                                finally
                                {
                                    // Runs for successful, failed and outdated replies alike, so a
                                    // completed callback never leaves the busy flag set.
                                    this.IsBusy = false;
                                    this.RefreshCanSendMailFlags();
                                }
                            });
                    }
                    catch (Exception grpEx)
                    {
                        this.IsBusy = false;
                        logger.Error(grpEx, "AddressBook Refresh Group Error");
                    }
                }
            }

            // Clearing a non-empty quick find refreshes the view through the QuickFindCriteria
            // setter, so exactly one refresh happens either way.
            if (!string.IsNullOrWhiteSpace(this.QuickFindCriteria))
            {
                this.QuickFindCriteria = string.Empty;
            }
            else
            {
                this.ContactList.Refresh();
            }

            // Selects row 0 of the filtered view when it has items; -1 clears the selection.
            if (this.ContactList.IsEmpty)
            {
                this.SelectedIndex = -1;
            }
            else
            {
                this.SelectedIndex = 0;
            }

            this.RefreshGroupOptionsMenuEnabledStates();

            // Only groupings that carry BusinessMetricParamValuesAttribute are tracked. A null
            // filter gives a null attribute, and the metric is skipped.
            BusinessMetricParamValuesAttribute viewparams = this.SelectedGroupFilter?.Grouping.GetEnumAttribute<BusinessMetricParamValuesAttribute>();
            if (viewparams != null)
            {
                BusinessMetrics.Instance.TrackView(BusinessMetricType.AddressBook,
                               viewparams.PageName,
                               viewparams.ViewContext,
                               viewparams.MailKey,
                               string.Empty,
                               PageType.Utility,
                               PreviewPane.None);
            }

            this.RefreshCanSendMailFlags();

            // Changes can delete for category
            this.OnPropertyChanged(() => this.CanDeleteCategory);
        }

        /// <summary>
        /// Forwards the window's activation state to the ad refresher. After Dispose the refresher
        /// is null, and this does nothing.
        /// </summary>
        public void OnActivatedChanged(bool activated)
        {
            this._adRefresher?.FocusTrigger(activated);
        }

        /// <summary>
        /// Reapplies the cache buster to both base URLs so the bound ad views load fresh content.
        /// </summary>
        private void _adRefresher_RefreshAd(object sender, string e)
        {
            this.BannerAdUrl = this._bannerAdUrlBase.ApplyCacheBuster();
            this.TowerAdUrl = this._towerAdUrlBase.ApplyCacheBuster();
        }

        // callback for confirmation message to delete contacts
        private void OnDeleteConfirmed(ContactDeletionMode mode)
        {
            // Acts on the chosen mode. Group rewrites the fetched list without the selected
            // contacts, Category clears their category, and AddressBook deletes them. The
            // selection is then removed from Contacts at once.
            if (this.SelectedContacts == null)
            {
                return;
            }

            // Starts as the whole selection and is narrowed only for address book deletes. Those
            // leave bare list addresses in place, since no server delete covers them.
            var removeFromList = this.SelectedContacts;

            switch (mode)
            {
                case ContactDeletionMode.Group:
                    this.RemoveContactsFromSelectedDistributionList();
                    break;
                case ContactDeletionMode.Category:
                    this.RemoveContactsFromSelectedCategory();
                    break;
                case ContactDeletionMode.AddressBook:
                    this.RemoveContactsFromAddressBook(this.SelectedContacts);

                    //Only remove from list when modifying the address book
                    removeFromList = removeFromList.Where(c => !c.IsInAdditionalContacts);
                    break;
            }

            this.RemoveContactsFromList(removeFromList);
        }

        /// <summary>
        /// Each completion forces a fresh listing from EmailModel and then selects the first given
        /// id. An error dialog appears only for a failure that carries error text.
        /// </summary>
        private void OnContactsUpdated(bool success, string error, params string[] contactIds)
        {
            this.RefreshAddressBook(true, contactIds);

            if (!success && !string.IsNullOrWhiteSpace(error))
            {
                DialogHandler.ShowMessage(Resources.AddressBook, error);
            }
        }

        /// <summary>
        /// Clearing a category is a bulk update that uses the default empty category.
        /// </summary>
        private void RemoveContactsFromSelectedCategory()
        {
            if (this.SelectedContacts != null && this.SelectedContacts.Count() > 0 && this.SelectedGroupFilter != null && this.SelectedGroupFilter.Grouping == GroupingType.ByCategory)
            {
                this.BulkUpdateContactsCategories(this.SelectedContacts.Select(c => c.Id));
            }
        }

        /// <summary>
        /// The default empty category clears the category; any other value sets it. The callback is
        /// marshalled onto the dispatcher before OnContactsUpdated runs, and contactIds is
        /// enumerated again at that point, so the sequence passed in is read twice.
        /// </summary>
        private void BulkUpdateContactsCategories(IEnumerable<string> contactIds, string category = "")
        {
            EmailModel.Instance.BulkUpdateContactsCategoryAsync(contactIds,
                                                                new AddresBookCallbackHandler((success, error) =>
                                                                {
                                                                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                                                        {
                                                                            this.OnContactsUpdated(success, error, contactIds.ToArray());
                                                                        }));
                                                                }),
                                                                category);
        }

        /// <summary>
        /// Does nothing without a selection. The category comes from the category menu, the
        /// SetCategory command or a drop.
        /// </summary>
        public void SetCategoryOnContacts(string category = "")
        {
            if (this.SomeContactsSelected)
            {
                this.BulkUpdateContactsCategories(this.SelectedContacts.Select(contact => contact.Id)
                                                            , category);
            }
        }

        /// <summary>
        /// Looks up the list by Uid among EmailModel's groups and sends the update with only the
        /// selected contact ids. An unknown Uid is logged as a warning and nothing is sent.
        /// </summary>
        public void AddContactsToDistributionGroup(string groupId)
        {
            if (this.SomeContactsSelected)
            {
                IMailList distributionList =  EmailModel.Instance?.AddressBookGroups?.ConvertToAddressBookData()?.FirstOrDefault(item => item.Uid == groupId);
                if (distributionList != null)
                {
                    EmailModel.Instance.UpdateDistributionListAsync(distributionList.Name,
                                                                    distributionList,
                                                                    this.SelectedContacts.Select(contact => contact.Id),
                                                                    null,
                                                                    new AddresBookCallbackHandler<IMailList>((success, error, response) =>
                                                                    {
                                                                        this.OnDistributionListUpdated(distributionList.Name);
                                                                    }),
                                                                    true,
                                                                    false,
                                                                    true);
                }
                else
                {
                    logger.Warn("GroupID: {0} not found.", groupId);
                }
            }
        }

        /// <summary>
        /// Removes the selection from the current category, by clearing the category, or from the
        /// current list. For a list, the new member ids are the fetched list's uid list, or every
        /// id in Contacts when no list is loaded, minus the selected ids. For example, members a, b
        /// and c with b selected leave a and c. The list is matched by display name among
        /// EmailModel's groups.
        /// </summary>
        public void RemoveFromGrouping()
        {
            if (this.SomeContactsSelected)
            {
                GroupFilter selectedGroup = this.SelectedGroupFilter;

                if (selectedGroup?.Grouping == GroupingType.ByCategory)
                {
                    this.BulkUpdateContactsCategories(this.SelectedContacts.Select(contact => contact.Id));
                }
                else if (selectedGroup?.Grouping == GroupingType.ByDistributionList)
                {
                    IMailList distributionList =  EmailModel.Instance?.AddressBookGroups?.ConvertToAddressBookData()?.FirstOrDefault(item => item.Name == selectedGroup.DisplayName);
                    if (distributionList != null)
                    {
                        EmailModel.Instance.UpdateDistributionListAsync(distributionList.Name,
                                                                    distributionList,
                                                                    (this.SelectedGroup?.DistroList_Contact_Uid_List ?? this.Contacts.Select(contact => contact.Id)).Except(this.SelectedContacts.Select(contact => contact.Id)),
                                                                    null,
                                                                    new AddresBookCallbackHandler<IMailList>((success, error, response) =>
                                                                    {
                                                                        this.OnDistributionListUpdated(distributionList.Name);
                                                                    }),
                                                                    false,
                                                                    true,
                                                                    true);
                    }
                    else
                    {
                        logger.Error("{0} not matched as a group / distribution list", selectedGroup?.DisplayName);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the fetched SelectedGroup both as the list to update and as the source of its
        /// current uids. The completion forces a refetch, which refreshes membership and the view.
        /// </summary>
        private void RemoveContactsFromSelectedDistributionList()
        {
            if (this.SelectedContacts != null && this.SelectedContacts.Count() > 0 && this.DistributionListSelected)
            {
                IMailList distroList = this.SelectedGroup;
                EmailModel.Instance.UpdateDistributionListAsync(distroList.Name,
                                                                distroList,
                                                                distroList.DistroList_Contact_Uid_List.Except(this.SelectedContacts.Select(c => c.Id)),
                                                                null,
                                                                new AddresBookCallbackHandler<IMailList>((success, error, response) =>
                                                                {
                                                                    // Refresh the group info, and favorites.
                                                                    this.OnContactsUpdated(success, error);
                                                                }),
                                                                false,
                                                                true,
                                                                true);
            }
        }

        /// <summary>
        /// Registers or unregisters each of the contact's email values with MailInfoShared. Headers
        /// without a source or emails are skipped.
        /// </summary>
        private void AddOrRemoveKnownContact(ContactHeaderViewModel contact, bool addContact = true)
        {
            if (contact != null && contact.Source != null && contact.Source.Emails != null)
            {
                foreach (var emailEntry in contact.Source.Emails)
                {
                    if (addContact)
                    {

                        MailInfoShared.AddKnownEmailAddress(emailEntry.Value);
                    }
                    else
                    {

                        MailInfoShared.RemoveKnownEmailAddress(emailEntry.Value);
                    }
                }
            }
        }

        private void AddOrRemoveKnownContacts(IEnumerable<ContactHeaderViewModel> contacts, bool addContact = true)
        {
            if (contacts != null)
            {
                foreach (var contact in contacts)
                {
                    AddOrRemoveKnownContact(contact, addContact);
                }
            }
        }

        /// <summary>
        /// The server delete uses the EditToken of each contact that is not a bare list address.
        /// Known addresses are removed for every given contact before the request is sent. The same
        /// tokens are passed to OnContactsUpdated as the ids to refresh and select.
        /// </summary>
        private void RemoveContactsFromAddressBook(IEnumerable<ContactHeaderViewModel> contacts)
        {
            if (contacts != null)
            {
                // Pre-remove the contact from known list
                var deleteIds = contacts.Where(c => !c.IsInAdditionalContacts).Select(c => c.Source.EditToken).ToArray();
                this.AddOrRemoveKnownContacts(contacts, false);

                EmailModel.Instance.DeleteContactsAsync(deleteIds, new AddresBookCallbackHandler((success, error) =>
                {
                    this.OnContactsUpdated(success, error, deleteIds);
                }));
            }
        }

        /// <summary>
        /// True when at least one contact is selected. It also backs SomeContactsSelected and the
        /// delete command's enabled state.
        /// </summary>
        private bool CanDeleteContacts()
        {
            return this.SelectedContacts != null && this.SelectedContacts.Count() > 0;
        }

        public bool SomeContactsSelected
        {
            get
            {
                return this.CanDeleteContacts();
            }
        }

        /// <summary>
        /// Exactly one selected contact; a null selection gives false.
        /// </summary>
        public bool EditEnabled => 1 == this.SelectedContacts?.Count();

        /// <summary>
        /// Returns a new list on every read, a snapshot of EmailModel's categories.
        /// </summary>
        public List<string> AddressBookCategories => EmailModel.Instance.AddressBookCategories.ToList();

        /// <summary>
        /// Sorts EmailModel's own group list in place by name, using culture-sensitive
        /// String.Compare, and returns that same list rather than a copy.
        /// </summary>
        public List<GroupIdAndName> AddressBookGroups
        {
            get
            {
                var retVal = EmailModel.Instance?.AddressBookGroups.all_groups;
                retVal.Sort((GroupIdAndName x, GroupIdAndName y) =>
                {
                    return String.Compare(x.name, y.name);
                });

                return retVal;
            }
        }

        /// <summary>
        /// With a real category or a selected list, the choice between removing from that grouping
        /// and deleting is handed to the deleteContactsConfirmation command and finished in
        /// OnDeleteConfirmed. Otherwise a yes/no prompt deletes the selection from the address book
        /// outright.
        /// </summary>
        private void DeleteContacts()
        {
            ContactDeletionMode? confirmDeleteTip = null;
            if (this.SelectedGroupFilter != null)
            {
                if (this.SelectedGroupFilter.Grouping == GroupingType.ByCategory
                    && this.HasValidCategory(this.SelectedGroupFilter.Filter))
                {
                    confirmDeleteTip = ContactDeletionMode.Category;
                }
                else if (this.DistributionListSelected)
                {
                    confirmDeleteTip = ContactDeletionMode.Group;
                }
            }

            if (confirmDeleteTip.HasValue)
            {
                CommandHandler.Instance.HandleCommand("deleteContactsConfirmation", confirmDeleteTip.Value);
            }
            else if (DialogHandler.ShowMessage(Resources.AddressBook, Resources.AreYouSureYouWantToDeleteSelectedAddressBookEntries, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Copies the selection first, so later changes to SelectedContacts do not alter
                // what gets deleted.
                var toBeDeleted = selectedContacts.ToList();
                SelectedIndex = -1;
                this.RemoveContactsFromAddressBook(toBeDeleted);
                this.selectedContact = null;
                this.RemoveContactsFromList(toBeDeleted);
            }
        }

        /// <summary>
        /// Collection.Remove matches using the header's equality and silently skips any item that
        /// is not in Contacts.
        /// </summary>
        private void RemoveContactsFromList(IEnumerable<ContactHeaderViewModel> contacts)
        {
            foreach (var c in contacts)
            {
                this.Contacts.Remove(c);
            }
        }

        /// <summary>
        /// Both the literal Uncategorized and its localized resource count as no category. Deleting
        /// under such a filter therefore uses the plain delete prompt.
        /// </summary>
        private bool HasValidCategory(object filter)
        {
            string filterString = filter as string;

            return !string.IsNullOrWhiteSpace(filterString)
                    && filterString != "Uncategorized"
                    && filterString != Resources.Uncategorized;
        }

        /// <summary>
        /// Prefills the new contact with the selected category, or with the fetched list, which is
        /// still null if the list fetch has not finished. It then opens the address card.
        /// </summary>
        private void AddContact()
        {
            IContact newContact = EmailModel.Instance.CreateEmptyContact();

            if (this.SelectedGroupFilter != null)
            {
                if (this.SelectedGroupFilter.Grouping == GroupingType.ByCategory)
                {
                    newContact.Category = this.SelectedGroupFilter.Filter as string;
                }
                else if (this.SelectedGroupFilter.Grouping == GroupingType.ByDistributionList)
                {
                    newContact.AddToDistributionList = this.SelectedGroup;
                }
            }

            // Invoke the command.
            CommandHandler.Instance.HandleCommand(new CommandData("addressCard")
            {
                ContextObject = newContact
            }, null);

            BusinessMetrics.Instance.TrackView(BusinessMetricType.AddressBook,
                                                    "Address Book{0} - New Contact",
                                                    "contact_list",
                                                    "cntctAdd",
                                                    string.Empty,
                                                    PageType.Utility,
                                                    PreviewPane.None);
        }

        /// <summary>
        /// Dispatches to the category editor or the list editor. Nothing happens for All Contacts
        /// or for the root nodes.
        /// </summary>
        private void EditGroupOrCategory()
        {
            if (this.CategorySelected)
            {
                this.EditCategory();
            }
            else if (this.DistributionListSelected)
            {
                this.EditGroup();
            }
        }

        /// <summary>
        /// Opens the list editor directly when the list is already fetched. Otherwise it takes the
        /// Uid from the filter's list, or finds it by matching the display name among EmailModel's
        /// distribution list entries. It then fetches the list and opens the editor only on
        /// success; with no Uid found it does nothing.
        /// </summary>
        private void EditGroup()
        {
            if (this.SelectedGroup != null)
            {
                CommandHandler.Instance.HandleCommand(new CommandData()
                {
                    form = GroupEditorViewType,
                    ContextObject = new ManageGroupParameters()
                    {
                        Type = ManageGroupParameters.DataType.Group,
                        Data = this.SelectedGroup,
                    }
                }, null);
            }
            else
            {
                string groupId = (this.SelectedGroupFilter?.Filter as IMailList)?.Uid
                                    ?? EmailModel.Instance.AddressBook.GetFirstOrDefault(d => d.Type == ContactType.DistributionList && d.Distrolist_Name == this.SelectedGroupFilter?.DisplayName)?.Id;
                if (groupId == null)
                {
                    return;
                }

                EmailModel.Instance.GetDistributionListAsync(
                   groupId,
                    (bool success, string error, IMailList contact) =>
                    {
                        if (success)
                        {
                            CommandHandler.Instance.HandleCommand(new CommandData()
                            {
                                form = GroupEditorViewType,
                                ContextObject = new ManageGroupParameters()
                                {
                                    Type = ManageGroupParameters.DataType.Group,
                                    Data = contact
                                }
                            }, null);
                        }
                    });
            }
        }

        /// <summary>
        /// Deletes only a list subgroup, and only after confirmation. The server delete is sent
        /// when the filter object is an AddressBookData. The sidebar node is removed right away,
        /// and the DeleteContactsAsync callback forces a refresh.
        /// </summary>
        private void DeleteGroup()
        {
            if (this.DistributionListSelected)
            {
                if (this.SelectedGroupFilter?.Filter != null)
                {
                    if (DialogHandler.ShowMessage(Resources.AddressBook, Resources.AreYouSureYouWantToDeleteThisGroupFromAddressBook, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // send request to delete  
                        List<string> contactsToBeDeleted = new List<string>();

                        AddressBookData distributionGroup = this.SelectedGroupFilter.Filter as AddressBookData;
                        if (distributionGroup != null)
                        {
                            string requestid;

                            JwsSupport.Instance.DeleteGroup(out requestid, distributionGroup.Id);
                        }

                        EmailModel.Instance.DeleteContactsAsync(contactsToBeDeleted.ToArray(), new AddresBookCallbackHandler((success, error) =>
                        {
                            this.OnContactsUpdated(success, error);
                        }));

                        // remove distributionList from list

                        this.DistriblutionLists.SubGroups.Remove(this.SelectedGroupFilter);
                    }
                }
            }
        }

        private void AddGroup()
        {
            // Invoke the command.
            CommandHandler.Instance.HandleCommand(new CommandData()
            {
                form = GroupEditorViewType,
                ContextObject = new ManageGroupParameters()
                {
                    Type = ManageGroupParameters.DataType.Group
                }
            }, null);
        }

        /// <summary>
        /// Resolves the mode the same way as DeleteContacts but skips the prompt. With All Contacts
        /// or an uncategorized filter it does nothing.
        /// </summary>
        private void RemoveContacts()
        {
            ContactDeletionMode? mode = null;

            if (this.SelectedGroupFilter != null)
            {
                if (this.SelectedGroupFilter.Grouping == GroupingType.ByCategory
                    && HasValidCategory(this.SelectedGroupFilter.Filter))
                {
                    mode = ContactDeletionMode.Category;
                }
                else if (this.DistributionListSelected)
                {
                    mode = ContactDeletionMode.Group;
                }
            }

            if (mode != null)
            {
                this.OnDeleteConfirmed(mode.Value);
            }
        }

        /// <summary>
        /// Finds the list subgroup by display name and sends the union of its current contact uids
        /// and the selected ids, together with its bare addresses. Union drops duplicates, so
        /// members a and b plus a selection of b and d send a, b and d.
        /// </summary>
        private void AddContactToGroup(string parameter)
        {
            var group = this.DistriblutionLists.SubGroups.FirstOrDefault(d => d.DisplayName == parameter);
            IMailList distributionList = group?.Filter as IMailList;
            if (distributionList != null)
            {
                EmailModel.Instance.UpdateDistributionListAsync( group.DisplayName,
                                                                distributionList,
                                                                distributionList.Contacts.Select(c => c.Uid).Union(this.SelectedContacts.Select(d => d.Id)),
                                                                distributionList.Addresses,
                                                                new AddresBookCallbackHandler<IMailList>((success, error, response) =>
                                                                {
                                                                    this.OnDistributionListUpdated(distributionList.Name);
                                                                }),
                                                                true,
                                                                false,
                                                                true);

            }
        }

        private void AddContactToCategory(string parameter)
        {
            this.SetCategoryOnContacts(parameter);
        }

        /// <summary>
        /// Filled from the list subgroups present on the first read that finds the collection
        /// empty. Later list changes do not rebuild it unless the collection is replaced or
        /// emptied. Each item passes the list's display name to AddContactToGroupCommand.
        /// </summary>
        public ObservableCollection<MenuItem> GroupMenuItems
        {
            get
            {
                if (!this._groupMenuItems.Any())
                {
                    foreach (var group in this.DistriblutionLists.SubGroups.ToList())
                    {
                        MenuItem item = new MenuItem();
                        item.Header = group.DisplayName;
                        item.Command = this.AddContactToGroupCommand;
                        item.CommandParameter = group.DisplayName;
                        this._groupMenuItems.Add(item);
                    }
                }
                return this._groupMenuItems;
            }
            set
            {
                this._groupMenuItems = value;
            }
        }

        /// <summary>
        /// Filled once in the same way from EmailModel's categories. Each item passes the category
        /// name to AddContactToCategoryCommand, which sets that category on the selection.
        /// </summary>
        public ObservableCollection<MenuItem> CategoryMenuItems
        {
            get
            {
                if (!this._categoryMenuItems.Any())
                {
                    foreach (var category in EmailModel.Instance.AddressBookCategories.ToList().Select(c => new GroupFilter(c, GroupingType.ByCategory, c)).ToList())
                    {
                        MenuItem item = new MenuItem();
                        item.Header = category.DisplayName;
                        item.Command = this.AddContactToCategoryCommand;
                        item.CommandParameter = category.DisplayName;
                        this._categoryMenuItems.Add(item);
                    }
                }
                return this._categoryMenuItems;
            }
            set
            {
                this._categoryMenuItems = value;
            }
        }

        /// <summary>
        /// Group options are enabled for every filter except categories, and the list flag is
        /// re-announced for bindings.
        /// </summary>
        private void RefreshGroupOptionsMenuEnabledStates()
        {
            this.CanUseGroupOptions = this.SelectedGroupFilter != null && this.SelectedGroupFilter.Grouping != GroupingType.ByCategory;

            this.OnPropertyChanged(() => this.DistributionListSelected);
        }

        /// <summary>
        /// Brings the sidebar and Contacts in line with EmailModel. Categories and lists are diffed
        /// with Except, which compares GroupFilter instances through their Equals and GetHashCode.
        /// Contacts are diffed by id, and any id in modifiedContactIds is both removed and
        /// re-added, so its header is rebuilt from the current entry.
        /// </summary>
        private void SyncAddrssBookData(params string[] modifiedContactIds)
        {
            // Update Categories
            List<GroupFilter> UpdatedCategories = EmailModel.Instance.AddressBookCategories.ToList().Select(c => new GroupFilter(c, GroupingType.ByCategory, c)).ToList();
            var toAddCategories = UpdatedCategories.Except(this.Categories.SubGroups).ToList();
            var toRemoveCategories = this.Categories.SubGroups.Except(UpdatedCategories).ToList();

            foreach (var removeCategory in toRemoveCategories)
            {
                this.Categories.SubGroups.Remove(removeCategory);
            }

            foreach (var added in toAddCategories)
            {
                this.Categories.SubGroups.Add(added);
            }

            // Update Groups
            List<GroupFilter> UpdatedGroups = this.ExtractGroups().Select(d => new GroupFilter(d.Name, GroupingType.ByDistributionList, d)).ToList();
            var toRemoveGroups = this.DistriblutionLists.SubGroups.Except(UpdatedGroups).ToList();
            var toAddGroups = UpdatedGroups.Except(this.DistriblutionLists.SubGroups).ToList();

            foreach (var removeGroup in toRemoveGroups)
            {
                this.DistriblutionLists.SubGroups.Remove(removeGroup);
            }

            foreach (var added in toAddGroups)
            {
                this.DistriblutionLists.SubGroups.Add(added);
            }

            // Contacts
            var contacts = EmailModel.Instance.AddressBook.Where(a => a.Type == ContactType.Contact);
            // Example: with Contacts holding a and b, the model holding b and c, and b modified,
            // the code removes a and b, then adds c and b.
            List<string> contactsToRemove = this.Contacts.Select(c => c.Id).Except(contacts.Select(c => c.Id)).Union(modifiedContactIds).ToList();
            List<string> contactsToAdd = contacts.Select(c => c.Id).Except(this.Contacts.Select(c => c.Id)).Union(modifiedContactIds).ToList();

            // Walks backwards so that RemoveAt does not shift indexes still to be visited. Each
            // removal also unregisters the contact's addresses.
            for (int k = this.Contacts.Count - 1; k >= 0; k--)
            {
                if (contactsToRemove.Contains(this.Contacts[k].Id))
                {
                    this.AddOrRemoveKnownContact(this.Contacts[k], false);
                    this.Contacts.RemoveAt(k);
                }
            }

            foreach (string toAdd in contactsToAdd)
            {
                // Ids without a matching Contact entry, such as a modified id that was deleted,
                // are skipped.
                IAddressBookEntry contact = contacts.FirstOrDefault(c => c.Id == toAdd);
                if (contact != null)
                {
                    ContactHeaderViewModel newContact = new ContactHeaderViewModel(contact);
                    this.Contacts.Add(newContact);
                    this.AddOrRemoveKnownContact(newContact);
                }
            }
        }

        /// <summary>
        /// Returns EmailModel's groups converted to mail lists. For each group in
        /// _missingCreatedGroups, read under missingGroupLocker, it appends a bare entry carrying
        /// only the id and name. Missing groups are appended only when the model's groups exist;
        /// when the model has none, the result is an empty list.
        /// </summary>
        private IEnumerable<IMailList> ExtractGroups()
        {
            IEnumerable<IMailList> lists = new List<IMailList>();
            IEnumerable<IMailList> ret = EmailModel.Instance?.AddressBookGroups?.ConvertToAddressBookData();
            lock (EmailModel.Instance.missingGroupLocker)
            {
                if (ret != null && EmailModel.Instance._missingCreatedGroups.Any())
                {
                    List<AddressBookData> moreDistributionLists = new List<AddressBookData>();
                    foreach (var addedGroup in EmailModel.Instance._missingCreatedGroups)
                    {
                        AddressBookData list = new AddressBookData()
                        {
                            Id = addedGroup.id,
                            Distrolist_Name = addedGroup.name
                        };

                        list.Distrolist_Name = addedGroup.name;
                        moreDistributionLists.Add(list);
                    }

                    ret = ret.Concat(moreDistributionLists);
                }
            }
            if (ret != null)
            {
                lists = ret;
            }
            return lists;
        }

        /// <summary>
        /// Without a forced refetch, re-syncs from the data EmailModel already holds, on the UI
        /// thread. With one, it first requests a new listing and re-syncs only if that succeeds.
        /// </summary>
        private void RefreshAddressBook(bool forceRefetchAddressList, params string[] contactUids)
        {
            if (!forceRefetchAddressList)
            {
                this.StartOnUiThread(() =>
                {
                    this.RefreshContactListAndSelectContact(contactUids);
                }, false);
                return;
            }
            // Request all contacts, then select the new contact.
            EmailModel.Instance.GetAddressBookListingAsync(
                (bool success, string error) =>
                {
                    if (success)
                    {
                        this.RefreshContactListAndSelectContact(contactUids);
                    }
                });
        }

        /// <summary>
        /// Captures the filter before syncing, because the sync can replace subgroup objects.
        /// Afterwards the filter is reselected by grouping, category name or list Uid, and becomes
        /// null when no category or list node matches. Assigning a node that SetProperty treats as
        /// different runs OnSelectedGroupFilterChanged again, which refetches a selected list.
        /// </summary>
        public void RefreshContactListAndSelectContact(params string[] contactUids)
        {
            var selectedFilter = this.SelectedGroupFilter;

            this.SyncAddrssBookData(contactUids);

            // Restore filter position.
            if (selectedFilter != null)
            {
                switch (selectedFilter.Grouping)
                {
                    case GroupingType.ShowAll:
                        this.SelectedGroupFilter = this.Groups.FirstOrDefault(d => d.Grouping == GroupingType.ShowAll);
                        break;

                    case GroupingType.ByCategory:
                        this.SelectedGroupFilter = this.Categories.SubGroups.FirstOrDefault(d => d.DisplayName == selectedFilter.DisplayName);
                        break;

                    case GroupingType.ByDistributionList:
                        string distributionId = string.Empty;

                        if (selectedFilter != null && selectedFilter.Filter is IMailList)
                        {
                            distributionId = (selectedFilter.Filter as IMailList).Uid;
                        }

                        if (!string.IsNullOrWhiteSpace(distributionId))
                        {
                            this.SelectedGroupFilter = this.DistriblutionLists.SubGroups.FirstOrDefault(d => (d.Filter as IMailList)?.Uid == distributionId);
                        }

                        break;
                }
            }

            // Select the contact.
            this.SelectedContact = this.Contacts.FirstOrDefault(contact => contact.Id == contactUids.FirstOrDefault());

            // Falls back to the first item in the filtered view when no id was given or none
            // matched.
            if (this.SelectedContact == null)
            {
                // Select the first one
                this.ContactList.MoveCurrentToFirst();
                this.SelectedContact = this.ContactList.CurrentItem as ContactHeaderViewModel;
            }
        }

        /// <summary>
        /// List and category events only re-sync from the data EmailModel already holds.
        /// </summary>
        private void OnDistributionListUpdated(string distributionList)
        {
            this.RefreshAddressBook(false);
        }

        private void OnContactCategoryAdded(string categoryName)
        {
            this.RefreshAddressBook(false);
        }

        private void OnContactUpdated(List<string> contactUids)
        {
            this.RefreshAddressBook(false, contactUids.ToArray());
        }

        /// <summary>
        /// Edit needs exactly one selected contact and either its full record already loaded (Uid
        /// equal to the header Id) or a bare list address, which is edited through the list editor.
        /// </summary>
        private bool CanEditSelectedContact()
        {
            return this.EditEnabled &&
                    this.SelectedContact != null &&
                    ((this.ContactDetails != null && this.ContactDetails.Uid == this.SelectedContact.Id) || (this.SelectedContact.IsInAdditionalContacts));
        }

        /// <summary>
        /// Full view needs the loaded record to belong to the selected header, so it stays disabled
        /// while ShowContactDetail is fetching.
        /// </summary>
        private bool CanFullViewSelectedContact()
        {
            return this.ContactDetails != null && this.SelectedContact != null && this.ContactDetails.Uid == this.SelectedContact.Id;
        }

        private void EditSelectedContact()
        {
            this.EditSelectedContactCommon();

            BusinessMetrics.Instance.TrackView(BusinessMetricType.AddressBook,
                                                    "Address Book{0} - Edit Contact",
                                                    "contact_list",
                                                    "cntctEdit",
                                                    string.Empty,
                                                    PageType.Utility,
                                                    PreviewPane.None);
        }

        private void FullViewSelectedContact()
        {
            this.EditSelectedContactCommon();

            BusinessMetrics.Instance.TrackView(BusinessMetricType.AddressBook,
                                                    "Address Book{0} - View Contact",
                                                    "contact_list",
                                                    "cntctView",
                                                    string.Empty,
                                                    PageType.Utility,
                                                    PreviewPane.None);
        }

        /// <summary>
        /// A bare list address has no address card, so editing it opens the selected list's editor.
        /// Other contacts open the address card with the loaded record.
        /// </summary>
        private void EditSelectedContactCommon()
        {
            if (this.SelectedContact != null)
            {
                if (this.SelectedContact.IsInAdditionalContacts)
                {
                    this.EditGroup();
                }
                else
                {
                    CommandHandler.Instance.HandleCommand(new CommandData("addressCard")
                    {
                        ContextObject = this.ContactDetails
                    }, null);
                }
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Detaches the account and settings handlers and disposes the ad refresher. Nulling the
        /// refresher turns OnActivatedChanged into a no-op.
        /// </summary>
        void IDisposable.Dispose()
        {
            UserAccount.ActiveUserChanged -= UserAccount_ActiveUserChanged;
            if (Settings != null)
            {
                Settings.PropertyChanged -= this.OnSettingChanged;
            }

            _adRefresher?.Dispose();
            _adRefresher = null;
        }

        #endregion IDisposable Support

        /// <summary>
        /// When the active account is no longer signed in, the view's close action runs on the UI
        /// thread. Nothing happens while CloseAction is unset.
        /// </summary>
        private void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // if its screen  name is changed (not signed in), close the address card window
            if (!UserAccount.Active.IsSignedIn)
            {
                if (this.CloseAction != null)
                {
                    this.StartOnUiThread(() =>
                    {
                        this.CloseAction();
                    });
                }
            }
        }

        /// <summary>
        /// Predicate for ContactList. Only headers whose source is a Contact entry, or that come
        /// from a list's bare addresses, are considered. All Contacts and categories exclude bare
        /// list addresses, and a list filter needs the fetched list's uids to contain the header's
        /// id. Every case is then ANDed with the quick-find match.
        /// </summary>
        private bool FilterContactList(object item)
        {
            bool isMatch = false;
            var contact = item as ContactHeaderViewModel;

            // Any funny business, assume 'no match'.            
            if (contact != null)
            {
                IAddressBookEntry entry = contact.Source;
                if (this.SelectedGroupFilter != null && ((entry != null && entry.Type == ContactType.Contact) || contact.IsInAdditionalContacts))
                {
                    switch (this.SelectedGroupFilter.Grouping)
                    {
                        case GroupingType.ShowAll:
                            isMatch = !contact.IsInAdditionalContacts;
                            break;

                        case GroupingType.ByCategory:
                            string filterText = (string)this.SelectedGroupFilter.Filter;
                            // For example, a filter of Work matches the categories work and WORK.
                            // A filter equal to the CategoryUncategorized label also matches
                            // entries whose category is blank.
                            string category = entry?.Category;

                            // Match on 'Uncategorized' if entry.Category is blank or just white space.
                            isMatch = !contact.IsInAdditionalContacts
                                        && ((!string.IsNullOrWhiteSpace(category)
                                            && string.Compare(filterText, category, StringComparison.InvariantCultureIgnoreCase) == 0)
                                            || (string.IsNullOrWhiteSpace(category)
                                                && filterText == Resources.CategoryUncategorized));
                            break;

                        case GroupingType.ByDistributionList:
                            // Get a list of the contacts in the selected group and check for inclusion.
                            isMatch = this.SelectedGroupFilter.Filter is IMailList && this.SelectedGroup != null && this.SelectedGroup.DistroList_Contact_Uid_List != null && this.SelectedGroup.DistroList_Contact_Uid_List.Contains(contact.Id);
                            break;
                    }

                    isMatch &= contact.IsQuickFindMatch(this.QuickFindCriteria, true);
                }
            }

            return isMatch;
        }

        /// <summary>
        /// Returns the primary email when it has text, otherwise the first email value. The result
        /// is null when there is no source or no emails.
        /// </summary>
        private string GetPrimaryOrFirstEmail(ContactHeaderViewModel addressHeader)
        {
            if (string.IsNullOrWhiteSpace(addressHeader?.Source?.PrimaryEmail))
            {
                return addressHeader?.Source?.Emails?.FirstOrDefault()?.Value;
            }
            else
            {
                return addressHeader.Source.PrimaryEmail;
            }
        }

        /// <summary>
        /// Builds recipients from one of three sources and opens a compose window in the
        /// background. The sources are the selected contacts, the selected list's compose value
        /// (split into recipients and parenthesized bcc members), or every contact visible under
        /// the selected category. A warning appears instead if neither recipients nor bccs remain.
        /// </summary>
        private void SendMail(SendOption option = SendOption.To, bool groupMail = false)
        {
            List<IEmailAddress> addresses = null;
            IEnumerable<string> bccs = null;

            if (!groupMail)
            {
                // Do we have anything selected?
                if (this.SelectedContacts?.Any() ?? false)
                {
                    // Yes, create the comma seperated Tos
                    addresses = this.SelectedContacts.Where(a => a.Source != null && !string.IsNullOrWhiteSpace(GetPrimaryOrFirstEmail(a))).Select(c => new EmailAddress { userInputForm = this.GetPrimaryOrFirstEmail(c) }).ToList<IEmailAddress>();

                    // Bare list addresses carry their address as ContactName, so they are added
                    // from that value.
                    addresses?.AddRange(this.SelectedContacts.Where(a => a.IsInAdditionalContacts && !string.IsNullOrWhiteSpace(a.ContactName)).Select(a => new EmailAddress { userInputForm = a.ContactName }));
                }
                else
                {
                    DialogHandler.ShowMessage(Resources.AddressBook, Resources.PleaseSelectGroupOrContactFirst);
                    return;
                }
            }
            else if (this.DistributionListSelected)
            {
                IMailList distroList = null;

                // ignore the bcc and ignore modified addresses? so that it doesn't get saved to the distribution list
                if (this.selectedGroup != null)
                {
                    distroList = this.selectedGroup;
                }
                else
                {
                    // The distro list doesn't have his addresses, use the other one
                    distroList = this.SelectedGroupFilter.Filter as IMailList;
                }

                if (distroList != null)
                {
                    // Add other emails info from raw compose value
                    string nonBccValue;
                    // Parenthesized parts of the compose value become bccs. The rest is split on
                    // commas, semicolons and spaces into the main recipients.
                    bccs = ExtractBccsFromGroup(distroList.ComposeValue, out nonBccValue);

                    // Prepare Tos
                    addresses = nonBccValue?.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, AddressDelimiters).Select(address => new EmailAddress { userInputForm = address }).ToList<IEmailAddress>();
                }
            }
            else if (this.CategorySelected)
            {
                addresses = new List<IEmailAddress>();
                // Enumerates the filtered view, so an active quick find also narrows the
                // recipients.
                foreach (var contact in this.ContactList.Cast<ContactHeaderViewModel>())
                {
                    addresses.Add(new EmailAddress { userInputForm = contact.PrimaryContact });
                }
            }

            // Filter out any th w/o an email address
            if (addresses?.Any() == true)
            {
                addresses.RemoveAll((IEmailAddress addr) => { return string.IsNullOrEmpty(addr.Email); });
            }

            // Filter out any missing bccs
            if (bccs?.Any() == true)
            {
                bccs = bccs.Where(val => { return !string.IsNullOrEmpty(val); });
            }

            // Make sure someone has an address, or else someone is going to feel very sad.
            if (!(addresses?.Any() == true || bccs?.Any() == true))
            {
                DialogHandler.ShowMessage(Resources.AddressBook, Resources.ContactNoEmailWarning);
                return;
            }

            // Invoke the mail command.
            IMailData data = EmailModel.CreateMailDataContainer();

            // Populate whichever list we are going to put that contact into (To,Cc, or Bcc)
            switch (option)
            {
                // The option decides only where the main recipients go; list bccs are always
                // appended to BCCs below.
                case SendOption.To:
                    data.Tos = addresses;
                    break;
                case SendOption.Cc:
                    data.CCs = addresses;
                    break;
                case SendOption.Bcc:
                    data.BCCs = addresses;
                    break;
            }

            if (bccs?.Any() == true)
            {
                if (data.BCCs == null)
                {
                    data.BCCs = new List<IEmailAddress>();
                }

                foreach (var bcc in bccs)
                {
                    data.BCCs.Add((IEmailAddress)new EmailAddress(bcc));
                }
            }

            // The mail data travels as the command's second argument, and the compose window opens
            // in the background.
            CommandHandler.Instance.HandleCommand(new CommandData()
            {
                command = "composeMail",
                activate = CommandData.activateEnum.Background
            }, data);
        }

        /// <summary>
        /// Splits a list's raw compose value. Each outermost parenthesized run, nested parentheses
        /// included, is cut out of the value, stripped of all parentheses and split on the address
        /// delimiters into bcc members. For example, a, (b; c) d gives the bccs b and c and leaves
        /// a,  d. A blank input returns no bccs and an empty remainder.
        /// </summary>
        public static IEnumerable<string> ExtractBccsFromGroup(string rawComposeValue, out string nonBccComposeValue)
        {
            List<string> bccFieldMembers = new List<string>();
            nonBccComposeValue = string.Empty;

            if (!string.IsNullOrWhiteSpace(rawComposeValue))
            {
                nonBccComposeValue = rawComposeValue;
                foreach (Match match in parenthesesMatch.Matches(nonBccComposeValue))
                {
                    if (match.Success && match.Groups.Count > 0)
                    {
                        bccFieldMembers.AddRange(match.Groups[0].Value.Replace("(", string.Empty).Replace(")", string.Empty).SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, AddressDelimiters));
                        // Replace removes every occurrence of the matched text at once, not just
                        // the first.
                        nonBccComposeValue = nonBccComposeValue.Replace(match.Groups[0].Value, string.Empty);
                    }
                }
            }

            return bccFieldMembers;
        }

        /// <summary>
        /// Space is also a delimiter, so a name containing spaces splits into several entries.
        /// </summary>
        private static readonly string[] AddressDelimiters = new string[] { ",", ";", " " };

        /// <summary>
        /// Balancing-group pattern: (?&lt;Level&gt;\() pushes a capture at each inner opening
        /// parenthesis, (?&lt;-Level&gt;\)) pops one at each closing parenthesis, and
        /// (?(Level)(?!)) fails if any capture is left over. A match therefore spans one balanced
        /// outermost run, such as (b (c)).
        /// </summary>
        private static Regex parenthesesMatch = new Regex(@"
        \(                    # Match (
        (
            [^()]+            # all chars except ()
            | (?<Level>\()    # or if ( then Level += 1
            | (?<-Level>\))   # or if ) then Level -= 1
        )+                    # Repeat (to go from inside to outside)
        (?(Level)(?!))        # zero-width negative lookahead assertion
        \)                    # Match )", RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Builds an HTML address block: the non-blank street lines, a city-state-zip line, then
        /// the country, one per line. The locale line is dropped only when city, state and zip are
        /// all empty, since it then trims to a lone comma; an empty city with state IL and zip
        /// 62701 still gives the line , IL 62701. The text is HTML-encoded, Trim drops the trailing
        /// newline, and the remaining line breaks become &lt;br/&gt;.
        /// </summary>
        private string ComposeAddressValue(string street1, string street2, string street3, string city, string state, string zip, string country)
        {
            // Now compose the full display value.
            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(street1))
            {
                sb.AppendLine(street1);
            }

            if (!string.IsNullOrWhiteSpace(street2))
            {
                sb.AppendLine(street2);
            }

            if (!string.IsNullOrWhiteSpace(street3))
            {
                sb.AppendLine(street3);
            }

            string locale = string.Format("{0}, {1} {2}", city, state, zip);

            if (locale.Trim() != ",")
            {
                sb.AppendLine(locale);
            }

            if (!string.IsNullOrWhiteSpace(country))
            {
                sb.AppendLine(country);
            }

            return HttpUtility.HtmlEncode(sb.ToString().Trim()).Replace(Environment.NewLine, "<br/>");
        }

        // Load the templated address detail info.
        public void ShowContactDetail(ContactHeaderViewModel header = null)
        {
            // Falls back to the current selection when no header is passed. With neither, an empty
            // page is loaded.
            if (header == null)
            {
                header = this.selectedContact;
            }

            if (header == null)
            {
                this.LoadAddressCard("<html><head></head><body></body></html>");

                return;
            }

            // Clearing ContactDetails first disables edit and full view until the new record
            // arrives.
            this.ContactDetails = null;
            if (header != null && Application.Current != null)
            {
                // Get updated contact information in case it has been modified externally (i.e. new mail)
                if (header.IsInAdditionalContacts)
                {
                    // A bare list address has no stored record, so a minimal container holding the
                    // address as Email1 is rendered instead.
                    this.FormatContactDetailsForDisplay(header, new ContactDataContainer() { Email1 = header.ContactName });
                }
                else
                {
                    // The callback stores the result even on failure or when the reply is
                    // outdated, but renders only when the record still belongs to the selected
                    // header. A late reply for an earlier selection therefore never replaces the
                    // card, and its mismatched Uid keeps edit disabled.
                    EmailModel.Instance.GetContactAsync(
                        header.Id,
                        (bool success, string error, IContact contact) =>
                        {
                            this.ContactDetails = contact;

                            if (success && contact != null && this.SelectedContact != null && contact.Uid == this.SelectedContact.Id)
                            {
                                this.FormatContactDetailsForDisplay(header, contact);
                            }
                        });
                }
            }
            else if (this.LoadAddressCard != null)
            {
                // when app is in test mode, just fill in something (for display only) to make it look normal
                if (header != null && Application.Current == null)
                {
                    // Reached only when there is no Application.
                    this.FormatContactDetailsForDisplay(header, new ContactDataContainer() { Email1 = header.ContactName });
                }
                else
                {
                    this.LoadAddressCard("<html><head></head><body></body></html>");
                }
            }
        }

        /// <summary>
        /// Fills the placeholders in the cached template. Values are HTML-encoded, emails become
        /// mailto links, the home page becomes a link, and resource labels are inserted as they
        /// are. The result is stored in AddressCardMarkup and passed to LoadAddressCard when that
        /// is set. Nothing happens if either argument is null.
        /// </summary>
        public void FormatContactDetailsForDisplay(ContactHeaderViewModel header, IContact contact)
        {
            if (header == null || contact == null)
            {
                return;
            }

            string primaryEmail = (!string.IsNullOrWhiteSpace(contact.PrimaryEmail))
                                        ? string.Format("<a href=\"mailto:{0}\">{0}</a>", HttpUtility.HtmlEncode(contact.PrimaryEmail))
                                        : string.Empty;

            string email1Value = (!string.IsNullOrWhiteSpace(contact.Email1))
                                    ? string.Format("<a href=\"mailto:{0}\">{0}</a>", HttpUtility.HtmlEncode(contact.Email1))
                                    : string.Empty;

            string email2Value = (!string.IsNullOrWhiteSpace(contact.Email2))
                        ? string.Format("<a href=\"mailto:{0}\">{0}</a>", HttpUtility.HtmlEncode(contact.Email2))
                        : string.Empty;

            string home = contact.HomeUrl;

            if (!string.IsNullOrWhiteSpace(home) && !home.StartsWith("http://") && !home.StartsWith("https://"))
            {
                home = "http://" + home;
            }

            string homepageValue = (!string.IsNullOrWhiteSpace(home))
                                    ? string.Format("<a target=\"_blank\" href=\"{0}\">{0}</a>", HttpUtility.HtmlEncode(home))
                                    : string.Empty;

            // Compose logical formatted value
            string homeAddressValue = ComposeAddressValue(contact.HomeStreet1, contact.HomeStreet2, contact.HomeStreet3,
                                                            contact.HomeCity, contact.HomeState, contact.HomeZip, contact.HomeCountry);

            string workAddressValue = ComposeAddressValue(contact.WorkStreet1, contact.WorkStreet2, contact.WorkStreet3,
                                                            contact.WorkCity, contact.WorkState, contact.WorkZip, contact.WorkCountry);

            string birthdayValue = (!contact.PersonalBirthday.HasValue) ? string.Empty
                                        : HttpUtility.HtmlEncode(contact.PersonalBirthday.Value.ToShortDateString());

            string anniversaryValue = (!contact.PersonalAnniversary.HasValue) ? string.Empty
                                        : HttpUtility.HtmlEncode(contact.PersonalAnniversary.Value.ToShortDateString());

            // The details label appears only when the contact reports extra details.
            string details = (contact.HasDetails) ? Resources.Details : string.Empty;

            // Small maps to 0.75em, Large to 1.5em and ExtraLarge to 2.0em; Medium and any other
            // value keep 1em.
            string fontSize = "1em";
            if (MailSettings.Instance.AddressBookFontSize == FontSize.Small)
            {
                fontSize = "0.75em";
            }
            else if (MailSettings.Instance.AddressBookFontSize == FontSize.Large)
            {
                fontSize = "1.5em";
            }
            else if (MailSettings.Instance.AddressBookFontSize == FontSize.ExtraLarge)
            {
                fontSize = "2.0em";
            }

            // Each Replace swaps every occurrence of its placeholder. A placeholder the template
            // lacks is left out, and an empty template gives empty markup.
            this.AddressCardMarkup = TemplateContent.Replace("{FontSize}", HttpUtility.HtmlEncode(fontSize))
                                                    .Replace("{NameValue}", HttpUtility.HtmlEncode(header.ContactName))
                                                    .Replace("{NicknameLabel}", Resources.Nickname)
                                                    .Replace("{NicknameValue}", HttpUtility.HtmlEncode(contact.Nickname))
                                                    .Replace("{ContactLabel}", Resources.Contact)
                                                    .Replace("{PrimaryEmailLabel}", Resources.PrimaryEmail)
                                                    .Replace("{PrimaryEmailValue}", primaryEmail)
                                                    .Replace("{OtherEmailLabel}", Resources.OtherEmail)
                                                    .Replace("{OtherEmail1Value}", email1Value)
                                                    .Replace("{OtherEmail2Value}", email2Value)
                                                    .Replace("{Phone1Type}", contact.Phone1Type.ToDisplayText())
                                                    .Replace("{Phone1Value}", HttpUtility.HtmlEncode(contact.Phone1))
                                                    .Replace("{Phone2Type}", contact.Phone2Type.ToDisplayText())
                                                    .Replace("{Phone2Value}", HttpUtility.HtmlEncode(contact.Phone2))
                                                    .Replace("{Phone3Type}", contact.Phone3Type.ToDisplayText())
                                                    .Replace("{Phone3Value}", HttpUtility.HtmlEncode(contact.Phone3))
                                                    .Replace("{Phone4Type}", contact.Phone4Type.ToDisplayText())
                                                    .Replace("{Phone4Value}", HttpUtility.HtmlEncode(contact.Phone4))
                                                    .Replace("{Phone5Type}", contact.Phone5Type.ToDisplayText())
                                                    .Replace("{Phone5Value}", HttpUtility.HtmlEncode(contact.Phone5))
                                                    .Replace("{HomeLabel}", Resources.WordHome)
                                                    .Replace("{AddressLabel}", Resources.Address)
                                                    .Replace("{HomeAddressValue}", homeAddressValue)
                                                    .Replace("{WorkLabel}", Resources.Work)
                                                    .Replace("{WorkAddressValue}", workAddressValue)
                                                    .Replace("{CompanyLabel}", Resources.Company)
                                                    .Replace("{CompanyValue}", HttpUtility.HtmlEncode(contact.Company))
                                                    .Replace("{TitleLabel}", Resources.Title)
                                                    .Replace("{TitleValue}", HttpUtility.HtmlEncode(contact.JobTitle))
                                                    .Replace("{DetailsLabel}", details)
                                                    .Replace("{HomePageLabel}", Resources.HomePage)
                                                    .Replace("{HomePageValue}", homepageValue)
                                                    .Replace("{BidrthDayLabel}", Resources.Birthday)
                                                    .Replace("{BirthDayValue}", birthdayValue)
                                                    .Replace("{AnniversaryLabel}", Resources.Anniversary)
                                                    .Replace("{AnniversaryValue}", anniversaryValue)
                                                    .Replace("{SpouseLabel}", Resources.SpouseName)
                                                    .Replace("{SpouseValue}", HttpUtility.HtmlEncode(contact.PersonalSpouse))
                                                    .Replace("{FamilyLabel}", Resources.FamilyNames)
                                                    .Replace("{FamilyValue}", HttpUtility.HtmlEncode(contact.PersonalFamily))
                                                    .Replace("{NotesLabel}", Resources.Notes)
                                                    .Replace("{NotesValue}", HttpUtility.HtmlEncode(contact.PersonalNotes));

            // if there is a load address action, invoke it
            if (this.LoadAddressCard != null)
            {
                this.LoadAddressCard(this.AddressCardMarkup);
            }
        }

        /// <summary>
        /// Set by the view to push card HTML into its browser. ShowContactDetail and
        /// FormatContactDetailsForDisplay call it with each new card.
        /// </summary>
        public Action<string> LoadAddressCard { get; set; }

        public Action CloseAction { get; set; }

        /// <summary>
        /// Always enabled, so AbButton never disables itself.
        /// </summary>
        public bool CanExecuteCommand(string cmd)
        {
            return true;
        }

        public void OnCommand(string cmd)
        {
            // Invoke the command via the Command Handler.
            CommandHandler.Instance.HandleCommand(cmd, null);
        }

        /// <summary>
        /// Sorts by relevance first, with contact name as the tiebreaker, both ascending.
        /// </summary>
        private void SortByRelevance()
        {
            // We only need sorting filter against EmailAddress,
            // Since the search term will match email header result set 
            this.ContactList.SortDescriptions.Add(new SortDescription(Relevance, ListSortDirection.Ascending));

            this.ContactList.SortDescriptions.Add(new SortDescription(ContactName, ListSortDirection.Ascending));
        }

        /// <summary>
        /// Binding path of the sorted column. It is saved as the sort preference and passed to
        /// UpdateSortArrow.
        /// </summary>
        public string SortType {
            get;
            private set;
        }

        /// <summary>
        /// Applies a column sort. SortType takes the column's binding path, and SortByDescription
        /// takes its resource string, falling back to the relevance label. Existing sort
        /// descriptions are cleared, the column is sorted ascending with contact name as the
        /// tiebreaker unless the column is the name itself, and the path is saved as the
        /// preference. A null column changes nothing.
        /// </summary>
        public void OnSortMenuCommand(ContactColumnsIds? column)
        {
            if (column.HasValue)
            {
                this.SortType = column.Value.GetEnumAttribute<BindingPathAttribute>()?.Path;
                this.SortByDescription = column.Value.GetEnumAttribute<ResourceStringAttribute>()?.ResourceString ?? Resources.Relevance;
                this.ContactList.SortDescriptions.Clear();

                if (ContactColumnsIds.Relevance == column.Value)
                {
                    this.SortByRelevance();
                }
                else
                {
                    this.ContactList.SortDescriptions.Add(new SortDescription(this.SortType, ListSortDirection.Ascending));
                    // even though we have specific column to do the ordering, we will still do
                    // by name in order to make things stable
                    if (this.SortType != ContactName)
                    {
                        this.ContactList.SortDescriptions.Add(new SortDescription(ContactName, ListSortDirection.Ascending));
                    }
                }

                if (this.UpdateSortArrow != null)
                {
                    this.UpdateSortArrow(this.SortType, ListSortDirection.Ascending);
                }

                PrefCache.Instance.SetPref(AddressBookSortPref, this.SortType);
            }
        }

        /// <summary>
        /// Maps a stored binding path back to its column by scanning every ContactColumnsIds value.
        /// The first match is applied, and a path that matches no column changes nothing.
        /// </summary>
        public void OnSortMenuCommand(string columnSortPath)
        {
            foreach (var c in Enum.GetValues(typeof(ContactColumnsIds)))
            {
                var message = c as ContactColumnsIds?;
                if (message == null)
                {
                    continue;
                }
                if (string.Compare(columnSortPath, message.Value.GetEnumAttribute<BindingPathAttribute>()?.Path) == 0)
                {
                    this.OnSortMenuCommand(message);
                    return;
                }
            }
        }

        /// <summary>
        /// A null parameter is ignored. A new size affects cards rendered afterwards, because
        /// FormatContactDetailsForDisplay reads the setting each time.
        /// </summary>
        private void SetAddressBookTextSize(FontSize? commandParam)
        {
            if (commandParam.HasValue)
            {
                MailSettings.Instance.AddressBookFontSize = commandParam.Value;
            }
        }

        #region --- IDropTarget Interface

        /// <summary>
        /// Accepts a copy only onto a category or list subgroup that is not the current filter.
        /// Root nodes have a null Filter and All Contacts has ShowAll grouping, so both are
        /// refused.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            var filter = dropInfo.TargetItem as GroupFilter;

            if (filter != null
                && filter.Filter != null
                && filter != this.SelectedGroupFilter
                && (filter.Grouping == GroupingType.ByCategory || filter.Grouping == GroupingType.ByDistributionList))
            {
                dropInfo.Effects = DragDropEffects.Copy;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A drop onto a list adds the dragged headers as the union of the list's current contact
        /// uids and their ids. A drop onto a category sets their category to the target's name.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            var targetGroup = dropInfo.TargetItem as GroupFilter;
            var dragItems = dropInfo.DragInfo.SourceItems.Cast<ContactHeaderViewModel>().ToList();
            if (targetGroup != null && dragItems != null)
            {
                if (targetGroup.Grouping == GroupingType.ByDistributionList)
                {
                    IMailList distributionList = targetGroup.Filter as IMailList;
                    if (distributionList != null)
                    {
                        EmailModel.Instance.UpdateDistributionListAsync(distributionList.Name,
                                                                    distributionList,
                                                                    distributionList.Contacts.Select(c => c.Uid).Union(dragItems.Select(d => d.Id)),
                                                                    distributionList.Addresses,
                                                                    new AddresBookCallbackHandler<IMailList>((success, error, response) =>
                                                                    {
                                                                        this.OnDistributionListUpdated(distributionList.Name);
                                                                    }),
                                                                    true,
                                                                    false,
                                                                    true);

                    }
                }
                else if (targetGroup.Grouping == GroupingType.ByCategory)
                {
                    this.BulkUpdateContactsCategories(dragItems.Select(c => c.Id), targetGroup.Filter as string);
                    // Category drops also remove the dragged headers from Contacts at once; the
                    // update's completion then forces a refetch and re-sync.
                    this.RemoveContactsFromList(dragItems);
                }
            }
        }
        #endregion

    }
}
