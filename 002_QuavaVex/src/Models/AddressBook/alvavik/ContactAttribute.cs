/*
 * Key, value and source strings for one contact attribute.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class ContactAttribute
    {
       public string key;
       public string value;
       public string source;
    }
}
