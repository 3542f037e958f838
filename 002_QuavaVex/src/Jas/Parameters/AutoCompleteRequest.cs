using QuavaVex.Jas.Enums;
using System;
using System.Data.SQLite;

namespace QuavaVex.Jas.Parameters
{
    /// <summary>
    /// Request to get Auto Complete Contact items
    /// </summary>
    [System.Runtime.Serialization.DataContract()]
    public class AutoCompleteRequest
    {
        /// <summary>
        /// Enumerates sort type for auto-complete
        /// </summary>
        public enum SortType
        {
            /// <summary>
            /// No sort is used for auto-complete
            /// </summary>
            None,

            /// <summary>
            /// Sorts by first, last, nick name
            /// </summary>
            FirstLastNick,

            /// <summary>
            /// Sorts by last, first, nick name
            /// </summary>
            LastFirstNick,

            /// <summary>
            /// Sorts by nick, first, last name
            /// </summary>
            NickFirstLast,

            /// <summary>
            /// Sorts by preferred email
            /// </summary>
            PreferredEmail,

            /// <summary>
            /// Sorts by screen name
            /// </summary>
            ScreenName,

            /// <summary>
            /// Sorts by email 1
            /// </summary>
            Email1,

            /// <summary>
            /// Sorts by email 2
            /// </summary>
            Email2,

            /// <summary>
            /// Sorts by preferred phone
            /// </summary>
            PreferredPhone,

            /// <summary>
            /// Sorts by cellular phone
            /// </summary>
            Cellular,

            /// <summary>
            /// Sorts by Fax
            /// </summary>
            Fax,

            /// <summary>
            /// Sorts by home phone
            /// </summary>
            HomePhone,

            /// <summary>
            /// Sorts by pager
            /// </summary>
            Pager,

            /// <summary>
            /// Sorts by work phone
            /// </summary>
            WorkPhone,

            /// <summary>
            /// Sorts by first name, screen name, email
            /// </summary>
            FirstNameScreenNameEmail,

            /// <summary>
            /// Sorts by last name, screen name, email
            /// </summary>
            LastNameScreenNameEmail,

            /// <summary>
            /// Sorts by first name, last name, email, screen name, phone
            /// </summary>
            FirstLastEmailScreenNamePhone,

            /// <summary>
            /// Sorts by last name, first name, email, screen name, phone
            /// </summary>
            LastFirstEmailScreenNamePhone
        }

        /// <summary>
        /// Sets the target to search on for Auto Complete
        /// </summary>
        public enum Target
        {
            /// <summary>
            /// Searches by name-related items of all types
            /// </summary>
            Name,

            /// <summary>
            /// Searches by email all types
            /// </summary>
            Email,

            /// <summary>
            /// Searches by phone all types
            /// </summary>
            Phone,

            /// <summary>
            /// Searches by all items
            /// </summary>
            Any
        }

        /// <summary>
        /// Gets the action param for this json request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "action", IsRequired = true)]
        public string Action
        {
            get { return "AutoCompleteContacts"; }
        }

        /// <summary>
        /// Gets or sets the sorting direction for this Auto-complete search
        /// </summary>
        public SortDirection? SortDir { get; set; }

        /// <summary>
        /// Gets the JAS sorting direction, or null if the value has not been set
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "sortDirection", EmitDefaultValue = false)]
        protected string SortDirParam
        {
            get { return ExtensionMethods.ExtensionMethods.GetJasType(this.SortDir, true); }
        }

        /// <summary>
        /// Gets or sets the sort type for this Auto-complete search
        /// </summary>
        public SortType? SortBy { get; set; }

        /// <summary>
        /// Gets the JAS sort type, or null if the value has not been set
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "sortBy", EmitDefaultValue = false)]
        protected string SortByParam
        {
            get
            {
                if (this.SortBy != null)
                    return this.SortBy.ToString();
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the search criteria for this Auto-complete search
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "searchCriteria", EmitDefaultValue = false)]
        public string SearchCriteria { get; set; }

        /// <summary>
        /// Gets or sets the target for search for Auto Complete
        /// </summary>
        public Target? SearchTarget { get; set; }

        /// <summary>
        /// Gets the JAS search target, or null if the value has not been set
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "searchTarget", EmitDefaultValue = false)]
        protected string SearchTargetParam
        {
            get
            {
                if (this.SearchTarget != null)
                    return this.SearchTarget.ToString();
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the list hash for this request
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "hash", EmitDefaultValue = false)]
        public string Hash { get; set; }
    }
}
