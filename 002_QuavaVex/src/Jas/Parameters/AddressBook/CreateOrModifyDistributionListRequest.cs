/*
 * Builds the request that creates or updates a distribution list. The list's name, member contact
 * uids and plain addresses go out alongside fixed action names. The uid is sent both on its own
 * and as a one-element "uids" list, and the Uid setter keeps the two in step.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CreateOrModifyDistributionListRequest
    {
        private string uid;

        /// <summary>
        /// The default uid "0" asks for a new list. Assigning Uid through the property also fills
        /// Uids.
        /// </summary>
        public CreateOrModifyDistributionListRequest(string name, IEnumerable<string> contactUids, IEnumerable<string> emailAddresses, string uid = "0")
        {
            this.Name = name;
            this.Uid = uid;
            this.ContactUids = contactUids;
            this.Addresses = emailAddresses;
        }

        [DataMember(Name = "action")]
        private string Action => "AddressAction";

        [DataMember(Name = "addressAction")]
        private string AddressAction => "CreateOrModifyDistributionList";

        [DataMember(Name = "name")]
        private string Name { get; set; }

        [DataMember(Name = "uid")]
        public string Uid 
        { 
            get { return this.uid; } 
            // Uids is rebuilt only when the value changes. For example, setting "42" gives Uids =
            // {"42"}. Passing null on a fresh instance matches the null field, so Uids stays null.
            set 
            {
                if (this.uid != value)
                {
                    this.uid = value;
                    this.Uids = new string[] { this.uid }; 
                }
            } 
        }

        /// <summary>
        /// The private setter means only the Uid setter changes this list.
        /// </summary>
        [DataMember(Name = "uids")]
        public IEnumerable<string> Uids { get; private set; }

        [DataMember(Name = "contactUids")]
        private IEnumerable<string> ContactUids { get; set; }

        [DataMember(Name = "addresses")]
        private IEnumerable<string> Addresses { get; set; }
    }
}
