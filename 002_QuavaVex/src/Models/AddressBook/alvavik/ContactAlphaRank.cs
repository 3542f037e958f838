/*
 * Holds one category of ranked contacts, with a remaining count.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactAlphaRank
    {
        public string category;
        public long remaining_count;
        public IEnumerable<SimplestContact> contacts;
    }
}
