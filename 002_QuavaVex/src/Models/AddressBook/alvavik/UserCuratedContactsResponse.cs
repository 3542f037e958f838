/*
 * Holds a contact list with an offset and converts the contacts in order, giving each one its
 * zero-based position as relevance index: the first gets 0, the second 1. count reads
 * contacts.Count, so it throws when contacts is null.
 */
using QuavaVex.Models.AddressBook.Jas;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class UserCuratedContactsResponse
    {
        public List<Contact> contacts { get; set; }
        public int offset { get; set; }
        public int count
        {
            get
            {
                return this.contacts.Count;
            }
        }

        public List<AddressBookData> ConvertToAddressBookData()
        {
            var result = new List<AddressBookData>();
            var relevanceIndex = 0;

            foreach (var contact in this.contacts)
            {
                result.Add(contact.ConvertToAddressBookData(relevanceIndex));
                relevanceIndex++;
            }

            return result;
        }
    }
}
