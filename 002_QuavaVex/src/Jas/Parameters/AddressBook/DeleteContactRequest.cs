/*
 * Request that deletes contacts, serialized as the fixed action names plus the given uids.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System;
    using System.Runtime.Serialization;
    using System.Collections.Generic;

    [DataContract]
    public class DeleteContactRequest
    {
        /// <summary>
        /// params accepts one or many uids. The array reference is kept, so the caller's later
        /// edits to it show up in the request.
        /// </summary>
        public DeleteContactRequest(params string[] uids)
        {
            this.Uids = uids;
        }

        [DataMember(Name = "action")]
        private string Action => "AddressAction";

        [DataMember(Name = "addressAction")]
        private string AddressAction => "Delete";

        [DataMember(Name = "uids")]
        public IEnumerable<string> Uids { get; set; }
    }
}
