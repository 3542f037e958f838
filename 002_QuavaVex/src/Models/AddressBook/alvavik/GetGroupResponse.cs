/*
 * Turns a group record into a distribution-list AddressBookData. ConvertToAddressBookData copies
 * the id and name, then adds each endpoint's contact_id to DistroList_Contact_Uid_List in endpoint
 * order, keeping any duplicates. The list is created only on the first endpoint, so a group with
 * no endpoints leaves it null. endpoints itself must not be null.
 */
using QuavaVex.Enums;
using QuavaVex.Models.Email.JWS;
using System;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    /// <summary>
    /// data returned by get group api
    /// </summary>
    public class GetGroupResponse
    {
        public string id { get; set; }
        public string name { get; set; }

        public List<EndpointInformation> endpoints { get; set; }

        public AddressBook.Jas.AddressBookData ConvertToAddressBookData()
        {
            AddressBook.Jas.AddressBookData result = new AddressBook.Jas.AddressBookData()
            {
                Type = ContactType.DistributionList,
            };

            result.Id = id;
            result.Distrolist_Name = name;

            foreach (var endpoint in endpoints)
            {
                if (result.DistroList_Contact_Uid_List == null)
                {
                    result.DistroList_Contact_Uid_List = new List<string>();
                }

                result.DistroList_Contact_Uid_List.Add(endpoint.contact_id);
            }

            return result;
        }
    }
}
