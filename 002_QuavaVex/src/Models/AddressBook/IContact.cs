/*
 * Defines the editable, flat form of a contact: names, company and job fields, home and work
 * addresses, two emails plus a primary one, and personal dates and notes. There are five phone
 * slots, and each PhoneN pairs with its own optional PhoneNType. Validate reports whether the
 * contact passes the implementation's checks. IsNew and HasDetails are read-only state, and
 * AddToDistributionList holds a mail list tied to the contact.
 */
using QuavaVex.Enums;
using System;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook
{
  public interface IContact
  {
    string ContactType { get; set; }
    string Category { get; set; }
    string Company { get; set; }
    string Department { get; set; }
    string DisplayName { get; set; }
    string Name { get; set; }
    string PrimaryEmail { get; set; }
    string Email1 { get; set; }
    string Email2 { get; set; }
    string FirstName { get; set; }
    string HomeCity { get; set; }
    string HomeCountry { get; set; }
    string HomeState { get; set; }
    string HomeStreet1 { get; set; }
    string HomeStreet2 { get; set; }
    string HomeStreet3 { get; set; }
    string HomeZip { get; set; }
    string HomeUrl { get; set; }
    string JobTitle { get; set; }
    string LastName { get; set; }
    string Nickname { get; set; }
    DateTime? PersonalAnniversary { get; set; }
    DateTime? PersonalBirthday { get; set; }
    string PersonalFamily { get; set; }
    string PersonalNotes { get; set; }
    string PersonalSpouse { get; set; }
    string Phone1 { get; set; }
    PhoneType? Phone1Type { get; set; }
    string Phone2 { get; set; }
    PhoneType? Phone2Type { get; set; }
    string Phone3 { get; set; }
    PhoneType? Phone3Type { get; set; }
    string Phone4 { get; set; }
    PhoneType? Phone4Type { get; set; }
    string Phone5 { get; set; }
    PhoneType? Phone5Type { get; set; }
    PreferredEmailType? PreferredEmail { get; set; }
    string ScreenName { get; set; }
    string Uid { get; set; }
    /// <summary>
    /// Read-only sequence of uids, kept beside the single settable Uid.
    /// </summary>
    IEnumerable<string> Uids { get; }
    string WorkCity { get; set; }
    string WorkCountry { get; set; }
    string WorkState { get; set; }
    string WorkStreet1 { get; set; }
    string WorkStreet2 { get; set; }
    string WorkStreet3 { get; set; }
    string WorkZip { get; set; }
    string WorkUrl { get; set; }

    bool HasDetails { get; }
    bool IsNew { get; }
    IMailList AddToDistributionList { get; set; }
    /// <summary>
    /// Returns false and puts a message in error when the contact fails the checks, so callers can
    /// show the reason instead of saving.
    /// </summary>
    bool Validate(out string error);
  }
}
