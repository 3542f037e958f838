using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuavaVex.Models.Email.JWS
{
    public class MessageFilterLink
    {
        public string type { get; set; }
		public string href { get; set; }
   }
    public class MessageFilterFolder
    {
        public string name { get; set; }
    }
    public class FolderActionValueBean
    {
        public MessageFilterFolder folder { get; set; }
    }
    public class MessageFilterActionValue
    {
        public FolderActionValueBean folderActionValueBean { get; set; }
    }
	public class FilterAction
	{
		public string type { get; set; }
		public MessageFilterActionValue value { get; set; }
	}
    public class MessageFilterCriterion
    {
        public string field { get; set; }
        [DataMember(Name = "operator")]
        public string theOperator
        {
            get;
            set;
        }

        public bool matchCase { get; set; }
        public string value { get; set; }
    }
    public class MessageFilterFilter
    {
        public int index { get; set; }
        public string name { get; set; }
        public string matchType { get; set; }
        public List<FilterAction> actions { get; set; }
        public List<MessageFilterCriterion> criterions { get; set; }
    }

    public class MessageFilterValue
    {
        public List<MessageFilterFilter> filters { get; set; }
    }

    public class MessageFilterResult
    {
        public string id { get; set; }
        public MessageFilterLink link { get; set; }
        public MessageFilterValue value { get; set; }
    }

    public class MessageFilterRoot
    {
        public MessageFilterResult result { get; set; }
    }
}
