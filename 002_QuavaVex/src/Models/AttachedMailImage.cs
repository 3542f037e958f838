/*
 * Pairs an email message with a part id to refer to one image inside it. Url is left out of JSON
 * and is not carried over by ShallowCopy.
 */
using QuavaVex.Jws;
using QuavaVex.Util;
using Newtonsoft.Json;

namespace QuavaVex.Models
{
    public class AttachedMailImage : IUniqueIdAndShallowCopyable
    {
        public JwsMessageData email { get; set; }
        public string partId { get; set; }

        [JsonIgnore] public string Url { get; set; }

        public AttachedMailImage(JwsMessageData inEmail, string inPartId)
        {
            email = inEmail;
            partId = inPartId;
        }


        public string GetUniqueId()
        {
            // Joins the two ids with no separator, and email must not be null.
            return email.id + partId;
        }

        public void ShallowCopy(object other)
        {
            if (other is AttachedMailImage otherAsI)
            {
                email = otherAsI.email;
                partId = otherAsI.partId;
            }
        }
    }
}
