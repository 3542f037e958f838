/*
 * Request body pairing a source string with an EditChanges payload.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class LiteEditContactUploadRequest
    {
        public string source;
        public EditChanges changes;
    }
}
