using System;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters.AddressBook
{
    [DataContract]
    public class AddOrRemoveTrustedSenderRequest
    {
        public AddOrRemoveTrustedSenderRequest(string emailAddress, bool deleteAddress = false)
        {
            if (String.IsNullOrWhiteSpace(emailAddress))
            {
                throw new ArgumentException("emailAddress cannot be blank.");
            }

            EmailAddress = emailAddress;
            DeleteAddress = deleteAddress;
        }

        /// <summary>
        /// JSON Action parameter.
        /// </summary>
        [DataMember(Name = "action")]
        private string Action
        {
            get
            {
                return "AddressAction";
            }
        }

        /// <summary>
        /// JSON AddressAction parameter.
        /// </summary>
        [DataMember(Name = "addressAction")]
        private string AddressAction
        {
            get
            {
                return "AddorRemoveTrustedSender";
            }
        }

        /// <summary>
        /// EmailAddress to toggle the 'dont_tag_css' status on. This can
        /// be a contact email address or a free floating email address that doesn't
        /// exist.
        /// </summary>
        [DataMember(Name = "knownAddress")]
        public string EmailAddress { get; private set; }

        /// <summary>
        /// If false, the entry will be added. If true, the entry will be deleted.
        /// </summary>
        [DataMember(Name = "deleteAddr")]
        public bool DeleteAddress { get; private set; }
    }
}
