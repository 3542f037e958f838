/*
 * Request body whose only field is an untyped sources collection.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class DeleteContactUploadRequest
    {
        public IEnumerable sources;
    }
}
