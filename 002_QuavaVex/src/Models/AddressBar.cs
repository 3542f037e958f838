/*
 * Process-wide static storage for the address bar's URL and search text.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Models
{
    public static class AddressBar
    {
        public static string AddressBarUrl { get; set; }
        public static string AddressBarSearch { get; set; }
    }
}
