/*
 * Describes one contact endpoint: ep holds the marker-prefixed value, and the other fields hold
 * its type, source, display text, scores and further metadata.
 */
using System.Runtime.Serialization;

namespace QuavaVex.Models.AddressBook.alvavik
{
    public class EndpointIdAndMetaData
    {
        /// <summary>
        /// Keeps only ep and type; all other metadata is dropped.
        /// </summary>
        public EndpointWithType ConvertToEndpointWithType()
        {
            return new EndpointWithType
            {
                ep = ep,
                type = type
            };
        }

        public string ep;
        public string type;
        public string original_type;
        public string source;
        public string display;
        public string category;
        public string original;
        public string snippet;
        public string is_hidden;
        public string is_temp;
        /// <summary>
        /// Gives the field the name "snippet-time" for serializers that honour DataMember.
        /// </summary>
        [DataMember(Name = "snippet-time")]
        public long snippetTime;
        public float score;
        public float nscore;
        public long last_update_time;
        public string group_ids;
    }
}
