/*
 * Converts a list of group ids and names into distribution-list entries. Each GroupIdAndName
 * becomes an AddressBookData typed DistributionList, with only Id and Distrolist_Name set, kept in
 * list order. A null or empty all_groups yields an empty list rather than null.
 */
using QuavaVex.Enums;
using QuavaVex.Models.Email.JWS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupListingResponse
    {
        public List<GroupIdAndName> all_groups { get; set; }

        public List<IMailList> ConvertToAddressBookData()
        {
            List<IMailList> result = new List<IMailList>();

            if (all_groups?.Any() == true)
            {
                foreach (var group in this.all_groups)
                {
                    AddressBook.Jas.AddressBookData mail = new AddressBook.Jas.AddressBookData
                    {
                        Id = group.id,
                        Distrolist_Name = group.name,
                        Type = ContactType.DistributionList
                    };

                    result.Add(mail);
                }
            }

            return result;
        }
    }
}
