/*
 * Copies each contact's screen name into its personal notes. It fetches all addresses, and the
 * callback converts each ranked contact to a ContactDataContainer. A "label:screen name" line is
 * appended when the notes lack it, and one address update is sent per changed contact.
 */
namespace QuavaVex.Util
{
    using QuavaVex.Jas.Parameters.AddressBook;
    using QuavaVex.Models.AddressBook.alvavik;
    using QuavaVex.Properties;
    using NLog;
    using System;
    using System.Linq;

    public class AddressBookUtil
    {
        public static void PutScreenNamesIntoNotes()
        {
            string error;
            Jws.JwsSupport.Instance.FetchAllAddresses(out error, null, delegate (QuavaVex.Models.AddressBook.alvavik.ContactsByRankResponse response)
            {
                if (response != null)
                {
                    try
                    {
                        foreach (var tranContact in response.contactsWithRanks)
                        {
                            ContactDataContainer contact = tranContact.ConvertToContactDataContainer();

                            // Only contacts whose converted data has a screen name are touched,
                            // though the text written comes from tranContact.GetScreeName().
                            if (!string.IsNullOrWhiteSpace(contact?.ScreenName))
                            {
                                string currAddress = string.Empty;
                                // With the label "Screen name" and the value "jdoe", this gives
                                // "Screen name:jdoe".
                                currAddress += Resources.ScreenName + ":" + tranContact.GetScreeName();

                                if (string.IsNullOrWhiteSpace(contact.PersonalNotes))
                                {
                                    contact.PersonalNotes = string.Empty;
                                }

                                // The Contains check means a rerun sends no update for contacts
                                // whose notes already hold the line.
                                if (!contact.PersonalNotes.Contains(currAddress))
                                {
                                    // Existing notes get the line on a new line, and empty notes
                                    // become just the line.
                                    contact.PersonalNotes = contact.PersonalNotes.Length > 0
                                        ? contact.PersonalNotes + Environment.NewLine + currAddress
                                        : currAddress;
                                    // Updates go out one per contact inside the loop, and because
                                    // the catch is outside the loop, an exception skips every
                                    // remaining contact.
                                    Jws.JwsSupport.Instance.UpdateAddress(out error, contact, null, null);
                                }


                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception while copying screennames to notes.");
                    }
                }
            });
        }

        private static Logger _logger = LogManager.GetLogger("AddressBookUtil");
    }
}
