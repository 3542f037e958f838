/*
 * Data shapes for the chat settings JSON: one key/value pair, and a reply carrying a user and its
 * list of pairs.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public class ChatSettingItem
    {
        /// <summary>
        /// Needed so JavaScriptSerializer can create items.
        /// </summary>
        public ChatSettingItem() { }

        public ChatSettingItem(string key, object value)
        {
            this.key = key;
            this.value = value;
        }

        public string key { get; set; }
        public object value { get; set; }
    }

    public class ChatSettingsData
    {
        public string User { get; set; }


        public IEnumerable<ChatSettingItem> ListOfSettings { get; set; }
		
	}
}
