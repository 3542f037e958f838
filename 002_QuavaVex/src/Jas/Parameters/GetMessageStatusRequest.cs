/*
 * Builds the GetMessageStatus request for a folder and a list of message uids; CreateStatusRequest
 * creates and fills one in a single call.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;

namespace QuavaVex.Jas.Parameters
{


    [DataContract]
    public class GetMessageStatusRequest
    {
        /// <summary>
        /// UIDs starts as an empty list, so it is never null, even before SetUids runs.
        /// </summary>
        public GetMessageStatusRequest()
        {
            UIDs = new List<string>();
        }
        [DataMember(Name = "action", IsRequired = true)]
        public string Action { get { return "GetMessageStatus"; } }
        /// <summary>
        /// EmitDefaultValue false leaves the folder out of the output while it is null.
        /// </summary>
        [DataMember(Name = "folder", EmitDefaultValue = false)]
        public string Folder { get; set; }
        /// <summary>
        /// Only Send Strings or it will fail. 
        /// </summary>
        [DataMember(Name = "uids", EmitDefaultValue = false)]
        public List<string> UIDs { get; private set; }

        public static GetMessageStatusRequest CreateStatusRequest(string folder, params string[] uids)
        {
            var request = new GetMessageStatusRequest();
            request.SetUids(folder, uids);
            return request;
        }

        /// <summary>
        /// Both overloads replace Folder and copy the uids into a new list, so later changes to the
        /// caller's collection do not reach the request. A null uids throws from the List
        /// constructor.
        /// </summary>
        public void SetUids(string folderPath, IEnumerable<string> uids)
        {
            this.Folder = folderPath;
            this.UIDs = new List<string>(uids);
        }

        public void SetUids(string folderPath, params string[] uids)
        {
            this.Folder = folderPath;
            this.UIDs = new List<string>(uids);
        }
    }
}
