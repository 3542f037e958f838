using QuavaVex.Enums;
using QuavaVex.Models.AddressBook;
using QuavaVex.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace QuavaVex.Jas.Parameters.AddressBook
{
    /// <summary>
    /// Contact save/edit request data.
    /// Uses a preformatted date to 'fool' the DataContractJsonSerializer.
    /// This allows setting the birthday and anniversary dates in the proper format.
    /// Currently not sure why the DataContractJsonSerializer cannot serialize a DateTime propertly.
    /// It uses a format that the server cannot use.
    /// </summary>
    [DataContract]
    public class ContactDataContainer : IContact
    {
        private string uid;

        [DataMember(Name = "uid")]
        public string Uid
        {
            get
            {
                return uid;
            }

            set
            {
                if (uid != value)
                {
                    uid = value;
                    Uids = new string[] { uid };
                }
            }
        }
        [DataMember(Name = "uids")]
        public IEnumerable<string> Uids { get; private set; }
        [DataMember(Name = "firstName", EmitDefaultValue = false)]
        public string FirstName { get; set; }
        [DataMember(Name = "lastName", EmitDefaultValue = false)]
        public string LastName { get; set; }
        [DataMember(Name = "screenName", EmitDefaultValue = false)]
        public string ScreenName { get; set; }
        [DataMember(Name = "nickName", EmitDefaultValue = false)]
        public string Nickname { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; } = String.Empty;
        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }
        [DataMember(Name = "email1", EmitDefaultValue = false)]
        public string Email1 { get; set; }
        [DataMember(Name = "email2", EmitDefaultValue = false)]
        public string Email2 { get; set; }
        [DataMember(Name = "primaryEmail", EmitDefaultValue = false)]
        public string PrimaryEmail { get; set; }
        [DataMember(Name = "preferredEmail", EmitDefaultValue = false)]
        private string PreferredEmailParam
        {
            get
            {
                if (PreferredEmail.HasValue)
                {
                    return PreferredEmail.Value.ToString();
                }

                return null;
            }
        }

        public PreferredEmailType? PreferredEmail { get; set; }
        [DataMember(Name = "phone1Type", EmitDefaultValue = false)]
        private string Phone1TypeParam
        {
            get
            {
                if (Phone1Type.HasValue)
                {
                    return Phone1Type.ToString();
                }

                return null;
            }
        }

        public PhoneType? Phone1Type { get; set; }
        [DataMember(Name = "phone1", EmitDefaultValue = false)]
        public string Phone1 { get; set; }
        [DataMember(Name = "phone2Type", EmitDefaultValue = false)]
        private string Phone2TypeParam
        {
            get
            {
                if (Phone2Type.HasValue)
                {
                    return Phone2Type.ToString();
                }

                return null;
            }
        }

        public PhoneType? Phone2Type { get; set; }
        [DataMember(Name = "phone2", EmitDefaultValue = false)]
        public string Phone2 { get; set; }
        [DataMember(Name = "phone3Type", EmitDefaultValue = false)]
        private string Phone3TypeParam
        {
            get
            {
                if (Phone3Type.HasValue)
                {
                    return Phone3Type.ToString();
                }

                return null;
            }
        }

        public PhoneType? Phone3Type { get; set; }
        [DataMember(Name = "phone3", EmitDefaultValue = false)]
        public string Phone3 { get; set; }
        [DataMember(Name = "phone4Type", EmitDefaultValue = false)]
        private string Phone4TypeParam
        {
            get
            {
                if (Phone4Type.HasValue)
                {
                    return Phone4Type.ToString();
                }

                return null;
            }
        }

        public PhoneType? Phone4Type { get; set; }
        [DataMember(Name = "phone4", EmitDefaultValue = false)]
        public string Phone4 { get; set; }
        [DataMember(Name = "phone5Type", EmitDefaultValue = false)]
        private string Phone5TypeParam
        {
            get
            {
                if (Phone5Type.HasValue)
                {
                    return Phone5Type.ToString();
                }

                return null;
            }
        }

        public PhoneType? Phone5Type { get; set; }
        [DataMember(Name = "phone5", EmitDefaultValue = false)]
        public string Phone5 { get; set; }
        [DataMember(Name = "company", EmitDefaultValue = false)]
        public string Company { get; set; }
        [DataMember(Name = "jobTitle", EmitDefaultValue = false)]
        public string JobTitle { get; set; }
        [DataMember(Name = "dept", EmitDefaultValue = false)]
        public string Department { get; set; }
        public string Dept
        {
            get { return Department; }
            set { Department = value; }
        }
        [DataMember(Name = "workStreet1", EmitDefaultValue = false)]
        public string WorkStreet1 { get; set; }
        [DataMember(Name = "workStreet2", EmitDefaultValue = false)]
        public string WorkStreet2 { get; set; }
        [DataMember(Name = "workStreet3", EmitDefaultValue = false)]
        public string WorkStreet3 { get; set; }
        [DataMember(Name = "workCity", EmitDefaultValue = false)]
        public string WorkCity { get; set; }
        [DataMember(Name = "workState", EmitDefaultValue = false)]
        public string WorkState { get; set; }
        [DataMember(Name = "workZip", EmitDefaultValue = false)]
        public string WorkZip { get; set; }
        [DataMember(Name = "workCountry", EmitDefaultValue = false)]
        public string WorkCountry { get; set; }
        [DataMember(Name = "homeStreet1", EmitDefaultValue = false)]
        public string HomeStreet1 { get; set; }
        [DataMember(Name = "homeStreet2", EmitDefaultValue = false)]
        public string HomeStreet2 { get; set; }
        [DataMember(Name = "homeStreet3", EmitDefaultValue = false)]
        public string HomeStreet3 { get; set; }
        [DataMember(Name = "homeCity", EmitDefaultValue = false)]
        public string HomeCity { get; set; }
        [DataMember(Name = "homeState", EmitDefaultValue = false)]
        public string HomeState { get; set; }
        [DataMember(Name = "homeZip", EmitDefaultValue = false)]
        public string HomeZip { get; set; }
        [DataMember(Name = "homeCountry", EmitDefaultValue = false)]
        public string HomeCountry { get; set; }
        [DataMember(Name = "personalSpouse", EmitDefaultValue = false)]
        public string PersonalSpouse { get; set; }
        [DataMember(Name = "personalFamily", EmitDefaultValue = false)]
        public string PersonalFamily { get; set; }
        [DataMember(Name = "personalBirthday", EmitDefaultValue = false)]
        private string PersonalBirthdayParam
        {
            get
            {
                if (PersonalBirthday.HasValue)
                {
                    return PersonalBirthday.Value.ToString("d", System.Globalization.CultureInfo.InvariantCulture); //using DateTime.ToString() for its day/month/year parsing instead of just ToShortDateString();
                }

                return null;
            }
        }

        public DateTime? PersonalBirthday { get; set; }
        [DataMember(Name = "personalAnniversary", EmitDefaultValue = false)]
        private string PersonalAnniversaryParam
        {
            get
            {
                if (PersonalAnniversary.HasValue)
                {
                    return PersonalAnniversary.Value.ToString("d", System.Globalization.CultureInfo.InvariantCulture);
                }

                return null;
            }
        }

        public DateTime? PersonalAnniversary { get; set; }
        [DataMember(Name = "category", EmitDefaultValue = false)]
        public string Category { get; set; }
        [DataMember(Name = "personalNotes", EmitDefaultValue = false)]
        public string PersonalNotes { get; set; }
        [DataMember(Name = "homeUrl", EmitDefaultValue = false)]
        public string HomeUrl { get; set; }
        [DataMember(Name = "workUrl", EmitDefaultValue = false)]
        public string WorkUrl { get; set; }
        [DataMember(Name = "contactType", EmitDefaultValue = false)]
        public string ContactType { get; set; }
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type
        {
            get { return QuavaVex.Enums.ContactType.Contact.ToString(); }
        }
        public string Edit_Token { get; set; }

        public bool HasDetails
        {
            get
            {
                return
                    !(string.IsNullOrWhiteSpace(this.HomeUrl)
                    && string.IsNullOrWhiteSpace(this.WorkUrl)
                    && (!this.PersonalBirthday.HasValue || this.PersonalBirthday.Value == default(DateTime))
                    && (!this.PersonalAnniversary.HasValue || this.PersonalAnniversary.Value == default(DateTime))
                    && string.IsNullOrWhiteSpace(this.PersonalSpouse)
                    && string.IsNullOrWhiteSpace(this.PersonalFamily)
                    && string.IsNullOrWhiteSpace(this.PersonalNotes));
            }
        }

        public bool IsNew
        {
            get
            {
                return string.IsNullOrWhiteSpace(Uid) || Uid == "0";
            }
        }

        public float Score { get; set; }
        public IMailList AddToDistributionList { get; set; }

        public bool Validate(out string error)
        {
            var retVal = true;
            error = string.Empty;

            var isEmpty = this.GetType().GetProperties()
                .Where(p =>
                    {
                        return
                            p.Name != "Category" &&
                            p.Name != "Type" &&
                            p.CustomAttributes.Any(a => a.AttributeType == typeof(DataMemberAttribute)) &&
                            p.PropertyType == typeof(string);
                    })
                .All(propInfo => string.IsNullOrWhiteSpace(propInfo.GetValue(this) as string));
            if (isEmpty)
            {
                retVal = false;
                error = Properties.Resources.YouHaveNotCompletelyFilledOutTheForm;
            }

            return retVal;
        }
    }
}
