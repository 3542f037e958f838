/*
 * Shapes of a GetMessageStatus response: for each message, a subject and one StatusInfo per
 * address, with the raw status text mapped to a localized description.
 */
using System;
using System.Collections.Generic;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;

namespace QuavaVex.Jas.Parameters
{
    public class StatusInfo
    {
        public string Address { get; set; }
        public string Status { get; set; }
        public long Time { get; set; }
        /// <summary>
        /// Computed from Time through ToDateTime on every read and never stored.
        /// </summary>
        public DateTime Timestamp { get { return Time.ToDateTime(); } }
        /// <summary>
        /// Matches Status exactly and case-sensitively. "Read" and "Received" include the timestamp
        /// shown as local time with its zone, while null or any unlisted text gives the
        /// unknown-status resource. Example: "read" in lower case does not match and shows as
        /// unknown.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case "Read":
                        return string.Format(Resources.StatusReadFormat, this.Timestamp.ToLocalTimeAndTimeZone());
                    case "Unread":
                        return Resources.StatusUnread;
                    case "Never Read":
                        return Resources.StatusNeverRead;
                    case "Received":
                        return string.Format(Resources.StatusReceivedFormat, this.Timestamp.ToLocalTimeAndTimeZone());
                    case "Deleted":
                        return Resources.StatusDeleted;
                    case "Ignored":
                        return Resources.StatusIgnored;
                    case "Internet":
                        return Resources.StatusInternet;
                    case "Currently Unavailable":
                        return Resources.StatusCurrentlyUnavailable;
                    case "Error Retrieving Status":
                        return Resources.StatusErrorRetrievingStatus;
                    default:
                        return Resources.StatusUnknown;
                }
            }
        }
    }

    public class MessageStatus
    {
        public string Subject { get; set; }
        public IEnumerable<StatusInfo> Statuses { get; set; }
    }

    /// <summary>
    /// Carries the common success and error fields together with the statuses of all requested
    /// messages.
    /// </summary>
    public class GetMessageStatusResponse : IJasResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string Error { get; set; }

        public IEnumerable<MessageStatus> AllMessagesStatus { get; set; }
    }
}
