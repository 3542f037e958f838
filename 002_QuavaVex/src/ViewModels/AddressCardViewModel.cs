/*
 * Backs an address card editor. SetContext copies a contact into four page view models (contact,
 * home, work, details) and the header fields. SaveChanges copies them back into a fresh contact,
 * validates it, and adds or updates it asynchronously. On success HandleServerCallback adds the
 * contact to each checked group and to any preset distribution list, then WrapUpSave publishes
 * ContactsUpdated and closes the view through CloseAction. IsSaving disables the save command
 * while a request is in flight, and the group list built in the constructor must exist before
 * SetContext pre-checks the preset list.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Models.AddressBook;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.Properties;
using QuavaVex.ViewModels;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NuGet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using QuavaVex.Events;

namespace QuavaVex.ViewModels
{
    public class AddressCardViewModel : BindableBase, IObjectContextContainer
    {
        private ContactPageViewModel contact;
        private AddressPageViewModel home;
        private AddressPageViewModel work;
        private DetailsPageViewModel details;
        private string firstName;
        private string lastName;
        private string category;
        private string userName;

        /// <summary>
        /// One entry per address book group loaded when this view model is built, with ItemId
        /// holding the group id; checked entries become group memberships on save.
        /// </summary>
        public ObservableCollection<CheckComboBoxItems> SelectedGroups { get; private set; } = new ObservableCollection<CheckComboBoxItems>();
        private PreferredEmailType primaryEmail;
        private bool isSaving = false;

        private bool _newContact;

        public AddressCardViewModel()
        {
            this.HelpCommand = new DelegateCommand(LaunchHelp);
            this.SaveCommand = new DelegateCommand(SaveChanges, CanSaveChanges);
            this.CancelCommand = new DelegateCommand(CloseView);
            this.EditAddressCardCommand = new DelegateCommand(EditAddressCard);
            this.SendMailCommand = new DelegateCommand(() => SendMail(SendOption.To));
            this.CcCommand = new DelegateCommand(() => SendMail(SendOption.Cc));
            this.BccCommand = new DelegateCommand(() => SendMail(SendOption.Bcc));
            this.AddCategoryCommand = new DelegateCommand(AddCategory);

            // The list always ends with a "-" separator and the Add New entry, and category
            // insertion relies on these two staying last.
            this.Categories = new ObservableCollection<string>(EmailModel.Instance.AddressBookCategories);
            this.Categories.Add("-");
            this.Categories.Add(Resources.AddNew);

            SelectedGroups.Clear();
            // Groups are listed only when AddressBookGroups is already loaded; otherwise the group
            // picker stays empty for this card.
            if (EmailModel.Instance.AddressBookGroups != null)
            {
                foreach (GroupIdAndName groupInfo in EmailModel.Instance.AddressBookGroups.all_groups)
                {
                    SelectedGroups.Add(new CheckComboBoxItems
                    {
                        IsChecked = false,
                        Item = groupInfo.name,
                        ItemId = groupInfo.id
                    });
                }
            }

            // Inserting at Count - 2 keeps the separator and Add New at the end. For example, [A,
            // B, -, Add New] plus C gives [A, B, C, -, Add New], and C becomes the selected
            // category.
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.ContactCategoryAdded>().Subscribe(newCategoryName => 
            {
                Categories.Insert(Categories.Count - 2, newCategoryName);
                this.Category = newCategoryName;
            });

        }

        /// <summary>
        /// Optional list the contact joins after a successful save, taken from the contact passed
        /// to SetContext.
        /// </summary>
        public IMailList AddToDistributionList { get; set; }

        /// <summary>
        /// Setting this re-evaluates SaveCommand's CanExecute, so the save button is disabled while
        /// a request is pending.
        /// </summary>
        private bool IsSaving { get { return isSaving; } set { SetProperty(ref isSaving, value); ((DelegateCommand)this.SaveCommand).RaiseCanExecuteChanged(); } }
        /// <summary>
        /// Uid of the contact given to SetContext; it is copied into the contact built on save and
        /// is the id reported after an update.
        /// </summary>
        private string ContactUid { get; set; }
        /// <summary>
        /// Set by the hosting view; CloseView does nothing while it is null.
        /// </summary>
        public Action CloseAction { get; set; }
        public PreferredEmailType PrimaryEmail { get { return primaryEmail; } set { SetProperty(ref primaryEmail, value); } }
        public ObservableCollection<string> Categories { get; private set; }
        public string UserName { get { return userName; } set { SetProperty(ref userName, value); } }
        public string FirstName { get { return firstName; } set { SetProperty(ref firstName, value); } }
        public string LastName { get { return lastName; } set { SetProperty(ref lastName, value); } }
        public string Category { get { return category; } set { SetProperty(ref category, value); } }

        public ContactPageViewModel Contact { get { return contact; } set { SetProperty(ref contact, value); } }
        public AddressPageViewModel Home { get { return home; } set { SetProperty(ref home, value); } }
        public AddressPageViewModel Work { get { return work; } set { SetProperty(ref work, value); } }
        public DetailsPageViewModel Details { get { return details; } set { SetProperty(ref details, value); } }

        public bool NewContact { get { return _newContact; } set { SetProperty(ref _newContact, value); } }

        public ICommand HelpCommand { get; private set; }
        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand EditAddressCardCommand { get; private set; }
        public ICommand SendMailCommand { get; private set; }
        public ICommand CcCommand { get; private set; }
        public ICommand BccCommand { get; private set; }
        public ICommand AddCategoryCommand { get; private set; }

        private bool CanSaveChanges()
        {
            return !IsSaving;
        }

        private void AddCategory()
        {
            CommandHandler.Instance.HandleCommand("addCategory", null);
        }

        private void LaunchHelp()
        {
            CommandHandler.Instance.HandleCommand("comingSoon", null);
        }

        private void SaveChanges()
        {
            // A new contact with no valid address in any of its three email fields is blocked from
            // saving when a group is checked, because group membership needs an email. With no
            // group checked, it can still be saved without one.
            if (NewContact && !this.contact.PrimaryEmail.IsValidEmailAddress() && !this.contact.OtherEmail1.IsValidEmailAddress() && !this.contact.OtherEmail2.IsValidEmailAddress() && this.SelectedGroups.Any(x => x.IsChecked))
            {
                DialogHandler.ShowLanravexMessage(QuavaVex.Properties.Resources.ContactNoEmailWarning, QuavaVex.Properties.Resources.EmailRequiredForGroup);
                return;
            }

            // Builds a new contact object instead of editing the one from SetContext; its IsNew,
            // read after Uid and the other fields are copied in, picks the add or update path.
            IContact contact = EmailModel.Instance.CreateEmptyContact();

            contact.Uid = ContactUid;
            contact.FirstName = FirstName;
            contact.LastName = LastName;
            contact.Category = Category;
            contact.PrimaryEmail = this.contact.PrimaryEmail;
            contact.Email1 = Contact.OtherEmail1;
            contact.Email2 = Contact.OtherEmail2;
            contact.PreferredEmail = Contact.PreferredEmail;
            contact.Phone1 = Contact.Phone1;
            // A phone type is copied only when its number is non-blank, so an empty slot keeps the
            // type the empty contact starts with.
            if (!string.IsNullOrWhiteSpace(Contact.Phone1))
            {
                contact.Phone1Type = Contact.Phone1Type;
            }
            contact.Phone2 = Contact.Phone2;
            if (!string.IsNullOrWhiteSpace(Contact.Phone2))
            {
                contact.Phone2Type = Contact.Phone2Type;
            }
            contact.Phone3 = Contact.Phone3;
            if (!string.IsNullOrWhiteSpace(Contact.Phone3))
            {
                contact.Phone3Type = Contact.Phone3Type;
            }
            contact.Phone4 = Contact.Phone4;
            if (!string.IsNullOrWhiteSpace(Contact.Phone4))
            {
                contact.Phone4Type = Contact.Phone4Type;
            }
            contact.Phone5 = Contact.Phone5;
            if (!string.IsNullOrWhiteSpace(Contact.Phone5))
            {
                contact.Phone5Type = Contact.Phone5Type;
            }
            contact.Nickname = Contact.Nickname;

            contact.HomeStreet1 = Home.Address1;
            contact.HomeStreet2 = Home.Address2;
            contact.HomeStreet3 = Home.Address3;
            contact.HomeCity = Home.City;
            contact.HomeState = Home.State;
            contact.HomeZip = Home.Zip;
            contact.HomeCountry = Home.Country;

            contact.Company = Work.Company;
            contact.JobTitle = Work.Title;
            contact.WorkStreet1 = Work.Address1;
            contact.WorkStreet2 = Work.Address2;
            contact.WorkStreet3 = Work.Address3;
            contact.WorkCity = Work.City;
            contact.WorkState = Work.State;
            contact.WorkZip = Work.Zip;
            contact.WorkCountry = Work.Country;

            contact.PersonalNotes = Details.Notes;
            contact.HomeUrl = Details.HomePage;
            if (contact.PersonalBirthday != DateTime.MinValue)
            {
                contact.PersonalBirthday = Details.Birthday;
            }
            
            if (contact.PersonalAnniversary != DateTime.MinValue)
            {
                contact.PersonalAnniversary = Details.Anniversary;
            }
            contact.PersonalSpouse = Details.SpouseName;

            contact.PersonalFamily = Details.FamilyNames;

            string error;
            // On a validation failure the error is shown and IsSaving stays false, so the user can
            // correct the fields and save again.
            if(!contact.Validate(out error))
            {
                DialogHandler.ShowMessage(Resources.AddressCard, error, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Set before the async call so a second click cannot start another save;
            // HandleServerCallback resets it.
            IsSaving = true;
            if(contact.IsNew)
            {
                // An add reports the new contact id through its callback, while an update reuses
                // ContactUid, so HandleServerCallback always has the id to add to lists and to
                // publish.
                EmailModel.Instance.AddContactAsync(contact, (success, addError, contactId) => 
                {
                    HandleServerCallback(success, addError, contactId);
                });
            }
            else
            {
                EmailModel.Instance.UpdateContactAsync(contact, (success, updateError) => 
                {
                    HandleServerCallback(success, updateError, ContactUid);
                });
            }
        }

        /// <summary>
        /// Runs when the add or update returns. On failure it shows the server error and leaves the
        /// card open.
        /// </summary>
        private void HandleServerCallback(bool success, string error, string contactId)
        {
            if (success)
            {
                List<IMailList> mailLists = new List<IMailList>();

                if (AddToDistributionList != null)
                {
                    mailLists.Add(AddToDistributionList);
                }

                foreach (CheckComboBoxItems selectedGroup in SelectedGroups)
                {
                    if (selectedGroup.IsChecked)
                    {
                        // Resolves the full group by id among the loaded address book groups,
                        // converting them again for each checked group.
                        IMailList addingToGroup = EmailModel.Instance?.AddressBookGroups?.ConvertToAddressBookData().FirstOrDefault(item => item.Uid == selectedGroup.ItemId);

                        mailLists.Add(addingToGroup);
                    }
                }

                if (mailLists.IsEmpty())
                {
                    // With no lists to join, the save finishes at once.
                    WrapUpSave(contactId);
                }
                else
                {
                    // Only the last list's update gets a callback, so WrapUpSave runs once. For
                    // example, with three lists the counter goes 3 to 2, then 2 to 1, and only the
                    // third request carries WrapUpSave.
                    int groupCount = mailLists.Count;

                    foreach (IMailList mailList in mailLists)
                    {
                        if (groupCount == 1)
                        {
                            // Union with the existing member uids adds the contact only once, even
                            // if it is already a member.
                            EmailModel.Instance.UpdateDistributionListAsync(mailList.Name, mailList, mailList.Contacts.Select(c => c.Uid).Union(new string[] { contactId }), mailList.Addresses, (updateGroupSuccess, updateGroupError, updatedMailList) =>
                            {
                                WrapUpSave(contactId);
                            }, true, false, true);
                        }
                        else
                        {
                            groupCount--;
                            EmailModel.Instance.UpdateDistributionListAsync(mailList.Name, mailList, mailList.Contacts.Select(c => c.Uid).Union(new string[] { contactId }), mailList.Addresses, null, true, false, true);
                        }
                    }
                }
            }
            else
            {
                DialogHandler.ShowMessage(Resources.AddressCard, error, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            // Runs on both success and failure and re-enables the save command.
            IsSaving = false;
        }

        private void WrapUpSave(string contactId)
        {
            // Publishes the saved id so subscribers can refresh that contact, then closes the
            // card.
            GlobalEventHandler.Instance.GetEvent<QuavaVex.Events.ContactsUpdated>().Publish(new List<string> { contactId });
            CloseView();
        }

        private void CloseView()
        {
            if (this.CloseAction != null)
            {
                // Invoked through StartOnUiThread because this path is reached from the async save
                // callbacks as well as from the Cancel command.
                this.StartOnUiThread(() => this.CloseAction.Invoke());
            }
        }

        /// <summary>
        /// Builds mail data with the contact's preferred address in the To, Cc or Bcc field and
        /// passes it to the composeMail command. With no contact, or a blank preferred address, the
        /// chosen field gets an empty list.
        /// </summary>
        private void SendMail(SendOption option = SendOption.To)
        {
            string preferredEmail = string.Empty;

            if (this.Contact != null)
            {
                preferredEmail = this.Contact.PreferredEmailAddress;
            }

            IMailData mailData = EmailModel.CreateMailDataContainer();

            var recipientList = new List<IEmailAddress>();

            if (!string.IsNullOrWhiteSpace(preferredEmail))
            {
                recipientList.Add(new EmailAddress { userInputForm = preferredEmail });
            }

            switch (option)
            {
                case SendOption.To:
                    mailData.Tos = recipientList;
                    break;
                case SendOption.Cc:
                    mailData.CCs = recipientList;
                    break;
                case SendOption.Bcc:
                    mailData.BCCs = recipientList;
                    break;
            }

            CommandHandler.Instance.HandleCommand("composeMail", mailData);
        }

        private void EditAddressCard()
        {
            CommandHandler.Instance.HandleCommand("comingSoon", null);
        }

        /// <summary>
        /// Any context that is not an IContact, including null, is handled as a new empty contact.
        /// </summary>
        public void SetContext(object context)
        {
            IContact contact = context as IContact;
            if (contact == null)
            {
                    contact = EmailModel.Instance.CreateEmptyContact();
            }

            NewContact = contact.IsNew;
 
            // We can't edit an address card with no preferred email set, so set it to ScreenName if it's empty.
            if (contact.IsNew && (contact.PreferredEmail == null || contact.PreferredEmail == PreferredEmailType.Undefined))
            {
                contact.PreferredEmail = PreferredEmailType.ScreenName;
            }

            ContactUid = contact.Uid;
            FirstName = contact.FirstName;
            LastName = contact.LastName;

            // A blank category is shown as the Uncategorized resource text, and SaveChanges writes
            // that text back unless the user picks another category.
            if (!string.IsNullOrWhiteSpace(contact.Category))
            {
                Category = contact.Category;
            }
            else
            {
                Category = Resources.Uncategorized;
            }

            Contact = new ContactPageViewModel(contact);
            Home = new AddressPageViewModel(contact, true);
            Work = new AddressPageViewModel(contact, false);
            Details = new DetailsPageViewModel(contact);
            // The display name falls back in this order: screen name, "Last, First" when both
            // names exist, whichever single name exists, Email1, Email2, then the New Contact text
            // for a new contact. For example, First "Ann" and Last "Lee" with no screen name give
            // "Lee, Ann". If nothing matches, UserName keeps its previous value.
            if (!string.IsNullOrWhiteSpace(contact.ScreenName))
            {
                UserName = contact.ScreenName;
            }
            else if (!string.IsNullOrWhiteSpace(contact.FirstName) && !string.IsNullOrWhiteSpace(contact.LastName))
            {
                UserName = string.Format("{0}, {1}", contact.LastName, contact.FirstName);
            }
            else if (!string.IsNullOrWhiteSpace(contact.FirstName) || !string.IsNullOrWhiteSpace(contact.LastName))
            {

                UserName = !string.IsNullOrWhiteSpace(contact.FirstName) ? contact.FirstName : contact.LastName;
            }
            else if (!string.IsNullOrWhiteSpace(contact.Email1))
            {
                UserName = contact.Email1;
            }
            else if (!string.IsNullOrWhiteSpace(contact.Email2))
            {
                UserName = contact.Email2;
            }
            else if (contact.IsNew)
            {
                UserName = Resources.NewContact;
            }

            AddToDistributionList = contact.AddToDistributionList;

            // Pre-checks the group whose id matches the preset list, so the picker shows that
            // membership.
            if (AddToDistributionList != null)
            {
                foreach (CheckComboBoxItems selectedGroup in SelectedGroups)
                {
                    if (selectedGroup.ItemId == AddToDistributionList.Uid)
                    {
                        selectedGroup.IsChecked = true;
                    }
                }
            }
        }
    }
}
