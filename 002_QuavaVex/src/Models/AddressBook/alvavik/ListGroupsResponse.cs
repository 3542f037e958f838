/*
 * Response listing groups as GroupInfo id and name pairs.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ListGroupsResponse
    {
        public IEnumerable<GroupInfo> all_groups { get; set; }
    }
}
