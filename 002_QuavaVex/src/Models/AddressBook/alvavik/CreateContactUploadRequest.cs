/*
 * Request body carrying a list of SimpleContact entries as source_contacts.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class CreateContactUploadRequest
    {
        public List<SimpleContact> source_contacts;
    }
}
