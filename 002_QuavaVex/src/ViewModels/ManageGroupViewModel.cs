/*
 * Drives a dialog that edits either a distribution list (a group) or a contact category by moving
 * contact rows between an available list and a selected list. The constructor fills the available
 * list from address book entries and wraps both lists in sorted collection views, and the
 * available view is also filtered by the quick-find text. SetContext must be called next to choose
 * group or category mode and to move existing members across through AddContacts. SaveChanges
 * sends the members to EmailModel asynchronously, and HandleServerCallback publishes update events
 * and closes through CloseAction, or shows the error. While IsSaving is true, SaveCommand reports
 * that it cannot execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuavaVex.ExtensionMethods;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.Commands;
using QuavaVex.Enums;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.ViewModels;
using System.Windows.Data;
using QuavaVex.Models.AddressBook;
using System.Windows.Input;
using QuavaVex.Events;
using QuavaVex.Util;
using System.Windows;

namespace QuavaVex.ViewModels
{
    public class ManageGroupViewModel : BindableBase, IObjectContextContainer
    {
        #region Constructor
        public ManageGroupViewModel()
        {
            // Add and Remove receive the list control's selected items as plain objects. Only Save
            // has a CanExecute predicate, so its state has to be re-raised whenever the name,
            // mode, membership or saving flag changes.
            AddCommand = new DelegateCommand<IEnumerable<object>>(AddContacts);
            RemoveCommand = new DelegateCommand<IEnumerable<object>>(RemoveContacts);
            SaveCommand = new DelegateCommand(SaveChanges, CanSave);
            CancelCommand = new DelegateCommand(CloseView);
            HelpCommand = new DelegateCommand(LaunchHelp);

            // Bind collections to views 
            AvailableContacts = new ObservableCollectionWithAppend<ContactHeaderViewModel>();
            // Registering the lock lets WPF bindings observe changes to this collection even when
            // they are made away from the UI thread.
            BindingOperations.EnableCollectionSynchronization(AvailableContacts, AvailableContactsLock);                       
            // Only entries of type Contact with a non-empty primary email become candidates, so
            // any other entry never appears in either list.
            AvailableContacts.Append(EmailModel.Instance.AddressBook.Where(entry => entry.Type == ContactType.Contact && !string.IsNullOrEmpty(entry.PrimaryEmail)).Select(entry => new ContactHeaderViewModel(entry)));
           
            AvailableContactsView = CollectionViewSource.GetDefaultView(AvailableContacts);
            AvailableContactsView.SortDescriptions.Add(new SortDescription(DefaultSortColumn, ListSortDirection.Ascending));
            // The filter applies only to the available list, and the QuickFindCriteria setter
            // refreshes it.
            AvailableContactsView.Filter = FilterContactList;

            SelectedContacts = new ObservableCollectionWithAppend<ContactHeaderViewModel>();
            BindingOperations.EnableCollectionSynchronization(SelectedContacts, SelectedContactsLock);
            SelectedContactsView = CollectionViewSource.GetDefaultView(SelectedContacts);
            SelectedContactsView.SortDescriptions.Add(new SortDescription(DefaultSortColumn, ListSortDirection.Ascending));
        }
        #endregion

        #region Methods

        /// <summary>
        /// In category mode, a save needs at least one selected contact as well as a non-blank
        /// name.
        /// </summary>
        private bool CanSaveCategory()
        {
            return SelectedContacts.Any() && !string.IsNullOrWhiteSpace(GroupName);
        }

        /// <summary>
        /// A non-blank name is always required. For example, the name "Team" with no selected
        /// contacts can be saved in group mode but not in category mode.
        /// </summary>
        private bool CanSave()
        {
            return !IsSaving && !string.IsNullOrWhiteSpace(GroupName) && (!IsCategory || CanSaveCategory());
        }
        #endregion

        readonly string DefaultSortColumn = "ContactName";
        bool isSaving;

        /// <summary>
        /// The setter re-raises SaveCommand's CanExecuteChanged. SaveChanges sets this flag to true
        /// before its async calls, and HandleServerCallback clears it on both success and failure.
        /// </summary>
        bool IsSaving
        {
            get
            {
                return isSaving;
            }
            set
            {
                isSaving = value;
                ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// In group mode, SetContext sets this to the passed list or to a new empty one, and
        /// SaveChanges checks IsNew on it to choose between add and update. It stays unset in
        /// category mode.
        /// </summary>
        IMailList DistributionList { get; set; }

        IEnumerable<ContactHeaderViewModel> ContactsInCategory { get; set; }

        #region Public Properties
        /// <summary>
        /// The hosting view sets this action, and CloseView runs it on the UI thread only when it
        /// is set.
        /// </summary>
        public Action CloseAction { get; set; }

        string groupName;
        public string GroupName
        {
            get { return groupName; }
            set
            {
                // A name change can change CanEditName, through the default-category check, and
                // the save rule, so both are notified.
                if (SetProperty(ref groupName, value))
                {
                    OnPropertyChanged(() => CanEditName);
                    ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();
                }
            }
        }

        string additionalContacts;
        /// <summary>
        /// Free text holding extra addresses. It is split on commas and semicolons when saving, and
        /// SetContext fills it by joining the list's existing addresses with ", ".
        /// </summary>
        public string AdditionalContacts
        {
            get { return additionalContacts; }
            set { SetProperty(ref additionalContacts, value); }
        }

        /// <summary>
        /// True for groups. SetContext sets it to false in category mode, where only contacts are
        /// saved.
        /// </summary>
        bool showAdditionalContacts = true;
        public bool ShowAdditionalContacts
        {
            get { return showAdditionalContacts; }
            set { SetProperty(ref showAdditionalContacts, value); }
        }

        object AvailableContactsLock = new object();
        ObservableCollectionWithAppend<ContactHeaderViewModel> AvailableContacts { get; set; }

        object SelectedContactsLock = new object();
        ObservableCollectionWithAppend<ContactHeaderViewModel> SelectedContacts { get; set; }

        public ICollectionView AvailableContactsView { get; private set; }
        public ICollectionView SelectedContactsView { get; private set; }

        string quickFindCriteria;
        public string QuickFindCriteria
        {
            get { return quickFindCriteria; }
            set
            {
                // Refreshing re-runs FilterContactList over every available contact.
                if (SetProperty(ref quickFindCriteria, value))
                {
                    AvailableContactsView.Refresh();
                }
            }
        }

        bool isCategory;
        public bool IsCategory
        {
            get { return isCategory; }
            set
            {
                // Switching mode changes the save rule, the name-edit rule and every label and
                // title, so each dependent property is notified.
                if (SetProperty(ref isCategory, value))
                {
                    OnPropertyChanged(() => CanEditName);
                    ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();

                    OnPropertyChanged(() => WindowTitle);
                    OnPropertyChanged(() => SelectedContactsListLabel);
                    OnPropertyChanged(() => EnterNameLabel);
                    OnPropertyChanged(() => SelectedContactsInstructions);
                }
            }
        }


        /// <summary>
        /// This is false only in category mode when EmailModel reports the name as a default
        /// category.
        /// </summary>
        public bool CanEditName
        {
            get { return !IsCategory || !EmailModel.IsDefaultCategory(GroupName); }
        }

        public string WindowTitle
        {
            get
            {
                return IsCategory ? Resources.ManageCategory : Resources.ManageGroup;
            }
        }

        public string SelectedContactsInstructions
        {
            get
            {
                return IsCategory ? Resources.SelectFromContactListAndAddToCategory : Resources.SelectFromContactListAndAddToGroup;
            }
        }

        public string EnterNameLabel
        {
            get
            {
                return IsCategory ? Resources.CreateNameForYourCategory : Resources.CreateNameForYourGroup;
            }
        }

        public string SelectedContactsListLabel
        {
            get
            {
                return IsCategory ? Resources.Category : Resources.Group;
            }
        }

        #endregion

        #region Commands
        public ICommand AddCommand { get; private set; }
        public ICommand RemoveCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }
        #endregion

        /// <summary>
        /// It dispatches to the UI thread, so it can be called from the async save callbacks as
        /// well as from CancelCommand.
        /// </summary>
        private void CloseView()
        {
            if (CloseAction != null)
            {
                this.StartOnUiThread(() => CloseAction());
            }
        }

        private void AddContacts(IEnumerable<object> selectedContacts)
        {
            // The sequence is materialized first because SetContext passes a lazy query over
            // AvailableContacts, and this loop removes items from that same collection.
            foreach (ContactHeaderViewModel contact in selectedContacts.Cast<ContactHeaderViewModel>().ToList())
            {
                AvailableContacts.Remove(contact);
                SelectedContacts.Add(contact);
            }

            ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// This mirrors AddContacts, copying the selection first because it may come from
        /// SelectedContacts, which the loop modifies.
        /// </summary>
        private void RemoveContacts(IEnumerable<object> selectedContacts)
        {
            foreach (ContactHeaderViewModel contact in selectedContacts.Cast<ContactHeaderViewModel>().ToList())
            {
                SelectedContacts.Remove(contact);
                AvailableContacts.Add(contact);
            }

            ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();
        }

        private void LaunchHelp()
        {
            // Help is routed to the global command handler with the "comingSoon" command.
            CommandHandler.Instance.HandleCommand("comingSoon", null);
        }

        /// <summary>
        /// In category mode, one call assigns the trimmed name to every selected contact, and only
        /// its callback closes the dialog. A second call resets contacts that were taken out of the
        /// category and merely publishes ContactsUpdated. In group mode, the list is added or
        /// updated together with the extra addresses.
        /// </summary>
        private void SaveChanges()
        {
            IsSaving = true;

            if (IsCategory)
            {
                EmailModel.Instance.BulkUpdateContactsCategoryAsync(SelectedContacts.Select(c => c.Id), (success, error) =>
                {
                    HandleServerCallback(success, error, string.Empty);
                }, GroupName.Trim());

                // For example, with the name " Work ", any available contact whose source category
                // is "Work" must have been moved out of the list, so it is reset to the
                // uncategorized category. Contacts with no Source are skipped.
                var removeFromCategory = AvailableContacts.Where(c => c.Source?.Category == GroupName.Trim()).Select(c => c.Id).ToList();

                if(removeFromCategory.Any())
                {
                    EmailModel.Instance.BulkUpdateContactsCategoryAsync(removeFromCategory, (success, error) =>
                        GlobalEventHandler.Instance.GetEvent<ContactsUpdated>().Publish(removeFromCategory), Resources.CategoryUncategorized);
                }
            }
            else
            {
                // The extra addresses are split on ',' and ';' with empty entries removed.
                var emails = AdditionalContacts.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, ",", ";");

                if (DistributionList.IsNew)
                {                    
                    // For a new list, the id comes from the server response. If the response is
                    // null, no DistributionListUpdated event is published, but the dialog still
                    // closes on success.
                    EmailModel.Instance.AddDistributionListAsync(GroupName, SelectedContacts.Select(c => c.Id), emails, (success, error, response) =>
                    {
                        HandleServerCallback(success, error, response?.Uid);
                    });
                }
                else
                {
                    // The edited list takes the untrimmed name, unlike the category path, which
                    // trims it.
                    DistributionList.Name = groupName;
                    EmailModel.Instance.UpdateDistributionListAsync(GroupName, DistributionList, SelectedContacts.Select(c => c.Id), emails,
                        (success, error, response) =>
                    {
                        HandleServerCallback(success, error, DistributionList.Uid);                        
                    }, saveToServer: true, isPrimaryUpdate: true);
                }
            }               
        }

        /// <summary>
        /// On success in group mode, it publishes DistributionListUpdated only when an id is
        /// present. In category mode it registers the trimmed name as a category and publishes the
        /// selected ids. Both modes then close the dialog. On failure, the dialog stays open to
        /// show the error, and saving is re-enabled in both cases.
        /// </summary>
        private void HandleServerCallback(bool success, string error, string distributionListId)
        {
            if(success)
            {
                if(!IsCategory && !string.IsNullOrEmpty(distributionListId))
                {                    
                    GlobalEventHandler.Instance.GetEvent<DistributionListUpdated>().Publish(distributionListId);
                    
                }
                else if (IsCategory)
                {
                    EmailModel.Instance.AddCategory(GroupName.Trim());
                    GlobalEventHandler.Instance.GetEvent<ContactsUpdated>().Publish(SelectedContacts.Select(c => c.Id).ToList());
                }

                CloseView();
            }
            else
            {
                DialogHandler.ShowMessage(Resources.ManageGroup, error, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            IsSaving = false;
        }


        /// <summary>
        /// Any context that is not a ManageGroupParameters, including null, throws. Group mode
        /// takes membership from DistroList_Contact_Uid_List when that is non-empty, otherwise from
        /// the Uids of Contacts. Category mode expects a name and a contact sequence as a tuple.
        /// </summary>
        public void SetContext(object context)
        {
            if(context is ManageGroupParameters)
            {
                var parameters = (ManageGroupParameters)context;

                if (parameters.Type == ManageGroupParameters.DataType.Group)
                {
                    IsCategory = false;
                    DistributionList = parameters.Data as IMailList;

                    ShowAdditionalContacts = true;

                    if (DistributionList != null)
                    {
                        GroupName = DistributionList.Name;

                        if (DistributionList?.DistroList_Contact_Uid_List?.Any() == true)
                        {
                            var includedContactIds = DistributionList.DistroList_Contact_Uid_List;
                            var included = AvailableContacts.Where(c => includedContactIds.Contains(c.Id));
                            AddContacts(included);
                        }
                        else if (DistributionList.Contacts != null)
                        {
                            var includedContactIds = DistributionList.Contacts.Select(i => i.Uid);
                            var included = AvailableContacts.Where(c => includedContactIds.Contains(c.Id));
                            AddContacts(included);
                        }

                        if (DistributionList.Addresses != null)
                        {
                            AdditionalContacts = string.Join(", ", DistributionList.Addresses);
                        }
                    }
                    else
                    {
                        // When no list is passed, a fresh empty one is created, so SaveChanges
                        // later takes the add path through IsNew.
                        DistributionList = EmailModel.Instance.CreateEmptyDistributionList();
                    }

                }
                else if (parameters.Type == ManageGroupParameters.DataType.Category)
                {
                    IsCategory = true;
                    ShowAdditionalContacts = false;

                    if (parameters.Data is Tuple<string, IEnumerable<ContactHeaderViewModel>> data)
                    {
                        GroupName = data.Item1;
                        // Contacts are matched by Id rather than by reference, because the passed
                        // view models are not the instances held in AvailableContacts.
                        AddContacts(AvailableContacts.Where(c => data.Item2.Any(d => d.Id == c.Id)).ToList());
                    }
                }
            }
            else
            {
                throw new ArgumentException("context must be a ManageGroupParameters type");
            }
        }


        /// <summary>
        /// Items that are not contact view models are hidden, and matching is delegated to each
        /// contact's IsQuickFindMatch.
        /// </summary>
        private bool FilterContactList(object item)
        {
            bool ret = false;

            if (item is ContactHeaderViewModel contact)
            {
                ret = contact.IsQuickFindMatch(QuickFindCriteria);
            }

            return ret;
        }

    }
}
