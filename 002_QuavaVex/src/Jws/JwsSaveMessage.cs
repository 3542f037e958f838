using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuavaVex.Jws
{
    public class JwsSaveMessageSimpleBody
    {
        public string html { get; set; }
        public string text { get; set; }
        public List<JwsAttachment> attachments { get; set; }
    }

    public class JwsActions
    {
        /// <summary>
        /// (optional) Indicates whether to apply filters. Defaults to false
        /// </summary>
        public bool? applyFilters { get; set; }
        /// <summary>
        /// (optional) Indicates whether to apply notifications. Defaults to false
        /// </summary>
        public bool? applyNotifications { get; set; }
        /// <summary>
        /// (optional) Indicates whether to apply email protection scans. Defaults to false
        /// </summary>
        public bool? applyAntispam { get; set; }
        /// <summary>
        /// (optional) Indicates whether to move the deleted message to trash from draft parent folder. Defaults to false
        /// </summary>
        public bool? applyDraftsCleanup { get; set; }
        /// <summary>
        /// (optional) Indicates whether to save the message even if it's infected. Defaults to false
        /// </summary>
        public bool? saveWithVirus { get; set; }
        /// <summary>
        /// (optional) Indicates whether to save the message even if the recipients address is in the blocked senders list. Defaults to false
        /// </summary>
        public bool? saveForBlockedSender { get; set; }
        /// <summary>
        /// (optional) Indicates whether to save the message even the mailbox is over the quota. Defaults to false
        /// </summary>
        public bool? saveOverQuota { get; set; }
        /// <summary>
        /// (optional) Indicates whether to bypass the mandatory headers check. Defaults to false
        /// </summary>
        public bool? saveWithMissingHeaders { get; set; }
        /// <summary>
        /// (optional) Indicates whether to ignore the missing DEA Email error. Defaults to false
        /// </summary>
        public bool? saveMissingDEA { get; set; }
        /// <summary>
        /// (optional) Set it to xml, json or plain (xml by default)
        /// </summary>
        public string responseContentType { get; set; }
        /// <summary>
        /// (optional) Indicates whether to include the saved message with its payload parts and complete structure in the response. Defaults to false
        /// </summary>
        public bool? responseMessage { get; set; }
        /// <summary>
        /// (optional) Indicates whether to include the saved message with its payload parts and complete structure in the response. Defaults to false
        /// A new model for working with attachments, not fully compatible with the original one including the response message model and thus the message response model below reuses the original model. 
        /// Replaces the responseMessage property and if both of them are included then it takes precedence. In the future is expected to replace the responseMessage.
        /// </summary>
        public bool? responseMessageV2 { get; set; }
        /// <summary>
        /// (optional) Indicates whether to save the message with the provided internaldate.
        /// </summary>
        public bool? saveWithInternaldate { get; set; }
        /// <summary>
        /// (optional) Indicates whether to save the message with the provided uidl.
        /// </summary>
        public bool? saveWithUidl { get; set; }
        /// <summary>
        /// (optional) Indicates whether to apply filter address From check.
        /// </summary>
        public bool? applySaveFromAddressCheck { get; set; }
        /// <summary>
        /// (optional) Indicates whether mail gateway checks thin client queue for dedup instanceids. Defaults to false.
        /// </summary>
        public bool? applyDedup { get; set; }
        /// <summary>
        /// (optional) Indicates whether mail gateway checks thin client queue for a record with the dedup id and replaces the instanceid with it. Defaults to false.
        /// </summary>
        public bool? allowDedupIdUpdate { get; set; }
        /// <summary>
        /// (optional) Indicates whether mail gateway checks thin client queue for dedup id during save to folder operation when the original message has dedup id. Defaults to false.
        /// </summary>
        public bool? allowDedupIdSavePrimary { get; set; }
        /// <summary>
        /// (optional) Indicates whether mail gateway generates a card conversation id after the message is saved. Defaults to false.
        /// </summary>
        public bool? generateCardConversationId { get; set; }

        public JwsActions(JwsActionsOptions options = JwsActionsOptions.none)
        {
            if (options == JwsActionsOptions.mail)
            {
                responseMessage = true;
                saveWithInternaldate = true;
            }
        }
    }

    public class JwsSaveMessage
    {
        public JwsSaveMessageSimpleBody simpleBody { get; set; }
        public JwsActions actions { get; set; } = new JwsActions(JwsActionsOptions.mail);
        public JwsMessageData message { get; set; }

        /// <summary>
        /// Let some properties unset to avoid receiving specified content when unnecessary
        /// </summary>
        public JwsSaveMessage(JwsMessageData inMessage, string inHtml = null, string inText=null)
        {
            // Use default actions configuration
            // because of the specified responseMessage, saveWithInternaldate parameters for mail in constructor
            simpleBody = new JwsSaveMessageSimpleBody
            {
                html = string.IsNullOrWhiteSpace(inHtml) ? (string)null : inHtml,
                text = string.IsNullOrWhiteSpace(inHtml) ? inText : (string)null
            };
            message = inMessage ?? new JwsMessageData();
        }

        public JwsSaveMessage()
        {}
    }
}
