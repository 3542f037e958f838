using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class GroupsEditRequest
    {
        /// <summary>
        /// The new name for the Family Group.
        /// </summary>
        public string new_name { get; set; }

        /// <summary>
        /// 	Endpoints to remove from the group.
        /// </summary>
        public List<string> removed_endpoints { get; set; }

        /// <summary>
        /// 	Endpoints to add to the group.
        /// </summary>
        public List<EndpointAndName> added_endpoints { get; set; }

        //Get changes and prepare them to send via API
        public static GroupsEditRequest GetChanges(IEnumerable<string> contactUids, GetGroupResponse alvavikData,
            bool appendAddresses = true, bool removeAddresses = true)
        {
            GroupsEditRequest result = new GroupsEditRequest()
            {
                new_name = alvavikData.name
            };

            if (appendAddresses)
            {
                result.added_endpoints = GetAddedEndpoints(contactUids, alvavikData);
            }

            if (removeAddresses)
            {
                result.removed_endpoints = GetRemovedEndpoints(contactUids, alvavikData);
            }

            return result;
        }

        private static List<EndpointAndName> GetAddedEndpoints(IEnumerable<string> contactUids, GetGroupResponse alvavikData)
        {
            var result = new List<EndpointAndName>();

            foreach (var contactUid in contactUids)
            {
                //if uid was not part of a group yet
                if (alvavikData.endpoints.FirstOrDefault(p => p.contact_id == contactUid) == null)
                {
                    //we need email for this uid
                    var mail = EmailModel.Instance.AddressBook.FirstOrDefault(m => m.Id == contactUid) as AddressBook.Jas.AddressBookData;

                    if (mail != null)
                    {
                        var data = new EndpointAndName
                        {
                            ep = "smtp:" + mail.PrimaryEmail,
                            name = (mail.Name.FirstName + " " + mail.Name.LastName).Trim()
                        };

                        result.Add(data);
                    }
                }
            }

            return result;
        }

        // Get all endpoints that should be removed from the group
        private static List<string> GetRemovedEndpoints(IEnumerable<string> contactUids, GetGroupResponse alvavikData)
        {
            var result = new List<string>();

            foreach (var contactEndpoint in alvavikData.endpoints)
            {
                //if we don't have these contactUids, we should remove this endpoint
                if (!contactUids.Contains(contactEndpoint.contact_id))
                {
                    result.Add(contactEndpoint.ep);
                }
            }

            return result;
        }
    }
}
