/*
 * Carries the contacts resulting from an edit and the contacts deleted by it.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EditContactResponse
    {
        public IEnumerable<ContactTransfer> resulting_contacts;
        public IEnumerable<ContactTransfer> deleted_contacts;
    }
}
