/*
 * Request body for creating a group: a name and its endpoints.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupsCreateRequest
    {
        public string name;
        public IEnumerable<EndpointAndName> endpoints;
    }
}
