/*
 * Describes a distribution list: its name and read-only uid, its member contacts and plain
 * addresses, their member uids, a combined sorted view and a read-only ComposeValue string.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook
{
  public interface IMailList
  {
    string ComposeValue { get; }
    IEnumerable<string> Addresses { get; }
    IEnumerable<ContactSummary> Contacts { get; }
    string DistroList_Contact_Uids { get; set; }
    List<string> DistroList_Contact_Uid_List { get; set; }
    string Name { get; set; }
    IEnumerable<object> SortedContactsAndAddresses { get; }
    string Uid { get;  }
    bool IsNew { get; }
  }
}
