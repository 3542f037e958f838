/*
 * Data contract for ranked contacts, read with hyphenated member names such as
 * total-ranked-contacts-count. ConvertToAddressBookData keeps only the transfers whose
 * is_user_curated flag is set and converts each one, in list order, into an AddressBookData; the
 * other entries are dropped. contactsWithRanks must not be null, because it is enumerated
 * directly.
 */
using QuavaVex.Models.AddressBook.Jas;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Models.AddressBook.alvavik
{
    [DataContract]
    public class ContactsByRankResponse
    {
        [DataMember(Name = "total-ranked-contacts-count")]
        public long totalRankedContactsCount;

        [DataMember(Name = "returned-contacts-count")]
        public long returnedContactsCount;

        [DataMember(Name = "contacts-with-ranks")]
        public IEnumerable<ContactTransfer> contactsWithRanks;

        public List<AddressBookData> ConvertToAddressBookData()
        {
            var result = new List<AddressBookData>();

            foreach (var contactTransfer in this.contactsWithRanks)
            {
                if (contactTransfer.is_user_curated)
                {
                    result.Add(contactTransfer.ConvertToAddressBookData());
                }
            }

            return result;
        }
    }
}
