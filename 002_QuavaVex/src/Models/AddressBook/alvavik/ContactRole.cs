/*
 * Position, company and source strings for one contact role.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactRole
    {
        public string position;
        public string company;
        public string source;
    }
}
