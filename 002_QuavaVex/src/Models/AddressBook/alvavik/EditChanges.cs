/*
 * Builds a partial-update payload by comparing an app-side ContactDataContainer with the current
 * ContactTransfer. Each scalar field is set only when the two values differ and otherwise stays
 * null. Endpoints are diffed separately: GetAddedEndpoints and GetRemovedEndpoints build their
 * lists from the same app slots, and a list that comes back empty is left null.
 * LiteEditContactUploadRequest holds one of these as its changes.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters.AddressBook;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.AddressBook.alvavik
{
    /// <summary>
    /// A null property means no change for that field; GetChanges assigns only the fields it
    /// compares.
    /// </summary>
    public class EditChanges
    {
        #region Properties

        // name
        public string name { get; set; }

        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }

        // attributes
        public string nickname { get; set; }

        // role
        public string position { get; set; }

        public string company { get; set; }
        public string location { get; set; }

        public string notes { get; set; }
        public string birthday { get; set; }
        public string anniversary { get; set; }
        public string website { get; set; }
        public string lanravex_tag { get; set; }
        public string department { get; set; }
        public string kids { get; set; }
        public string spouse { get; set; }

        // endpoints
        public IEnumerable<EndpointIdAndMetaData> added_endpoints { get; set; }

        public IEnumerable<EndpointIdAndMetaData> removed_endpoints { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Null-conditional reads make a missing name or role compare as null. Comparisons are
        /// plain string inequality, so a null app value against the string.Empty a getter returns
        /// for a missing attribute counts as a change, but it writes null, which leaves the field
        /// unset anyway.
        /// </summary>
        public static EditChanges GetChanges(
            ContactDataContainer appData,
            ContactTransfer alvavikData)
        {
            var changes = new EditChanges();

            if (appData.FirstName != alvavikData?.name?.first_name)
            {
                changes.first_name = appData.FirstName;
            }
            if (appData.LastName != alvavikData?.name?.last_name)
            {
                changes.last_name = appData.LastName;
            }

            if (appData.Nickname != alvavikData?.GetNickName())
            {
                changes.nickname = appData.Nickname;
            }

            if (appData.Company != alvavikData?.role?.company)
            {
                changes.company = appData.Company;
            }
            if (appData.JobTitle != alvavikData?.role?.position)
            {
                changes.position = appData.JobTitle;
            }
            if (appData.PersonalNotes != alvavikData?.GetNotes())
            {
                changes.notes = appData.PersonalNotes;
            }
            // A birthday is sent only when the app has a real date that differs from GetBirthday;
            // clearing it in the app (null or MinValue) produces no change. The date is formatted
            // with AlvavikUtils.DATE_FORMAT.
            if (
                appData.PersonalBirthday != null &&
                appData.PersonalBirthday > DateTime.MinValue &&
                appData.PersonalBirthday != alvavikData?.GetBirthday())
            {
                changes.birthday = appData.PersonalBirthday?.ToString(AlvavikUtils.DATE_FORMAT);
            }
            if (
                appData.PersonalAnniversary != null && 
                appData.PersonalAnniversary > DateTime.MinValue && 
                appData.PersonalAnniversary != alvavikData?.GetAnniversary())
            {
                changes.anniversary = appData.PersonalAnniversary?.ToString(AlvavikUtils.DATE_FORMAT);
            }
            if (appData.HomeUrl != alvavikData?.GetWebsite())
            {
                changes.website = appData.HomeUrl;
            }
            // Compared with GetCategory() without the Uncategorized default, so the raw tag is
            // what gets diffed.
            if (appData.Category != alvavikData?.GetCategory())
            {
                changes.lanravex_tag = appData.Category;
            }
            if (appData.Department != alvavikData?.GetDepartment())
            {
                changes.department = appData.Department;
            }
            if (appData.PersonalFamily != alvavikData?.GetKids())
            {
                changes.kids = appData.PersonalFamily;
            }
            if (appData.PersonalSpouse != alvavikData?.GetSpouse())
            {
                changes.spouse = appData.PersonalSpouse;
            }

            // Added endpoints get no source tag, while removed ones are tagged "user"; of these,
            // only removed address endpoints actually carry the tag.
            var added = GetAddedEndpoints(appData, alvavikData);
            var deleted = GetRemovedEndpoints(appData, alvavikData, "user");

            // Empty lists are left null so the field stays unset.
            if (added != null && added.Any())
            {
                changes.added_endpoints = added;
            }
            if (deleted != null && deleted.Any())
            {
                changes.removed_endpoints = deleted;
            }

            return changes;
        }

        //Based on list of endpoints that contain source (Lite or heavy), get added endpoints that contain the given sourceTag. 
        private static List<EndpointIdAndMetaData> GetAddedEndpoints(ContactDataContainer appData, ContactTransfer alvavikData, string sourceTag = "")
        {
            //type is a string in jas2.
            var ret = new List<EndpointIdAndMetaData>();

            // Every app email is listed whether or not the contact already has it, and
            // GetRemovedEndpoints lists every existing email, so each edit resends the whole email
            // set. PrimaryEmail is always primary; Email1 or Email2 is primary only when
            // PrimaryEmail is empty and PreferredEmail names that slot.
            var hasPrimaryEmail = false;
            if (!string.IsNullOrEmpty(appData.PrimaryEmail))
            {
                ret.Add(NewAddedEmail(appData.PrimaryEmail, true));
                hasPrimaryEmail = true;
            }
            if (!string.IsNullOrEmpty(appData.Email1))
            {
                ret.Add(NewAddedEmail(appData.Email1, !hasPrimaryEmail && appData.PreferredEmail == PreferredEmailType.Email1));
            }

            if (!string.IsNullOrEmpty(appData.Email2))
            {
                ret.Add(NewAddedEmail(appData.Email2, !hasPrimaryEmail && appData.PreferredEmail == PreferredEmailType.Email2));
            }
            //if no email in address book, set primary to screen name if avaliable
            if (ret.Count == 0 && !string.IsNullOrEmpty(alvavikData.GetScreeName()))
            {
                // Reached only when the app has no emails; the screen name is normalised by an
                // extension method and added as the primary email if the result is non-empty.
                var lanravexEmail = alvavikData.GetScreeName().NormalizeLanravexScreenName();
                if (!string.IsNullOrEmpty(lanravexEmail))
                {
                    ret.Add(NewAddedEmail(lanravexEmail, true));
                    hasPrimaryEmail = true;
                }
            }
            //if no primary designation using email protect to designate the first email as primary
            if (!hasPrimaryEmail && ret.Count > 0 && appData.PreferredEmail != PreferredEmailType.Email1 && appData.PreferredEmail != PreferredEmailType.Email2)
            {
                // Example: PrimaryEmail empty, Email1 "a", and PreferredEmail neither Email1 nor
                // Email2, so "a" was added with an empty type and is marked primary here.
                ret[0].type = "primary";
            }

            // These keep the "tel:" prefix, so each app phone is converted with
            // ConvertPhoneNumberToAlvavik before the lookup; a phone already present in converted
            // form is not added again.
            var telephones = alvavikData.GetTelephoneList();
            if (!string.IsNullOrEmpty(appData.Phone1) &&
                !telephones.Contains(AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone1)))
            {
                ret.Add(NewAddedTelephone(appData.Phone1, appData.Phone1Type));
            }
            if (!string.IsNullOrEmpty(appData.Phone2) &&
                !telephones.Contains(AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone2)))
            {
                ret.Add(NewAddedTelephone(appData.Phone2, appData.Phone2Type));
            }
            if (!string.IsNullOrEmpty(appData.Phone3) &&
                !telephones.Contains(AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone3)))
            {
                ret.Add(NewAddedTelephone(appData.Phone3, appData.Phone3Type));
            }
            if (!string.IsNullOrEmpty(appData.Phone4) &&
                !telephones.Contains(AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone4)))
            {
                ret.Add(NewAddedTelephone(appData.Phone4, appData.Phone4Type));
            }
            if (!string.IsNullOrEmpty(appData.Phone5) &&
                !telephones.Contains(AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone5)))
            {
                ret.Add(NewAddedTelephone(appData.Phone5, appData.Phone5Type));
            }

            // Addresses are matched by the exact ep string that GenerateAddressEndpoint builds
            // from the five street fields, with empty strings for the other four arguments.
            var addresses = alvavikData.GetAddressList();
            var homeEndpoint = AlvavikUtils.GenerateAddressEndpoint("", "", "",
                appData.HomeStreet1, appData.HomeCity, appData.HomeState, appData.HomeZip,
                appData.HomeCountry, "");
            // The generated ep must be longer than 12 characters to be added, and an existing
            // endpoint with the same ep is not added again.
            if (homeEndpoint.ep.Length > 12 && !addresses.Contains(homeEndpoint.ep))
            {
                homeEndpoint.type = AlvavikUtils.ENDPOINT_TYPE_HOME;
                if (!string.IsNullOrEmpty(sourceTag))
                {
                    // GetChanges passes no tag to this method, so this branch does not run for
                    // that call.
                    homeEndpoint.source = sourceTag;
                }
                ret.Add(homeEndpoint);
            }
            var workEndpoint = AlvavikUtils.GenerateAddressEndpoint("", "", "",
                appData.WorkStreet1, appData.WorkCity, appData.WorkState, appData.WorkZip,
                appData.WorkCountry, "");
            if (workEndpoint.ep.Length > 12 && !addresses.Contains(workEndpoint.ep))
            {
                workEndpoint.type = AlvavikUtils.ENDPOINT_TYPE_WORK;
                if (!string.IsNullOrEmpty(sourceTag))
                {
                    workEndpoint.source = sourceTag;
                }
                ret.Add(workEndpoint);
            }

            return ret;
        }

        /// <summary>
        /// Builds an email endpoint with the "smtp:" prefix and a type of "primary" or an empty
        /// string.
        /// </summary>
        private static EndpointIdAndMetaData NewAddedEmail(string emailAddress, bool primary)
        {
            var ret = new EndpointIdAndMetaData();
            ret.ep = "smtp:" + emailAddress;

            if (primary)
                ret.type = "primary";
            else
                ret.type = "";

            return ret;
        }

        /// <summary>
        /// The ep and type go through the AlvavikUtils converters, while display keeps the number
        /// exactly as the app holds it.
        /// </summary>
        private static EndpointIdAndMetaData NewAddedTelephone(string telephone, PhoneType? type)
        {
            return new EndpointIdAndMetaData
            {
                ep = AlvavikUtils.ConvertPhoneNumberToAlvavik(telephone),
                type = AlvavikUtils.ConvertPhoneTypeToAlvavik(type),
                display = telephone
            };
        }

        //Based on list of endpoints that contain source (Lite or heavy), get removed endpoints that contain the given sourceTag. 
        //NOTE: We should only be concerned about removing the endpoints that have the responsibility to do so, b/c the value/structure of the other endpoints may have changed.
        private static List<EndpointIdAndMetaData> GetRemovedEndpoints(
            ContactDataContainer appData,
            ContactTransfer alvavikData,
            string sourceTag = "")
        {
            var ret = new List<EndpointIdAndMetaData>();

            // loop through emails already in alvavik
            var emails = alvavikData.GetEmailList();
            // Every existing email is marked for removal with only its ep set; GetAddedEndpoints
            // lists every current app email alongside.
            foreach (var e in emails)
            {
                var eiam = new EndpointIdAndMetaData();
                eiam.ep = "smtp:" + e;

                ret.Add(eiam);
            }

            var telephones = alvavikData.GetTelephoneList();
            foreach (var t in telephones)
            {
                // A phone is removed only when its ep matches none of the five app phones after
                // conversion.
                if (t != AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone1)
                    && t != AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone2)
                    && t != AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone3)
                    && t != AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone4)
                    && t != AlvavikUtils.ConvertPhoneNumberToAlvavik(appData.Phone5))
                {
                    var eiam = new EndpointIdAndMetaData();
                    eiam.ep = t;
                    ret.Add(eiam);
                }
            }

            // These are the contact's own endpoint objects, so setting source below also changes
            // them on alvavikData.
            var addresses = alvavikData.GetAddressEndpointList();
            var homeEndpoint = AlvavikUtils.GenerateAddressEndpoint("", "", "",
                appData.HomeStreet1, appData.HomeCity, appData.HomeState, appData.HomeZip,
                appData.HomeCountry, "");
            var workEndpoint = AlvavikUtils.GenerateAddressEndpoint("", "", "",
                appData.WorkStreet1, appData.WorkCity, appData.WorkState, appData.WorkZip,
                appData.WorkCountry, "");
            foreach (var a in addresses)
            {
                // An address is removed when its ep equals neither the generated home nor the work
                // ep; the removed entry keeps all of the contact's metadata, not just ep.
                if (a.ep != homeEndpoint.ep && a.ep != workEndpoint.ep)
                {
                    if (!string.IsNullOrEmpty(sourceTag))
                    {
                        a.source = sourceTag;
                    }
                    ret.Add(a);
                }
            }

            return ret;
        }

        #endregion Methods
    }
}
