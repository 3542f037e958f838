using System.Collections.Generic;
using QuavaVex.Enums;
using QuavaVex.Models;

namespace QuavaVex.Jws
{
    public interface IJwsRequest
    {
        string GetBaseUrl();
        string GetSerializedJsonPayload(List<LocalAttachment> mailAttachments = null);
        string GetId();

        /// <summary>
        /// Optimizes the request and returns it. Trivial cases will just return self.
        /// </summary>
        /// <remarks>
        /// We only have this for _session_poll because we currently get a move-into message when
        /// an Inbox/New message is marked as read. Once that is addressed, this optimization can be removed.
        /// </remarks>
        IJwsRequest GetOptomizedRequest(Dictionary<string,string> requestParams = null, bool overrideMailboxId = false);
        
        JwsRequestMethods HttpMethod();
        List<string> RequiredParameters {get;}
    }
}
