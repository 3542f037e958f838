/*
 * Turns an IContact into a SimpleContact with flat string fields and a list of endpoint records,
 * and builds those endpoints from prefixed strings. Mail endpoints start with "smtp:", phone
 * endpoints with "tel:", and address endpoints with "adr:" followed by nine semicolon-separated
 * fields. ConvertFromContactDataContainer copies scalar fields, formats dates with DATE_FORMAT,
 * and replaces an empty category with a resource string. It then collects endpoints in a fixed
 * order: primary email, Email1, Email2, screen name, phones 1 to 5, the home address and then the
 * work address. The AlvavikUtils statics do the string building, and the contact conversion
 * depends on them.
 */
using System;
using System.Collections.Generic;

using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using NuGet;

namespace QuavaVex.Models.AddressBook.alvavik
{
    /// <summary>
    /// Filled by ConvertFromContactDataContainer, which never sets name, location or image, so
    /// those fields keep whatever value they already had.
    /// </summary>
    public class SimpleContact
    {
        public string name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }

        public string nickname { get; set; }

        public string position { get; set; }
        public string company { get; set; }
        public string location { get; set; }
        public string notes { get; set; }
        public string birthday { get; set; }
        public string anniversary { get; set; }
        public string website { get; set; }
        public List<EndpointIdAndMetaData> endpoints { get; set; }

        public string lanravex_tag { get; set; }
        public string department { get; set; }
        public string kids { get; set; }
        public string spouse { get; set; }
        public string image { get; set; }

        public void ConvertFromContactDataContainer(IContact inputContact )
        {

            this.first_name = inputContact.FirstName;
            this.last_name = inputContact.LastName;
            this.nickname = inputContact.Nickname;
            this.position = inputContact.JobTitle;
            this.company = inputContact.Company;
            this.notes = inputContact.PersonalNotes;
            // DATE_FORMAT does not pad with zeros, so month 3 and day 5 come out as "-3-5". A null
            // date stays null.
            this.birthday = inputContact.PersonalBirthday == null ? null : ((DateTime)inputContact.PersonalBirthday).ToString(AlvavikUtils.DATE_FORMAT);
            this.anniversary = inputContact.PersonalAnniversary == null ? null : ((DateTime)inputContact.PersonalAnniversary).ToString(AlvavikUtils.DATE_FORMAT);

            // An empty or null category becomes the Uncategorized resource text, so lanravex_tag
            // is never left empty.
            if ( string.IsNullOrEmpty(inputContact.Category))
            {
                this.lanravex_tag = QuavaVex.Properties.Resources.Uncategorized;
            }
            else
            {
                this.lanravex_tag = inputContact.Category;
            }
            this.department = inputContact.Department;
            this.kids = inputContact.PersonalFamily;
            this.spouse = inputContact.PersonalSpouse;
            this.website = inputContact.HomeUrl;

            // The normalized screen name becomes an extra smtp endpoint below, but only when the
            // result is non-empty.
            var normalizedExplictLanravexScreenName = inputContact.ScreenName.NormalizeLanravexScreenName();

            // Endpoints are added in a fixed order and blank sources are skipped.
            var localendpoints = new List<EndpointIdAndMetaData>();
            if (!string.IsNullOrEmpty(inputContact.PrimaryEmail))
            {
                // Only the primary address gets type "primary". Email1, Email2 and the screen name
                // leave type unset.
                EndpointIdAndMetaData tmpEndPoint = new EndpointIdAndMetaData();
                tmpEndPoint.ep = "smtp:" + inputContact.PrimaryEmail;
                tmpEndPoint.type = "primary";
                localendpoints.Add(tmpEndPoint);
            }

            if (!string.IsNullOrEmpty(inputContact.Email1))
            {
                EndpointIdAndMetaData tmpEndPoint = new EndpointIdAndMetaData();
                tmpEndPoint.ep = "smtp:" + inputContact.Email1;
                localendpoints.Add(tmpEndPoint);
            }
            if (!string.IsNullOrEmpty(inputContact.Email2))
            {
                EndpointIdAndMetaData tmpEndPoint = new EndpointIdAndMetaData();
                tmpEndPoint.ep = "smtp:" + inputContact.Email2;
                localendpoints.Add(tmpEndPoint);
            }

            if (!string.IsNullOrEmpty(normalizedExplictLanravexScreenName))
            {
                EndpointIdAndMetaData tmpEndPoint = new EndpointIdAndMetaData();
                tmpEndPoint.ep = "smtp:" + normalizedExplictLanravexScreenName;
                localendpoints.Add(tmpEndPoint);
            }

            // Each non-empty phone becomes a "tel:" endpoint, with its type mapped by
            // ConvertPhoneTypeToAlvavik.
            if (!string.IsNullOrEmpty(inputContact.Phone1))
            {
                localendpoints.Add(AlvavikUtils.GeneratePhoneEndPoint(inputContact.Phone1, inputContact.Phone1Type));
            }
            if (!string.IsNullOrEmpty(inputContact.Phone2))
            {
                localendpoints.Add(AlvavikUtils.GeneratePhoneEndPoint(inputContact.Phone2, inputContact.Phone2Type ));
            }
            if (!string.IsNullOrEmpty(inputContact.Phone3))
            {
                localendpoints.Add(AlvavikUtils.GeneratePhoneEndPoint(inputContact.Phone3, inputContact.Phone3Type));
            }
            if (!string.IsNullOrEmpty(inputContact.Phone4))
            {
                localendpoints.Add(AlvavikUtils.GeneratePhoneEndPoint(inputContact.Phone4, inputContact.Phone4Type));
            }
            if (!string.IsNullOrEmpty(inputContact.Phone5))
            {
                localendpoints.Add(AlvavikUtils.GeneratePhoneEndPoint(inputContact.Phone5, inputContact.Phone5Type));
            }

            // Only the street, city, state, zip and country fields are passed. The other four are
            // empty strings.
            var homeAddress = AlvavikUtils.GenerateAddressEndpoint("", "", "", inputContact.HomeStreet1, inputContact.HomeCity, inputContact.HomeState, inputContact.HomeZip, inputContact.HomeCountry, "");
            // When every field is empty, ep is "adr:" plus eight semicolons, which is exactly 12
            // characters. A length above 12 therefore means at least one address field has text.
            if ( homeAddress.ep.Length > 12)
            {
                homeAddress.type = AlvavikUtils.ENDPOINT_TYPE_HOME;
                localendpoints.Add(homeAddress);
            }

            var workAddress = AlvavikUtils.GenerateAddressEndpoint("", "", "", inputContact.WorkStreet1, inputContact.WorkCity, inputContact.WorkState, inputContact.WorkZip, inputContact.WorkCountry, "");
            if ( workAddress.ep.Length > 12)
            {
                workAddress.type = AlvavikUtils.ENDPOINT_TYPE_WORK;
                localendpoints.Add(workAddress);
            }

            // When no endpoint was built, endpoints keeps its previous value instead of being set
            // to an empty list.
            if (!localendpoints.IsEmpty())
            {
                this.endpoints = localendpoints;
            }
        }
    }

    public class SimplestContact
    {
        public string id;
        public string name;
        public IEnumerable<EndpointWithType> endpoints;
        public string edit_token;
        public long cab_contacts_count;
    }

    public class AlvavikUtils
    {
        public string ConvertToAlvavikDateString(DateTime input)
        {
            return input.ToString(AlvavikUtils.DATE_FORMAT);
        }

        /// <summary>
        /// Fields are joined in this exact order, and the callers depend on it. A null argument
        /// adds nothing between its semicolons, so it reads the same as an empty one.
        /// </summary>
        public static EndpointIdAndMetaData GenerateAddressEndpoint(string POBox, string Company, string ExtendedAddress, string StreetAddress, string LocalityCity, string RegionState, string PostalCode, string CountryCode, string UnParsableAddress)
        {
            var tmpEndpoint = new EndpointIdAndMetaData();
            tmpEndpoint.ep = "adr:";
            tmpEndpoint.ep += POBox + ";" + Company + ";" + ExtendedAddress + ";" + StreetAddress + ";" + LocalityCity + ";" + RegionState + ";" + PostalCode + ";" +
                CountryCode + ";" + UnParsableAddress;

            return tmpEndpoint;
        }

        /// <summary>
        /// Null maps to "undefinedphonetype" and Cellular maps to "mobile". Any other value becomes
        /// its enum name in lower case.
        /// </summary>
        public static string ConvertPhoneTypeToAlvavik(PhoneType? input)
        {
            if (input == null)
            {
                return PhoneType.UndefinedPhoneType.ToString().ToLower();
            }
            else if (input == PhoneType.Cellular)
            {
                return "mobile";
            }

            return input.ToString().ToLower();
        }

        public static string ConvertPhoneNumberToAlvavik(string inputPhoneNumber)
        {
            return "tel:" + inputPhoneNumber;
        }

        /// <summary>
        /// This removes every occurrence of "tel:", not only a leading one.
        /// </summary>
        public static string FormatPhoneNumberFromAlvavik(string inputPhoneNumber)
        {
            var output = String.Empty;
            output = inputPhoneNumber.Replace("tel:", "");
            return output;
        }


        /// <summary>
        /// ep holds the number with the "tel:" prefix, and display holds the number exactly as
        /// given.
        /// </summary>
        public static EndpointIdAndMetaData GeneratePhoneEndPoint(string phoneNum, PhoneType? phoneType)
        {
            var tmpEndpoint = new EndpointIdAndMetaData()
            {
                ep = ConvertPhoneNumberToAlvavik(phoneNum),
                type = ConvertPhoneTypeToAlvavik(phoneType),
                display = phoneNum
            };

            return tmpEndpoint;
        }

        /// <summary>
        /// type stays unset unless isPrimary is true. This matches the inline email endpoints built
        /// in ConvertFromContactDataContainer.
        /// </summary>
        public static EndpointIdAndMetaData GenerateMailEndPoint(string mailAddress, bool isPrimary = false)
        {
            var tmpEndpoint = new EndpointIdAndMetaData { ep = "smtp:" + mailAddress };
            if( isPrimary)
            {
                tmpEndpoint.type = "primary";
            }

            return tmpEndpoint;
        }

        /// <summary>
        /// These are the type labels for the home and work address endpoints, and the date format
        /// used for birthday and anniversary.
        /// </summary>
        public static readonly string ENDPOINT_TYPE_HOME = "home";
        public static readonly string ENDPOINT_TYPE_WORK = "work";
        public static readonly string DATE_FORMAT = "yyyy-M-d";

    }

}
