/*
 * Pairs a content ID with a file path. Both are set by the constructor and both are serialized
 * through the data contract.
 */
using System.Runtime.Serialization;

namespace QuavaVex.Models
{
    [DataContract]
    public class InlineImage
    {
        public InlineImage(string contentId, string filePath)
        {
            this.ContentId = contentId;
            this.FilePath = filePath;
        }

        [DataMember]
        public string ContentId { get; set; }

        [DataMember]        
        public string FilePath { get; set; }
    }
}
