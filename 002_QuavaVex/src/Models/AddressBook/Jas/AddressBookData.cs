using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models.AddressBook.alvavik;
using QuavaVex.MailInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.AddressBook.Jas
{
    public class AddressBookData : IAddressBookEntry, IMailList
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Screenname { get; set; }
        public string Nickname { get; set; }

        public ContactName Name { get; set; }

        public List<EmailEntry> Emails { get; set; }

        public List<EndpointWithType> Endpoints { get; set; } = new List<EndpointWithType>();

        public int RelevanceIndex { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ContactType Type { get; set; }

        public string Distrolist_Name { get; set; }

        private string distroListEntry;
        public string DistroList_Entry
        {
            get
            {
                return distroListEntry;
            }
            set
            {
                if (distroListEntry != value)
                {
                    distroListEntry = value;
                    this.DistroList = distroListEntry.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, ",");
                }
            }
        }

        public IEnumerable<string> DistroList { get; private set; }

        public string DistroList_Contact_Uids { get; set; }

        public List<string> DistroList_Contact_Uid_List { get; set; }

        public string Display_Contact { get; set; }

        private IEnumerable<IDictionary<string, string>> phones;
        public IEnumerable<IDictionary<string, string>> Phones
        {
            get
            {
                return phones;
            }
            set
            {
                if (phones != value)
                {
                    phones = value;
                    ExtractPhoneListFromJson();
                }
            }
        }

        private IDictionary<string, PhoneEntry> phonesList = new Dictionary<string, PhoneEntry>();
        public IDictionary<string, PhoneEntry> PhoneList
        {
            get
            {
                return phonesList;
            }
        }

        public string HomeUrl { get; set; }
        public string WorkUrl { get; set; }

        public string PrimaryEmail => Emails?.FirstOrDefault(e => e.Primary)?.Value ?? "";
        public string EditToken { get; set; }

        IEnumerable<string> IMailList.Addresses => DistroList_Entry?.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, ",").Skip(((IMailList)this).Contacts.Count());

        public string ComposeValue
        {
            get
            {
                if (DistroList_Contact_Uid_List?.Any() ?? false)
                {
                    var sb = string.Empty;

                    foreach (var email in DistroList_Contact_Uid_List.Distinct().Join(EmailModel.Instance.AddressBook.Distinct(),
                        o => o,
                        i => i.Id,
                        (o, i) => i.PrimaryEmail))
                    {
                        sb += email + ";";
                    }

                    return sb;
                }
                return DistroList_Entry;
            }
        }


        IEnumerable<ContactSummary> IMailList.Contacts
        {
            get
            {
                if (DistroList_Contact_Uid_List?.Any() ?? false)
                {
                    return DistroList_Contact_Uid_List.Select(id => new ContactSummary { Uid = id });
                }
                else if(!String.IsNullOrWhiteSpace(DistroList_Contact_Uids))
                {
                    return DistroList_Contact_Uids.SplitAndTrim(
                        StringSplitOptions.RemoveEmptyEntries, ",").Select(id => new ContactSummary { Uid = id });
                }
                else
                {
                    return new ContactSummary[0];
                }
            }
        }

        string IMailList.Name
        {
            get
            {
                return Distrolist_Name;
            }
            set
            {
                Distrolist_Name = value;
            }
        }

        IEnumerable<object> IMailList.SortedContactsAndAddresses => null;

        string IMailList.Uid { get { return Id; } }

        public bool IsNew => string.IsNullOrWhiteSpace(Id) || Id == "0";

        private void ExtractPhoneListFromJson()
        {
            // phone numbers come in as an array of json objects, split through and capture it in our list (that is easier to true with meta-data!)
            phonesList.Clear();

            if (phones != null)
            {
                foreach (var phoneElement in phones)
                {
                    PhoneType? type = null;
                    string number = string.Empty;

                    foreach (var key in phoneElement.Keys)
                    {
                        if (string.Compare(key, "phonetype", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            PhoneType enumType;
                            if (Enum.TryParse<PhoneType>(phoneElement[key], out enumType))
                            {
                                type = enumType;
                            }
                        }
                        else
                        {
                            number = key;
                        }
                    }

                    if (type.HasValue && !string.IsNullOrWhiteSpace(number))
                    {
                        phonesList[number] = new PhoneEntry
                        {
                            PhoneNumber = phoneElement[number],
                            Type = type
                        };
                    }
                }
            }
        }

        public void ClearPhoneList()
        {
            phonesList.Clear();
        }

        public void AppendPhone(PhoneEntry newPhone)
        {
            phonesList.Add(Guid.NewGuid().ToString(), newPhone);
        }

        public bool MatchesEmail(string email)
        {
            bool match = false;
            if (!String.IsNullOrWhiteSpace(email))
            {
                email = email.Trim();
                match = (Emails?.Any(d => String.Compare(d.Value, email, StringComparison.InvariantCultureIgnoreCase) == 0) ?? false) ||
                        String.Compare(this.Screenname, email, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            return match;
        }
    }

    public class EmailEntry
    {
        public EmailEntry() { }

        public EmailEntry(string mail, string mailType = "")
        {
            Value = mail;
            Type = mailType;
        }
        public string Value { get; set; }
        public bool Primary { get; set; }
        public float Score { get; set; }
        public string Type { get; set; }
    }

    public class ContactName
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
    }
}
