/*
 * Holds one filter entry's settings as plain properties for JSON.
 */
using System.Collections.Generic;

namespace QuavaVex.Jws
{
    public class JwsFiltersElement
    {
        public string part { get; set; }
        public string iterator { get; set; }
        public string range { get; set; }
        public Dictionary<string, string> select { get; set; }
        public object exportSelect { get; set; }
        public bool? exportResponse { get; set; }

        public bool GetExportResponse()
        {
            // A null exportResponse counts as false.
            return (true == exportResponse);
        }

        public List<string> importIds { get; set; }
    }
}
