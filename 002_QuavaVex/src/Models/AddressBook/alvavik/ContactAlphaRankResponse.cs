/*
 * Rank-list response: per-category ContactAlphaRank lists, a group name, the available group names
 * and ids, and two integer counts.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactAlphaRankResponse
    {
        public IEnumerable<ContactAlphaRank> contact_rank_list;

        public string group;

        public IEnumerable<string> available_groups;
        public IEnumerable<long> available_group_ids;

        public int cab_contacts_included;
        public int count;
    }
}
