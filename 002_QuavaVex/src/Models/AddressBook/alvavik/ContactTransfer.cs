/*
 * Holds one contact as a flat set of properties (name, role, key/value attributes, scored
 * endpoints) and converts it into two other contact shapes. Endpoint strings are sorted into kinds
 * by the substrings "smtp:", "tel:" and "adr:". Attributes are looked up by key in two ways:
 * case-insensitively through GetAttribute and the getters built on it, or by exact key inside the
 * two converters. ConvertToAddressBookData builds a list-based record with scored, primary-marked
 * emails, while ConvertToContactDataContainer packs the highest-scored endpoints into fixed phone,
 * email and address slots. The getters and endpoint lists are also what EditChanges diffs app data
 * against.
 */
using QuavaVex.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Enums;
using NLog;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactTransfer
    {
        /// <summary>
        /// Shared by every instance; used to report overflowing or conflicting email endpoints
        /// during conversion.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger("ContactTransfer");

        #region Properties

        public string id { get; set; }
        public long flag { get; set; }

        public long attachment_flags { get; set; }
        public ContactName name { get; set; }
        public ContactRole role { get; set; }
        /// <summary>
        /// Key/value pairs read by GetAttribute and both converters; null is treated as having no
        /// attributes.
        /// </summary>
        public ICollection<ContactAttribute> attributes { get; set; }

        /// <summary>
        /// Each ep string carries a kind marker ("smtp:", "tel:", "adr:") that every endpoint
        /// reader tests with Contains, so the marker can sit anywhere in the string; null is
        /// treated as no endpoints.
        /// </summary>
        public ICollection<EndpointIdAndMetaData> endpoints { get; set; }

        public ICollection<string> excluded_endpoints { get; set; }
        public long updated { get; set; }
        public float score { get; set; }
        public ICollection<float> endpoint_scores { get; set; }
        public bool is_known_entity { get; set; }
        public bool is_user_curated { get; set; }
        public bool is_favorite { get; set; }
        public string edit_token { get; set; }
        public IEnumerable<string> sources { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns string.Empty, not null, when the attribute is missing, as do the other string
        /// getters built on GetAttribute.
        /// </summary>
        public string GetNickName()
        {
            return GetAttribute("nickname");
        }

        public string GetNotes()
        {
            return GetAttribute("notes");
        }

        /// <summary>
        /// Returns DateTime.MinValue when the attribute is missing, empty or not parseable by
        /// DateTime.TryParse under the current culture, so callers can treat MinValue as no date.
        /// </summary>
        public DateTime GetBirthday()
        {
            DateTime birthday = DateTime.MinValue;
            string strBirthday = GetAttribute("birthday");
            DateTime parsedDate;
            if (!string.IsNullOrEmpty(strBirthday) && DateTime.TryParse(strBirthday, out parsedDate))
            {
                birthday = parsedDate;
            }
            return birthday;
        }

        /// <summary>
        /// Uses the same MinValue fallback as GetBirthday.
        /// </summary>
        public DateTime GetAnniversary()
        {
            DateTime anniversary = DateTime.MinValue;
            string strAnniversary = GetAttribute("anniversary");
            DateTime parsedDate;
            if (!string.IsNullOrEmpty(strAnniversary) && DateTime.TryParse(strAnniversary, out parsedDate))
            {
                anniversary = parsedDate;
            }
            return anniversary;
        }

        public string GetWebsite()
        {
            return GetAttribute("website");
        }

        /// <summary>
        /// With defaultToUncategorized true, a missing or empty tag becomes
        /// Properties.Resources.Uncategorized; EditChanges calls it with the default false, so the
        /// raw tag is compared.
        /// </summary>
        public string GetCategory(bool defaultToUncategorized = false)
        {
            string category = GetAttribute("lanravex_tag");
            if (defaultToUncategorized && string.IsNullOrEmpty(category))
            {
                category = Properties.Resources.Uncategorized;
            }
            return category;
        }

        public string GetDepartment()
        {
            return GetAttribute("department");
        }

        public string GetKids()
        {
            return GetAttribute("kids");
        }

        public string GetSpouse()
        {
            return GetAttribute("spouse");
        }

        public string GetScreeName()
        {
            return GetAttribute("lanravex_screen_name");
        }

        /// <summary>
        /// Compares keys case-insensitively and keeps scanning after a hit, so when a key repeats
        /// the last matching attribute wins; with no attributes or no match it returns
        /// string.Empty.
        /// </summary>
        public string GetAttribute(string key)
        {
            var ret = string.Empty;
            if (attributes != null)
            {
                foreach (var a in attributes)
                {
                    if (a.key.ToLower() == key.ToLower())
                    {
                        ret = a.value;
                    }
                }
            }
            return ret;
        }

        public List<string> GetEmailList()
        {
            var ret = new List<string>();
            if (endpoints == null) return ret;
            foreach (var e in endpoints)
            {
                if (e.ep.Contains("smtp:"))
                {
                    ret.Add(e.ep.Replace("smtp:", ""));
                }
            }
            return ret;
        }

        /// <summary>
        /// Unlike GetEmailList, keeps the "tel:" prefix, so EditChanges compares these full ep
        /// strings against app phone numbers run through ConvertPhoneNumberToAlvavik.
        /// </summary>
        public List<string> GetTelephoneList()
        {
            var ret = new List<string>();
            if (endpoints == null) return ret;
            foreach (var e in endpoints)
            {
                if (e.ep.Contains("tel:"))
                {
                    ret.Add(e.ep);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns full ep strings with the "adr:" prefix, which EditChanges uses to skip address
        /// endpoints that already exist.
        /// </summary>
        public List<string> GetAddressList()
        {
            var ret = new List<string>();
            if (endpoints == null) return ret;
            foreach (var e in endpoints)
            {
                if (e.ep.Contains("adr:"))
                {
                    ret.Add(e.ep);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the contact's own endpoint objects, not copies, so changes a caller makes to
        /// them also show up in endpoints.
        /// </summary>
        public List<EndpointIdAndMetaData> GetAddressEndpointList()
        {
            var ret = new List<EndpointIdAndMetaData>();
            if (endpoints == null) return ret;
            foreach (var e in endpoints)
            {
                if (e.ep.Contains("adr:"))
                {
                    ret.Add(e);
                }
            }
            return ret;
        }

        /// <summary>
        /// Copies id, name and edit token, maps every endpoint generically, picks four attributes,
        /// then builds phone and email entries from the endpoints.
        /// </summary>
        public Models.AddressBook.Jas.AddressBookData ConvertToAddressBookData()
        {
            var data = new Models.AddressBook.Jas.AddressBookData();
            data.Id = this.id;

            var contactName = new Models.AddressBook.Jas.ContactName();
            // A null name yields empty strings rather than nulls.
            if (name == null)
            {
                contactName.FullName = "";
                contactName.FirstName = "";
                contactName.LastName = "";
            }
            else
            {
                contactName.LastName = name.last_name;
                contactName.FirstName = name.first_name;
                contactName.FullName = name.name;
            }
            
            data.Name = contactName;
            data.EditToken = edit_token;

            if (endpoints != null)
            {
                // Every endpoint of any kind is copied, keeping only ep and type.
                foreach (var e in endpoints)
                {
                    data.Endpoints.Add(e.ConvertToEndpointWithType());
                }
            }

            if (attributes != null)
            {
                // Keys are matched exactly here, unlike GetAttribute; a repeated key overwrites
                // the earlier value.
                foreach (var a in attributes)
                {
                    if (a.key == "website") data.HomeUrl = a.value;
                    else if (a.key == "nickname") data.Nickname = a.value;
                    else if (a.key == "lanravex_tag")
                    {
                        // Whitespace-only tags count as empty here, while GetCategory only checks
                        // for null or empty.
                        if (string.IsNullOrWhiteSpace(a.value))
                        {
                            data.Category = Properties.Resources.Uncategorized;
                        }
                        else
                        {
                            data.Category = a.value;
                        }
                    }
                    else if (a.key == "lanravex_screen_name") data.Screenname = a.value;
                }
            }

            var emails = new List<Models.AddressBook.Jas.EmailEntry>();

            if (endpoints != null)
            {
                foreach (var e in endpoints)
                {
                    if (e.ep.Contains("tel:"))
                    {
                        var pn = new PhoneEntry();
                        PhoneType pt;
                        // Case-sensitive parse of the endpoint type into PhoneType; a null or
                        // unknown type falls back to UndefinedPhoneType.
                        if (Enum.TryParse(e.type, out pt))
                        {
                            pn.Type = pt;
                        }
                        else
                        {
                            pn.Type = PhoneType.UndefinedPhoneType;
                        }
                        // Stores the number with "tel:" removed and no further formatting.
                        pn.PhoneNumber = e.ep.Replace("tel:", "");

                        data.AppendPhone(pn);
                    }
                    else if (e.ep.Contains("smtp:"))
                    {
                        var te = e.ep.Replace("smtp:", "");
                        // An ep of just "smtp:" leaves an empty address and is skipped.
                        if (string.IsNullOrEmpty(te) == false)
                        {
                            var emailEntry = new Models.AddressBook.Jas.EmailEntry();
                            emailEntry.Value = te;
                            emailEntry.Score = e.score;
                            if (string.IsNullOrEmpty(e.type) == false)
                            {
                                // Any type containing "primary" in any case, such as "Primary" or
                                // "work-primary", marks the entry primary; the raw type is kept as
                                // well.
                                if (e.type.ToLower().Contains("primary"))
                                {
                                    emailEntry.Primary = true;
                                }
                                emailEntry.Type = e.type;
                            }
                            emails.Add(emailEntry);
                        }
                    }
                }
            }

            //Order emails by Alvavik score
            data.Emails = emails.OrderByDescending(i => i.Score).ToList();

            //Have a primary e-mail
            if (data != null && data.Emails.Any())
            {
                // If no entry was marked primary, the highest-scored email (first after the
                // descending sort) becomes primary, e.g. scores 0.4 and 0.9 with no primary type
                // make the 0.9 address primary; ties keep endpoint order because the sort is
                // stable.
                var hasPrimaryEmail = false;
                foreach (var email in data.Emails)
                {
                    if (email.Primary)
                    {
                        hasPrimaryEmail = true;
                        break;
                    }
                }
                if (hasPrimaryEmail == false)
                {
                    var firstEmail = data.Emails.FirstOrDefault();
                    if (firstEmail != null)
                    {
                        firstEmail.Primary = true;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Sorts endpoints by score, highest first, so the top five phones fill Phone1–Phone5 and
        /// the top three emails fill PrimaryEmail, Email1 and Email2. For home and work addresses,
        /// a later well-formed endpoint of the same type overwrites an earlier one.
        /// </summary>
        public QuavaVex.Jas.Parameters.AddressBook.ContactDataContainer ConvertToContactDataContainer()
        {
            var contact = new QuavaVex.Jas.Parameters.AddressBook.ContactDataContainer();
            contact.Uid = this.id;
            // A null name yields empty strings rather than nulls.
            if (name == null)
            {
                contact.Name = "";
                contact.FirstName = "";
                contact.LastName = "";
            }
            else
            {
                contact.Name = name.name;
                contact.FirstName = name.first_name;
                contact.LastName = name.last_name;
            }
            // A null role leaves JobTitle and Company null.
            contact.JobTitle = role?.position;
            contact.Company = role?.company;
            contact.Edit_Token = edit_token;

            // Attributes
            if (attributes != null)
            {
                foreach (var a in attributes)
                {
                    // Exact key match; unlike ConvertToAddressBookData, the tag is copied without
                    // the Uncategorized fallback.
                    if (a.key == "notes")
                    {
                        contact.PersonalNotes = a.value;
                    }
                    else if (a.key == "website")
                    {
                        contact.HomeUrl = a.value;
                    }

                    else if (a.key == "anniversary" || a.key == "birthday")
                    {
                        DateTime parsedDate;
                        // An unparseable date leaves the property unset rather than setting
                        // MinValue.
                        if (DateTime.TryParse(a.value, out parsedDate))
                        {
                            if (a.key == "anniversary")
                            {
                                contact.PersonalAnniversary = parsedDate;
                            }
                            else if (a.key == "birthday")
                            {
                                contact.PersonalBirthday = parsedDate;
                            }
                        }
                    }
                    else if (a.key == "nickname") contact.Nickname = a.value;
                    else if (a.key == "lanravex_tag") contact.Category = a.value;
                    else if (a.key == "lanravex_screen_name") contact.ScreenName = a.value;
                    else if (a.key == "spouse") contact.PersonalSpouse = a.value;
                    else if (a.key == "kids") contact.PersonalFamily = a.value;
                }
            }

            const string ENDPOINT_EMAIL_PRIMARY = "primary";
            const string ENDPOINT_MOBILE = "mobile";
            // The phone counter is 1-based (next slot number) while the email counter is 0-based
            // (slots filled); the primary counter counts every primary-typed email seen.
            var endpointPhoneCount = 1;
            var endpointEmailCount = 0;
            var endpointPrimaryEmailCount = 0;
            if (endpoints != null)
            {
                // This sort decides which endpoints get the limited slots; OrderByDescending is
                // stable, so equal scores keep input order.
                var contactEndpoints = endpoints.OrderByDescending(i => i.score).ToList();
                foreach (var e in contactEndpoints)
                {
                    if (e.ep.Contains("tel:"))
                    {
                        PhoneType pt;
                        // "mobile" in any case maps to Cellular before the case-insensitive enum
                        // parse; other unknown or null types become UndefinedPhoneType.
                        if (string.Equals(e.type, ENDPOINT_MOBILE, StringComparison.InvariantCultureIgnoreCase))
                        {
                            pt = PhoneType.Cellular;
                        }
                        else if (!Enum.TryParse(e.type, true, out pt)) //case insensitive, true
                        {
                            pt = PhoneType.UndefinedPhoneType;
                        }
                        // The display text is preferred; only when it is null or empty is the
                        // number formatted from ep.
                        string phoneNumber = e.display;
                        if (String.IsNullOrEmpty(phoneNumber))
                        {
                            phoneNumber = AlvavikUtils.FormatPhoneNumberFromAlvavik(e.ep);
                        }
                        // Phones past the fifth match no branch and are dropped without a log.
                        if (endpointPhoneCount == 1)
                        {
                            contact.Phone1 = phoneNumber;
                            contact.Phone1Type = pt;
                            endpointPhoneCount++;
                        }
                        else if (endpointPhoneCount == 2)
                        {
                            contact.Phone2 = phoneNumber;
                            contact.Phone2Type = pt;
                            endpointPhoneCount++;
                        }
                        else if (endpointPhoneCount == 3)
                        {
                            contact.Phone3 = phoneNumber;
                            contact.Phone3Type = pt;
                            endpointPhoneCount++;
                        }
                        else if (endpointPhoneCount == 4)
                        {
                            contact.Phone4 = phoneNumber;
                            contact.Phone4Type = pt;
                            endpointPhoneCount++;
                        }
                        else if (endpointPhoneCount == 5)
                        {
                            contact.Phone5 = phoneNumber;
                            contact.Phone5Type = pt;
                            endpointPhoneCount++;
                        }
                    }
                    else if (e.ep.Contains("smtp:"))
                    {
                        var emailAddress = e.ep.Replace("smtp:", "");
                        // Fourth and later emails are not stored and the counter stays at 3, but
                        // they still go through the primary check below.
                        if (endpointEmailCount == 0)
                        {
                            contact.PrimaryEmail = emailAddress;
                            endpointEmailCount++;
                        }
                        else if (endpointEmailCount == 1)
                        {
                            contact.Email1 = emailAddress;
                            endpointEmailCount++;
                        }
                        else if (endpointEmailCount == 2)
                        {
                            contact.Email2 = emailAddress;
                            endpointEmailCount++;
                        }
                        else
                        {
                            _logger.Error("Attempting to handle more emails than we can handle currently.");
                        }
                        bool currEmailIsPrimary = false;
                        // Only the first primary-typed email can be promoted; later ones only
                        // raise the count reported after the loop.
                        if (e.type?.ToLower().Contains(ENDPOINT_EMAIL_PRIMARY) == true)
                        {
                            if (endpointPrimaryEmailCount == 0)    //email 'type' is primary
                                currEmailIsPrimary = true;
                            endpointPrimaryEmailCount++;
                        }
                        //if we haven't set the first primary (if more than one found, we shouldg have a bug)
                        if ((endpointEmailCount > 1 && endpointEmailCount <= 3) && currEmailIsPrimary)
                        {
                            // Promotion shifts earlier emails down one slot. Example with score
                            // order A, B, C where only C is primary: A and B fill PrimaryEmail and
                            // Email1, C lands in Email2, then Email2 = B, Email1 = A and
                            // PrimaryEmail = C. A primary first email needs no shift because the
                            // count is then 1. Since the count stops at 3, a primary fourth email
                            // also takes PrimaryEmail and pushes out the old Email2.
                            if (endpointEmailCount == 2)
                            {
                                contact.Email1 = contact.PrimaryEmail;
                            }
                            else if (endpointEmailCount == 3)
                            {
                                contact.Email2 = contact.Email1;
                                contact.Email1 = contact.PrimaryEmail;
                            }
                            contact.PrimaryEmail = emailAddress;
                        }
                    }
                    else if (e.ep.Contains("adr:"))
                    {
                        var address = e.ep.Replace("adr:", "");
                        // The type is compared exactly with the constants; addresses of any other
                        // type are ignored.
                        if (e.type == AlvavikUtils.ENDPOINT_TYPE_WORK)
                        {
                            // Only an address with exactly nine ';'-separated parts is used, with
                            // parts 3 to 7 taken as street, city, state, zip and country; parts
                            // 0–2 and 8 are dropped, and any other part count leaves the slots
                            // unchanged.
                            var strings = address.Split(';');
                            if(strings.Length == 9)
                            {
                                contact.WorkStreet1 = strings[3];
                                contact.WorkCity = strings[4];
                                contact.WorkState = strings[5];
                                contact.WorkZip = strings[6];
                                contact.WorkCountry = strings[7];
                            }
                        }
                        else if (e.type == AlvavikUtils.ENDPOINT_TYPE_HOME)
                        {
                            var strings = address.Split(';');
                            if (strings.Length == 9)
                            {
                                contact.HomeStreet1 = strings[3];
                                contact.HomeCity = strings[4];
                                contact.HomeState = strings[5];
                                contact.HomeZip = strings[6];
                                contact.HomeCountry = strings[7];
                            }
                        }
                    }
                }
            }
            // Reported once per conversion, after all endpoints are handled, with the count sent
            // as metric property c_int1.
            if (endpointPrimaryEmailCount > 1)
            {
                Metrics.Instance.TrackEvent("ReceivedMultiplePrimaryEmails", new Dictionary<string, string>() { { "c_int1", endpointPrimaryEmailCount.ToString() } });
                _logger.Error("Received multiple primary emails.");
            }

            return contact;
        }

        #endregion Methods
    }
}
