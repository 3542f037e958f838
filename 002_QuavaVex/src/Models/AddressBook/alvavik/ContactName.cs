/*
 * The name parts of a contact, plus a source and an is_real_name flag.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactName
    {
        public string name;
        public string first_name;
        public string middle_name;
        public string last_name;
        public string source;
        public bool is_real_name;
    }
}
