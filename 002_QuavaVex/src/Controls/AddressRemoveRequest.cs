/*
 * A Prism pub-sub event that carries the AddressData entry whose removal is requested.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Controls
{
    public class AddressRemoveRequest : PubSubEvent<AddressData>
    {
        public AddressRemoveRequest()
        {
        }
    }
}
