using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data.Linq;
using QuavaVex.Jws;

namespace QuavaVex.Models
{
    /// <summary>
    /// A collection of all the data relevant to a remote compose
    /// </summary>
    public class MailData : IMailData
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger(typeof(MailData).Name);
        
        public string From { get; set; }

        public ComposeMailOption ComposeOption { get; set; }

        public IList<IEmailAddress> Tos { get; set; }

        public IList<IEmailAddress> CCs { get; set; }

        public IList<IEmailAddress> BCCs { get; set; }

        public string Subject { get; set; }

        private string _replyPrefix = "";

        public string ReplyPrefix
        {
            get { return _replyPrefix; }
            set { _replyPrefix = value; }
        }

        public string QuotedMessagePrefix { get; set; }

        public string MessageBody { get; set; }

        public IList<IAttachmentInfo> Attachments { get; set; }

        public string Id { get; set; }

        public IReadMailInfo ParentMessage { get; set; }

        public bool ShowParentAttachments { get; set; }

        public bool PlainTextMode { get; set; }

        public string DraftUid { get; set; }

        public bool AutoSaveRecovery
        {
            get
            {
                return !string.IsNullOrWhiteSpace(AutoSaveId);
            }
        }

        public string AutoSaveId { get; set; }

        public string Csid { get; set; }

        /// <summary>
        /// Adds any attachments from the parent message to this model's
        /// Attachments list (the useParentAttachments parameter controls if we should load local or remote attachments)
        /// </summary>
        /// <param name="useParentAttachments">Used to determine if we should use local or remote attachments</param>
        public void LoadParentAttachments(bool useParentAttachments = false)
        {
            if (!useParentAttachments && JwsSupport.UseJwsApi())
            {
                if (!string.IsNullOrEmpty(Id))
                {
                    Database.Instance.WithUserContext((userContext) =>
                    {
                        var jwsMessageData = userContext.GetTable<JwsMessageData>().SingleOrDefault(row => row.id == this.Id);
                        if (jwsMessageData != null)
                        {
                            if (!string.IsNullOrEmpty(jwsMessageData.csid))
                            {
                                this.Csid = jwsMessageData.csid;
                            }
                            if (jwsMessageData.attachments?.Any() == true)
                            {
                                if (this.Attachments == null)
                                {
                                    this.Attachments = new List<JwsAttachment>().CastList<JwsAttachment, IAttachmentInfo>();
                                }
                                jwsMessageData.attachments.ForEach((item) =>
                                    {
                                        this.Attachments.Add(item);
                                    });
                                this.ShowParentAttachments = true;
                            }
                            else if (this.Attachments?.Any() != true)
                            {
                                this.Attachments = null;
                            }
                        }
                    });
                }
            }
            else if (ParentMessage != null && ParentMessage.HasAttachments)
            {
                if (Attachments == null)
                {
                    Attachments = new List<RemoteAttachment>().CastList<RemoteAttachment, IAttachmentInfo>();
                }

                foreach (IAttachmentInfo attachment in ParentMessage.Attachments)
                {
                    Attachments.Add(attachment);
                }
                ShowParentAttachments = true;
            }
        }

        private static Regex bccMatch = new Regex(@"\((.+)\)", RegexOptions.Compiled);

        /// <summary>
        /// Pulls any BCC email addresses out of the To and/or CC lists, where their email addresses are wrapped in parens.
        /// Puts the BCC addresses into the list of actual BCCs.
        /// </summary>
        public void RefreshBccList()
        {
            try
            {
                List<IEmailAddress> newBccers = new List<IEmailAddress>();

                List<IList<IEmailAddress>> searchers = new List<IList<IEmailAddress>>();

                searchers.Add(Tos);
                searchers.Add(CCs);

                // Loop over both 'To' and 'Cc' to find the BCCs that are wrapped in parens
                foreach (IList<IEmailAddress> searchAddresses in searchers)
                {
                    if (searchAddresses != null)
                    {
                        for (int i = searchAddresses.Count - 1; i >= 0; i--)
                        {
                            if (searchAddresses[i] != null && searchAddresses[i].Email != null)
                            {
                                Match m = bccMatch.Match(searchAddresses[i].Email);
                                if (m.Success && m.Groups.Count > 1)
                                {
                                    // remove the parens from the email
                                    searchAddresses[i].Email = m.Groups[1].Value.Replace("(", string.Empty).Replace(")", string.Empty);

                                    // add this as an additional BCC address to the list
                                    newBccers.Add(searchAddresses[i]);

                                    // remove this email address from its original location because now it is a BCC address
                                    searchAddresses.RemoveAt(i);
                                }
                            }
                        }
                    }
                }

                // go over any existing BCC addresses and remove the parens from around their email addresses
                if (this.BCCs != null)
                {
                    foreach (IEmailAddress bcc in this.BCCs)
                    {
                        if (bcc != null && bcc.Email != null)
                        {
                            bcc.Email = bcc.Email.Replace("(", string.Empty).Replace(")", string.Empty);
                        }
                    }
                }

                // add any new BCC addresses that we found
                if (newBccers.Any())
                {
                    if (this.BCCs == null)
                    {
                        this.BCCs = new List<IEmailAddress>();
                    }

                    foreach (IEmailAddress newBccer in newBccers)
                    {
                        this.BCCs.Add(newBccer);
                    }
                }
            }
            catch (System.Exception caughtEx)
            {
                _logger.Warn(caughtEx, "Probably invalid emails.  Failed to update the BSS list.");
            }
        }
    }
}
