/*
 * Contact search response: two strings and a list of ContactTransferLightSearchResult entries.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactSearchLightResponse
    {
        public string k;
        public List<ContactTransferLightSearchResult> r { get; set; }
        public string t;
    }
}
