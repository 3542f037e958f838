/*
 * Describes one address book entry as the program lists it. The same shape holds person data
 * (name, nickname, emails, phones, screen name, web pages) and distribution-list data, and Type
 * tells which kind it is. MatchesEmail and the read-only PrimaryEmail give email lookups.
 * EditToken, RelevanceIndex and Endpoints carry extra values that whoever fills the entry sets.
 */
using QuavaVex.Enums;
using QuavaVex.Models.AddressBook.Jas;
using System;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook
{
  public interface IAddressBookEntry
  {
    string Category { get; set; }
    string Display_Contact { get; set; }
    IEnumerable<string> DistroList { get; }
    string DistroList_Contact_Uids { get; set; }
    /// <summary>
    /// Member uids of a distribution list appear both as one string and as a list; implementations
    /// decide how the two stay in step.
    /// </summary>
    List<string> DistroList_Contact_Uid_List { get; set; }
    string DistroList_Entry { get; set; }
    string Distrolist_Name { get; set; }
    List<EmailEntry> Emails { get; set; }
    string Id { get; set; }
    ContactName Name { get; set; }
    string Nickname { get; set; }
    IDictionary<string, PhoneEntry> PhoneList { get; }
    string Screenname { get; set; }
    ContactType Type { get; set; }
    string HomeUrl { get; set; }
    string WorkUrl { get; set; }

    bool MatchesEmail(string email);

    string PrimaryEmail { get; }

    string EditToken { get; set; }
    int RelevanceIndex { get; set; }

    #region Alvavik

    List<alvavik.EndpointWithType> Endpoints { get; set; }

    #endregion
  }
}
