/*
 * One endpoint search result of short-named string fields, plus a map from string keys to lists of
 * FilterResultLight.
 */
using System.Collections.Generic;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointTransferSearchResultLight
    {
        public string e { get; set; }
        public string c { get; set; }
        public string n { get; set; }
        public string nd { get; set; }
        public string r { get; set; }
        public string i { get; set; }
        public Dictionary<string, List<FilterResultLight>> f { get; set; }
        public string let { get; set; }
    }
}
