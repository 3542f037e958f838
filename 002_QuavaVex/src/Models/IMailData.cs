/*
 * Holds the state of a message being composed: To, CC and BCC lists, subject, body, attachments
 * and sender. When ComposeOption calls for it, it also links the parent message. Draft, auto-save
 * and Csid values carry state between saves. LoadParentAttachments pulls in the parent's
 * attachments, and RefreshBccList rebuilds the BCC list.
 */
using System.Collections.Generic;
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;

namespace QuavaVex.Models
{
  public interface IMailData
  {
    string MessageBody { get; set; }
    ComposeMailOption ComposeOption { get; set; }
    string QuotedMessagePrefix { get; set; }
    IList<IEmailAddress> Tos { get; set; }
    IList<IEmailAddress> CCs { get; set; }
    IList<IEmailAddress> BCCs { get; set; }
    string Subject { get; set; }
    string ReplyPrefix { get; set; }
    IList<IAttachmentInfo> Attachments { get; set; }
    string From { get; set; }
    string Id { get; set; }
    IReadMailInfo ParentMessage { get; set; }
    bool ShowParentAttachments { get; set; }
    void LoadParentAttachments(bool useParentAttachments = false);
    bool PlainTextMode { get; set; }
    string DraftUid { get; set; }
    void RefreshBccList();
    string AutoSaveId { get; set; }
    bool AutoSaveRecovery { get; }
    string Csid { get; set; }
  }
}
