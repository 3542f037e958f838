/*
 * Holds no contacts: GetAllContacts builds and returns a new, empty list on every call.
 */
using System.Collections.Generic;
using QuavaVex.Models.AddressBook;
using QuavaVex.Util;

namespace QuavaVex.ViewModels
{
    public class AddressBookHandler
    {
        public IEnumerable<IContact> GetAllContacts()
        {
            return new List<IContact>();
        }
    }
}
