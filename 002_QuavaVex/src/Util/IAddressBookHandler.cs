/*
 * Declares the asynchronous address book operations: contact create, update, delete, listing,
 * search and fetch; trusted-sender changes; distribution list create, update and fetch; and bulk
 * category changes. Each async call reports back through an AddresBookCallbackHandler with a
 * success flag and error text. The generic form also carries a payload, such as a string for an
 * added contact or an IMailList for list calls. CreateEmptyContact, CreateEmptyDistributionList
 * and CanAddCategory are synchronous.
 */
using QuavaVex.Enums;
using QuavaVex.Models.AddressBook;
using System.Collections.Generic;

namespace QuavaVex.Util
{
  public interface IAddressBookHandler
  {
    // CRUD for Contacts
    void AddContactAsync(IContact newContact, AddresBookCallbackHandler<string> callback = null);
    void UpdateContactAsync(IContact updatedContact, AddresBookCallbackHandler callback = null);
    /// <summary>
    /// Takes several uids in one call; the callback reports the outcome for the whole batch.
    /// </summary>
    void DeleteContactsAsync(string[] uids, AddresBookCallbackHandler callback = null);
    // List all contacts.
    void GetAddressBookListingAsync(AddresBookCallbackHandler callback = null, bool isAutomatic = false);
    // Filter contacts in AddressBookListing.Contacts.
    void SearchAddressBookListAsync(AddressBookSearchType? searchTarget = null, string searchCriteria = null, string category = null,
      AddresBookCallbackHandler<IEnumerable<IAddressBookEntry>> callback = null, params string[] uids);
    /// <summary>
    /// Here the callback is required, unlike the contact create, update and delete calls, where it
    /// defaults to null.
    /// </summary>
    void GetContactAsync(string uid, AddresBookCallbackHandler<IContact> callback);
    // Add trusted email to AddressBook
    void AddTrustedSenderAsync(string emailAddress, AddresBookCallbackHandler callback);
    void RemoveTrustedSenderAsync(string emailAddress, AddresBookCallbackHandler callback);
    IContact CreateEmptyContact();
    void AddDistributionListAsync(string name, IEnumerable<string> contactUids, IEnumerable<string> emailAddresses, AddresBookCallbackHandler<IMailList> callback = null);
    /// <summary>
    /// The bool switches let a caller skip appending or removing addresses, updating groups or
    /// saving to the server; all of them default to true except isPrimaryUpdate.
    /// </summary>
    void UpdateDistributionListAsync(string name, IMailList groupData,
      IEnumerable<string> contactUids, IEnumerable<string> emailAddresses, AddresBookCallbackHandler<IMailList> callback = null,
      bool appendAddresses = true, bool removeAddresses = true, bool updateGroups = true, bool saveToServer = true, bool isPrimaryUpdate = false);
    /// <summary>
    /// Synchronous check; when it returns false, error holds the reason.
    /// </summary>
    bool CanAddCategory(string categoryName, out string error);
    IMailList CreateEmptyDistributionList();
    void GetDistributionListAsync(string uid, AddresBookCallbackHandler<IMailList> callback);
    /// <summary>
    /// Applies one category to many contacts in a single call, with one callback for the batch.
    /// </summary>
    void BulkUpdateContactsCategoryAsync(IEnumerable<string> contactIds, AddresBookCallbackHandler callback, string category = "");
  }
}
