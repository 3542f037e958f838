/*
 * Reduced endpoint holding just the ep string and its type.
 */
namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointWithType
    {
        public string ep;
        public string type;
    }
}
