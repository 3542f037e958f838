/*
 * Builds the parameters for an address-book listing call. A DataContract serializer writes a fixed
 * action name plus optional sort, search, uid, category and print fields. Typed public properties
 * are turned into strings by non-public getter members, and any member that yields null is left
 * out of the output because EmitDefaultValue is false.
 */
namespace QuavaVex.Jas.Parameters.AddressBook
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using QuavaVex.Enums;
    using QuavaVex.Jas.Enums;
    using QuavaVex.ExtensionMethods;

    [DataContract]
    public class AddressBookListingRequest
    {
        [DataMember(Name = "action")]
        private string Action => "AddressBookListing";
        public QuavaVex.Jas.Enums.SortDirection? SortDir { get; set; }
        /// <summary>
        /// Sends whatever string GetJasType(true) produces from SortDir; when that is null, the
        /// field is omitted.
        /// </summary>
        [DataMember(Name = "sortDirection", EmitDefaultValue = false)]
        private string SortDirParam
        {
            get
            {
                return SortDir.GetJasType(true);
            }
        }
        /// <summary>
        /// Sends the enum member name, or null when SearchTarget is unset so the field is dropped.
        /// </summary>
        [DataMember(Name = "searchTarget", EmitDefaultValue = false)]
        protected string SearchTargetParam { get { if (this.SearchTarget.HasValue) { return this.SearchTarget.ToString(); } else return null; } }
        public AddressBookSearchType? SearchTarget { get; set; }
        [DataMember(Name = "searchCriteria", EmitDefaultValue = false)]
        public string SearchCriteria { get; set; }
        /// <summary>
        /// Joins the uids with commas, so {"a","b"} becomes "a,b". A null or empty sequence yields
        /// null, which leaves "uids" out.
        /// </summary>
        [DataMember(Name = "uids", EmitDefaultValue = false)]
        private string UidsParam { get { if (this.Uids != null && this.Uids.Count() > 0) { return string.Join(",", this.Uids); } else return null; } }
        public IEnumerable<string> Uids { get; set; }
        [DataMember(Name = "category", EmitDefaultValue = false)]
        public string Category { get; set; }
        [DataMember(Name = "print", EmitDefaultValue = false)]
        public bool? Print { get; set; }

    }
}
