/*
 * Builds a read-only summary of an address book entry for display and search. The entry
 * constructor picks a display name through a chain of fallbacks, derives first and last names, and
 * takes a primary contact, one phone number, a formatted postal address and an id. The name-only
 * constructor sets just ContactName, which IsInAdditionalContacts then treats as a header not
 * backed by a stored entry. IsQuickFindMatch filters headers by testing a search string against
 * the name, primary contact, phone number and raw endpoint strings kept from the entry. Every
 * property has a private setter and is assigned only by the constructors.
 */
using System;
using System.Windows;
using QuavaVex.Models.AddressBook;
using System.Windows.Input;
using QuavaVex.Util;
using QuavaVex.Models.AddressBook.alvavik;
using System.Linq;
using System.Collections.Generic;

namespace QuavaVex.ViewModels
{
    public class ContactHeaderViewModel
    {
        /// <summary>
        /// Starts as an empty list so IsQuickFindMatch can loop over it even for name-only headers;
        /// the entry constructor replaces it with the entry's own list.
        /// </summary>
        private List<EndpointWithType> Endpoints = new List<EndpointWithType>();

        /// <summary>
        /// Stays empty unless an endpoint string starting with "adr:" is found.
        /// </summary>
        public string Address { get; private set; } = string.Empty;

        /// <summary>
        /// Source and Id stay null, so Relevance is 0 and IsInAdditionalContacts is true whenever
        /// the name is not blank.
        /// </summary>
        public ContactHeaderViewModel(string contactName)
        {
            ContactName = contactName;
        }

        public ContactHeaderViewModel(IAddressBookEntry source)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }

            Source = source;

            if (source.Name != null)
            {
                // With both parts present the name reads last name first, e.g. FirstName "Jane",
                // LastName "Doe" gives "Doe, Jane".
                if (!string.IsNullOrWhiteSpace(source.Name.FirstName) && !string.IsNullOrWhiteSpace(source.Name.LastName))
                {
                    ContactName = string.Format("{0}, {1}", source.Name.LastName, source.Name.FirstName);
                }
                else
                {
                    // If one part is blank the other is used as is, and it may itself be blank or
                    // null, which sends control to the fallbacks below.
                    ContactName = !string.IsNullOrWhiteSpace(source.Name.FirstName)
                        ? source.Name.FirstName
                        : source.Name.LastName;
                }
            }

            // Fallback order is nickname, then an email flagged Primary or else the first email,
            // then a phone number.
            if (string.IsNullOrWhiteSpace(ContactName))
            {
                if (!string.IsNullOrWhiteSpace(source.Nickname))
                {
                    ContactName = source.Nickname;
                }
                else if (source.Emails?.Any() == true)
                {
                    var primaryEmail = source.Emails.FirstOrDefault(email => email.Primary);
                    if(primaryEmail != null)
                    {
                        this.ContactName = primaryEmail.Value;
                    }
                    else
                    {
                        var firstEmail = source.Emails.FirstOrDefault();
                        if(firstEmail != null)
                        {
                            this.ContactName = firstEmail.Value;
                        }
                    }
                }
                else
                {
                    // Phones are sorted by their Type value, and the first one with a non-blank
                    // number wins.
                    var p = source.PhoneList?.Values.OrderBy(x => x.Type).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.PhoneNumber));
                    if (p != null) ContactName = p.PhoneNumber;
                }
            }

            if (string.IsNullOrWhiteSpace(ContactName))
            {
                // Last resort: the localized Unnamed resource text.
                ContactName = QuavaVex.Properties.Resources.Unnamed;
            }

            FirstName = string.Empty;
            LastName = string.Empty;
            Nickname = source.Nickname;

            // Stored names are used only when both parts are present. Otherwise names are guessed
            // by splitting ContactName, which may be a nickname, email, phone number or the
            // Unnamed text.
            if (!string.IsNullOrWhiteSpace(source.Name?.FirstName) && !string.IsNullOrWhiteSpace(source.Name?.LastName))
            {
                FirstName = source.Name.FirstName;
                LastName = source.Name.LastName;
            }
            else if (!string.IsNullOrWhiteSpace(ContactName))
            {
                // "Smith, John" splits into ["Smith","John"], and because it holds a comma
                // FirstName becomes "John" and LastName "Smith". "John Q Smith" gives "John" and
                // "Smith", and the middle part is dropped.
                var names = ContactName.Split(new char[] { ' ', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length > 1)
                {
                    var firstNameIndex = 0;
                    var lastNameIndex = names.Length - 1;
                    if (ContactName.Contains(","))
                    {
                        firstNameIndex = lastNameIndex;
                        lastNameIndex = 0;
                    }

                    FirstName = names[firstNameIndex];
                    LastName = names[lastNameIndex];
                }
                else
                {
                    // A single token goes into FirstName, and LastName stays empty.
                    FirstName = ContactName;
                }
            }

            PrimaryContact = source.PrimaryEmail;

            if (source.PhoneList != null)
            {
                // On an empty dictionary FirstOrDefault returns a default pair with a null Key, so
                // the blank-key check guards the Value read. This takes the first pair in
                // enumeration order and does not sort by Type as the name fallback does.
                var phone = source.PhoneList.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(phone.Key))
                {
                    PhoneNumber = phone.Value.PhoneNumber;
                }
            }


            // A null list becomes an empty one, so the loops here and in IsQuickFindMatch need no
            // null checks.
            Endpoints = source.Endpoints ?? new List<EndpointWithType>();
            var homeAddressFound = false;
            //Pull Address from Endpoints
            if (Endpoints?.Any() == true)
            {
                foreach (var endpoint in Endpoints)
                {
                    var ep = endpoint.ep;
                    if (ep.StartsWith("adr:"))
                    {
                        // The first address endpoint is always taken, and later ones replace it
                        // only if typed "home". With no home address the first one is kept; with
                        // several, the last home one wins.
                        if (!homeAddressFound || "home" == endpoint.type)
                        {
                            // "adr:;;1 Main St;Town;;" loses its prefix, then its outer
                            // semicolons, and becomes "1 Main St, Town". Empty inner fields would
                            // remain as ", , ".
                            Address = ep.Substring(4).Trim(';').Replace(";", ", ");
                            homeAddressFound = true;
                        }
                    }
                }
            }

            Id = source.Id;
        }

        public string ContactName { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string Nickname { get; private set; }
        public string PrimaryContact { get; private set; }
        public string PhoneNumber { get; private set; }
        public string Id { get; private set; }
        public IAddressBookEntry Source { get; private set; }
        public int Relevance => Source?.RelevanceIndex ?? 0;

        /// <summary>
        /// True for name-only headers, or for entries whose Id is blank, as long as a display name
        /// exists.
        /// </summary>
        public bool IsInAdditionalContacts => (Source == null || string.IsNullOrWhiteSpace(Id)) && !string.IsNullOrWhiteSpace(ContactName);

        #region Quick find related
        /// <summary>
        /// Blank criteria match every header. Endpoints are tested as raw strings with the "adr:"
        /// prefix included, not through the formatted Address. The ignoreCase path lowercases both
        /// sides with the current culture.
        /// </summary>
        public bool IsQuickFindMatch(string quickFindCriteria, bool ignoreCase = true)
        {
            if (string.IsNullOrWhiteSpace(quickFindCriteria))
            {
                return true;
            }

            var contactName = ContactName ?? string.Empty;
            var primaryContact = PrimaryContact ?? string.Empty;
            var phoneNumber = PhoneNumber ?? string.Empty;
            var addressMatched = false;
            if (ignoreCase)
            {
                quickFindCriteria = quickFindCriteria.ToLower();
                contactName = contactName.ToLower();
                primaryContact = primaryContact.ToLower();
                phoneNumber = phoneNumber.ToLower();
                foreach (var endpoint in Endpoints)
                {
                    if (endpoint.ep.ToLower().Contains(quickFindCriteria))
                    {
                        addressMatched = true;
                    }
                }
            }
            else
            {
                foreach (var endpoint in Endpoints)
                {
                    if (endpoint.ep.Contains(quickFindCriteria))
                    {
                        addressMatched = true;
                    }
                }
            }
            // This is a substring test, e.g. "jan" matches "Doe, Jane" when ignoring case.
            var namedMatched = contactName.Contains(quickFindCriteria);
            var isMatch = addressMatched || namedMatched || primaryContact.Contains(quickFindCriteria) || phoneNumber.Contains(quickFindCriteria);
            return isMatch;
        }
        #endregion
    }
}
