/*
 * Page of contacts with its offset; count is read live from the list.
 */
using QuavaVex.Models.AddressBook.alvavik;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class UserCuratedEndpointsResponse
    {
        public List<Contact> contacts { get; set; }
        public int offset { get; set; }

        public int count
        { 
            get
            {
                // contacts must be assigned before count is read.
                return contacts.Count;
            }
        }
    }
}
