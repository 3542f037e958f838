/*
 * Carries a distribution list returned by an address action. It adds list details to
 * AddressActionResponse and exposes the IMailList members as plain settable properties.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System.Collections.Generic;
    using QuavaVex.ExtensionMethods;
    using QuavaVex.Models.AddressBook;

    public class DistributionListActionResponse : AddressActionResponse, IMailList
    {
        public string DistributionListType { get; set; }
        public string DistroList_Contact_Uids { get; set; }
        public List<string> DistroList_Contact_Uid_List { get; set; }

        public string Name
        {
            get; set;
        }

        public IEnumerable<ContactSummary> Contacts
        {
            get; set;
        }

        public IEnumerable<string> Addresses
        {
            get; set;
        }

        public IEnumerable<object> SortedContactsAndAddresses 
        {
            get;
            set;
        }

        public string ComposeValue
        {
            get;
            set;
        }

        /// <summary>
        /// True when Uid is blank or "0", the marker the request classes send for new items.
        /// </summary>
        public bool IsNew { get { return string.IsNullOrWhiteSpace(this.Uid) || this.Uid == "0"; } }
    }
}
