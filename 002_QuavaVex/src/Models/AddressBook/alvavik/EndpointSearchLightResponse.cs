/*
 * Endpoint search response: two strings and a list of EndpointTransferSearchResultLight entries.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointSearchLightResponse
    {
    public string t { get; set; }
    public List<EndpointTransferSearchResultLight> r { get; set; }
    public string k { get; set; }
    }
}
