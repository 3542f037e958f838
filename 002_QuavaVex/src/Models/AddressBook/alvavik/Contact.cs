/*
 * Maps one contact record from the alvavik address book API into an AddressBookData entry. It
 * copies the names, edit token, nickname, tag and endpoint list across. It then sorts each
 * endpoint into phones or emails by the scheme text in it, and orders the emails so that a primary
 * one comes first.
 */
using QuavaVex.Enums;
using QuavaVex.Models.AddressBook.Jas;
using QuavaVex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class Contact
    {
        /// <summary>
        /// API docs say int, but we would fail a cast and can't see what that would give us
        /// </summary>
        public string id { get; set; }
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
        public string nickname { get; set; }
        public List<EndpointWithType> endpoints { get; set; }
        public string edit_token { get; set; }
        public string lanravex_tag { get; set; }
        /// <summary>
        /// The index becomes RelevanceIndex. endpoints must not be null, because the loop below
        /// enumerates it directly.
        /// </summary>
        public AddressBookData ConvertToAddressBookData(int index = default(int))
        {
            var contact = new AddressBookData();
            

            contact.Id = id;
            contact.Name = new Jas.ContactName()
            {
                LastName = last_name,
                FirstName = first_name
            };
            contact.EditToken = edit_token;
            contact.Nickname = nickname;
            contact.Category = string.IsNullOrEmpty(lanravex_tag) ? Resources.Uncategorized : lanravex_tag;
            contact.Endpoints = this.endpoints;
            contact.RelevanceIndex = index;
            // Second fallback: a tag made only of spaces passes the IsNullOrEmpty test above, so
            // it is caught here and mapped to CategoryUncategorized.
            if (string.IsNullOrWhiteSpace(contact.Category))
            {
                contact.Category = Resources.CategoryUncategorized;
            }
            var emails = new List<EmailEntry>();

            foreach (var endpoint in this.endpoints)
            {
                // Contains, not a prefix test, decides the kind. tel: is tested first, so an
                // endpoint holding both texts becomes a phone. Endpoints with neither are left out
                // of phones and emails.
                if (endpoint.ep.Contains("tel:"))
                {
                    var phone = new PhoneEntry();

                    PhoneType parsedValue;
                    // The parse is case-sensitive, and a null or unmatched type gives
                    // UndefinedPhoneType.
                    if (Enum.TryParse(endpoint.type, out parsedValue))
                    {
                        phone.Type = parsedValue;
                    }
                    else
                    {
                        phone.Type = PhoneType.UndefinedPhoneType;
                    }
     
                    // Replace removes every occurrence, e.g. "tel:+15551234" becomes "+15551234".
                    phone.PhoneNumber = endpoint.ep.Replace("tel:", "");
                    contact.AppendPhone(phone);
                }
                else if (endpoint.ep.Contains("smtp:"))
                {
                    var email = new EmailEntry();
                    email.Value = endpoint.ep.Replace("smtp:", "");
                    if (!string.IsNullOrEmpty(endpoint.type))
                    {
                        // Any type containing primary in any case, such as "Primary-Home", marks
                        // the email as primary.
                        if (endpoint.type.ToLower().Contains("primary"))
                        {
                            email.Primary = true;
                        }

                        email.Type = endpoint.type;
                    }

                    emails.Add(email);
                }
            }

            /* We need to emails to the top of the list according to
             * their "freq" attribute, sorted in descending order. */
            emails = emails.OrderByDescending(i => i.Score).ToList();
            contact.Emails = emails;

            /* Make sure the primary email remains the primary email ;) */
            if (contact != null && contact.Emails.Any())
            {
                // Takes the first flagged email after sorting, or the top-scored one if none is
                // flagged, and moves it to index 0. For example, sorted [b(score 9), a(score 1,
                // primary)] becomes [a, b]. Other flagged emails keep their flag.
                var primary = emails.FirstOrDefault(e => e.Primary) ?? emails.First();
                emails.Remove(primary);
                emails.Insert(0, primary);
                primary.Primary = true;
                contact.Emails = emails;
            }

            return contact;
        }
    }
}
