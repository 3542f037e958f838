/*
 * An endpoint string with a display name and its owning contact's id.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointInformation
    {
        public string name;
        public string ep;
        public string contact_id;
    }
}
