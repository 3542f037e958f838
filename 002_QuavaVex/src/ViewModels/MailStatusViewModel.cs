/*
 * Turns a message-status command parameter into display text: a subject and a status block listing
 * each recipient with its delivery status, followed by the send time.
 */
using QuavaVex.Jas.Parameters;
using QuavaVex.ExtensionMethods;
using Microsoft.Practices.Prism.Mvvm;
using System.Security;
using System.Linq;
using System.Text;
using System;
using QuavaVex.Util;
using QuavaVex.Util.Commands;
using QuavaVex.Models;

namespace QuavaVex.ViewModels
{
    public class MailStatusViewModel : BindableBase, IObjectContextContainer
    {
        string subject;
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                SetProperty(ref subject, value);
            }
        }

        string status;
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                SetProperty(ref status, value);
            }
        }

        /// <summary>
        /// Only the first MessageStatus is used. Any other context type, or a null or empty
        /// Statuses list, leaves both properties unchanged. Each recipient becomes an address line
        /// followed by a tab-indented status line, and the last line shows the message timestamp in
        /// local time with its time zone.
        /// </summary>
        public void SetContext(object context)
        {
            GetMessageStatusCommandParameter commandContext = context as GetMessageStatusCommandParameter;
            if (commandContext != null && commandContext.Statuses != null && commandContext.Statuses.Any())
            {
                MessageStatus sentMessageStatus = commandContext.Statuses.FirstOrDefault();
                Subject = sentMessageStatus.Subject;
                StringBuilder sb = new StringBuilder();
                foreach (StatusInfo info in sentMessageStatus.Statuses)
                {
                    sb.AppendLine(info.Address);
                    sb.AppendLine(String.Format("\t{0}", info.StatusText));
                }
                sb.AppendFormat(Properties.Resources.MailStatusSentInfoFormat, commandContext.Message.emailTimestamp.ToLocalTimeAndTimeZone());
                Status = sb.ToString();
            }
        }
    }
}
