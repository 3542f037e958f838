/*
 * Turns failed mail sends into retries and user-facing messages. For replies and forwards rejected
 * with ERR604, it strips the parent and source message references from the request's retry query
 * string. It checks the total attachment size against the megabyte limit. It maps a request's HTTP
 * state or the server's parsed response to a localized error text and logs HTTP failures.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jas.Parameters;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Linq;
using System.Net;
namespace QuavaVex.Models
{
    public partial class EmailModel : BindableBase, IAddressBookHandler
    {
        private void PrepareRetryIfErr604(IMailData message, dynamic sendMessage, StreamOrString resp, WebRequestState req)
        {
            // Only replies, reply-alls and forwards carry parent references, so only these are
            // parsed and checked for ERR604.
            if (message.ComposeOption == ComposeMailOption.Forward || message.ComposeOption == ComposeMailOption.Reply || message.ComposeOption == ComposeMailOption.ReplyAll)
            {
                string responseText;
                SendMessageResponse sendMessageResponse;
                ReadSendMessageResponse(resp, out sendMessageResponse, out responseText, null);
                // A null ErrCode makes the lifted Contains result null, which GetValueOrDefault
                // turns into false.
                if (sendMessageResponse != null && (sendMessageResponse.ErrCode?.Contains("ERR604", StringComparison.InvariantCultureIgnoreCase)).GetValueOrDefault())
                {
                    // Each id is URL-encoded so it matches its form inside the query string. A
                    // missing value falls back to empty and is skipped by the whitespace check,
                    // since string.Replace throws on an empty search value. Replace removes every
                    // occurrence, not just the parameter's value.
                    dynamic encodedParentMessageId = WebUtility.UrlEncode(sendMessage?.ParentMessageID ?? "");
                    if (!string.IsNullOrWhiteSpace(encodedParentMessageId))
                    {
                        req.RetryQueryString = req.RetryQueryString.Replace(encodedParentMessageId, "");
                    }
                    dynamic encodedParentInReplyTo = WebUtility.UrlEncode(sendMessage?.ParentInReplyTo ?? "");
                    if (!string.IsNullOrWhiteSpace(encodedParentInReplyTo))
                    {
                        req.RetryQueryString = req.RetryQueryString.Replace(encodedParentInReplyTo, "");
                    }
                    dynamic encodedSourceMessageId = WebUtility.UrlEncode(sendMessage?.SourceMessageId ?? "");
                    if (!string.IsNullOrWhiteSpace(encodedSourceMessageId))
                    {
                        req.RetryQueryString = req.RetryQueryString.Replace(encodedSourceMessageId, "");
                    }
                }
            }
        }

        private bool ExceedsAttachmentSizeLimit(IMailData message)
        {
            // A null message or a null attachment list gives a total of 0.
            long totalSize = message?.Attachments?.Sum((IAttachmentInfo a) => a.Size) ?? 0L;
            // Integer division truncates to whole decimal megabytes. With a 25 MB limit,
            // 24,999,999 bytes gives 24 and passes, while 25,000,000 gives 25 and counts as
            // exceeding because of >=.
            return totalSize / 1000000L >= AttachmentLimitInMB;
        }

        private string GetSendErrorMessage(SendMessageResponse sendResponse, WebRequestState requestState, bool saveOperation = false, int? numberOfRecipients = null)
        {
            string errorMessage = string.Empty;
            // An HTTP-level failure takes precedence over any response content. The log shows the
            // numeric status, plus its description or, failing that, the status enum name.
            if (requestState != null && requestState.IsErrored())
            {
                if (saveOperation)
                {
                    errorMessage = Resources.MailErrorSaveMail;
                    logger.Error("Error saving mail on host - {0}", string.Format(Resources.ErrorSendMailHttpErrorStringFormat, (int)requestState.StatusCode, requestState.StatusDescription ?? requestState.StatusCode.ToString()));
                }
                else
                {
                    errorMessage = Resources.MailErrorSendMail;
                    logger.Error("Error sending mail - {0}", string.Format(Resources.ErrorSendMailHttpErrorStringFormat, (int)requestState.StatusCode, requestState.StatusDescription ?? requestState.StatusCode.ToString()));
                }
            }
            else if (sendResponse != null)
            {
                // The checks run in order, and the first match decides the message.
                if (sendResponse.AttachTooLarge)
                {
                    errorMessage = string.Format(Resources.ErrorAttachmentTooLargeStringFormat, AttachmentLimitInMB);
                }
                else if (sendResponse.AttachmentFailure)
                {
                    errorMessage = Resources.ErrorAttachmentFailure;
                }
                else if (!string.IsNullOrWhiteSpace(sendResponse.Error))
                {
                    // The server's error text may be HTML, so it is reduced to plain text before
                    // display.
                    errorMessage = TextFilter.Instance.HtmlToText(sendResponse.Error);
                }
                else if (string.Compare(sendResponse.ErrCode, "ERR5122", ignoreCase: true) == 0)
                {
                    errorMessage = Resources.ErrorTooManyRecipientsForThisMail;
                }
                else if (saveOperation && numberOfRecipients >= 100 && string.Compare(sendResponse.ErrCode, "ERR3", ignoreCase: true) == 0)
                {
                    errorMessage = Resources.ErrorTooManyRecipientsForThisMail;
                }
                else
                {
                    // The generic text embeds the raw error code, which may be null.
                    errorMessage = string.Format(Resources.ErrorGenericSendMailErrorStringFormat, sendResponse.ErrCode);
                }
            }
            else
            {
                // Reached when the request did not error but no response could be parsed.
                errorMessage = Resources.ErrorMailNotAvailable;
            }
            return errorMessage;
        }
    }
}
