/*
 * Request for a single contact, serialized as fixed action names plus the contact's uid.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    [DataContract]
    public class GetContactRequest
    {
        public GetContactRequest(string uid)
        {
            this.Uid = uid;
            // The same uid goes out both singly and as a one-element list, and it can only be set
            // here.
            this.Uids = new string[] { uid };
        }

        [DataMember(Name = "action")]
        private string Action => "AddressAction";

        [DataMember(Name = "addressAction")]
        private string AddressAction => "GetContact";

        [DataMember(Name = "uid")]
        public string Uid { get; private set; }

        [DataMember(Name = "uids")]
        public IEnumerable<string> Uids { get; private set; }
    }
}
