/*
 * An endpoint string paired with a display name, used in group create requests.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointAndName
    {
        public string ep;
        public string name;
    }
}
