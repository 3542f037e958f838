/*
 * Wraps an existing contact in a create-or-modify request. The constructor validates the input and
 * copies the contact's data onto this container, which is serialized together with the fixed
 * action names.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System;
    using System.Runtime.Serialization;
    using ExtensionMethods;
    using global::QuavaVex.Models.AddressBook;

    [DataContract]
    public class CreateOrModifyContactsRequest : ContactDataContainer
    {
        public CreateOrModifyContactsRequest(IContact contact, bool isNew)
        {
            if (contact == null)
            {
                throw new ArgumentNullException(nameof(contact));
            }
            // Modifying needs a real UID, while a new contact may have none.
            if (!isNew && string.IsNullOrWhiteSpace(contact.Uid))
            {
                throw new ArgumentException("Cannot modify contact without proper UID");
            }

            // Runs before the Uid assignment below, so that assignment is the final value for new
            // contacts.
            this.ShallowCopyProperties(contact);

            if (isNew)
            {
                // "0" is the marker for a new item, the same value
                // DistributionListActionResponse.IsNew treats as new.
                this.Uid = "0";
            }
        }

        [DataMember(Name = "action")]
        private string Action => "AddressAction";

        [DataMember(Name = "addressAction")]
        private string AddressAction => "CreateOrModifyContact";
    }
}
