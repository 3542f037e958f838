/*
 * A contact in a list: its id, its name and its typed endpoints.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactInList
    {
        public string id;
        public string name;
        public IEnumerable<EndpointWithType> endpoints;
    }
}
