/*
 * Extension methods that turn mail items into display text and decide quick-find matches.
 * DisplaySender prefers the sender name unless settings ask for the address, then falls back to
 * the address and finally a resource text, so it never returns blank. IsQuickFindMatch escapes the
 * search text, then tries the subject and after that the To line for outgoing mail or the sender
 * fields otherwise. The second class formats subjects, times and address lists, and wraps or
 * extends address collections.
 */
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuavaVex.MailInterfaces
{
	public static class MailInfoExtensions
	{
		static NLog.Logger _logger = NLog.LogManager.GetLogger(nameof(MailInfoExtensions));

		public static string DisplaySender(this IMailInfo mailInfo)
		{
			string result = null;
			// When the setting asks for the sender's address, the name is skipped and the address
			// path below is taken.
			if (!Models.MailSettings.Instance.SendersEmailAddress)
			{
				result = mailInfo?.senderName?.RemoveWhitespace(" ", true);
			}
			
			// If not guided as to use email address or name is WS is blank, driven the sender view with senderEmail
			if (string.IsNullOrWhiteSpace(result))
			{
				if (!string.IsNullOrWhiteSpace(mailInfo?.senderEmail))
				{
					result = mailInfo.senderEmail.Trim();
				}
			}

			if (string.IsNullOrWhiteSpace(result))
			{
				result = QuavaVex.Properties.Resources.UnknownSenderAtUnknownDomain;
			}

			return result;
		}

		public static QuavaVex.Enums.EmailChromeCategory ChromeType(this IMailInfo mailInfo)
		{
			var chromeType = mailInfo.EmailCategory;
			// Only UnknownMail is changed, and only when MailInfoShared.IsKnown accepts the item;
			// every other category is returned as stored.
			if (EmailChromeCategory.UnknownMail == chromeType && MailInfoShared.IsKnown(mailInfo))
			{
				chromeType = EmailChromeCategory.None;
			}
			return chromeType;
		}

		public static bool IsQuickFindMatch(this IMailInfo mailInfo, string quickFindCriteria, bool outgoing, bool folderCanContainOutgoing)
		{
			// Empty or null criteria match every item.
			if (string.IsNullOrEmpty(quickFindCriteria))
			{
				return true;
			}

			// ShowAsOutgoing is consulted only when the caller did not already say outgoing and
			// the folder can hold outgoing mail.
			if (!outgoing && folderCanContainOutgoing)
			{
				outgoing = mailInfo.ShowAsOutgoing(folderCanContainOutgoing);
			}

			var subject = mailInfo.subject?.RemoveWhitespace(" ", false)?.Trim() ?? string.Empty;
			
			// Escaping makes the search literal: "a.b" matches only "a.b", not "axb".
			quickFindCriteria = System.Text.RegularExpressions.Regex.Escape(quickFindCriteria);
			try
			{
				if (Regex.IsMatch(subject, quickFindCriteria, RegexOptions.IgnoreCase))
				{
					return true;
				}
			}
			catch (Exception exc)
			{
				// A failed subject match is logged and the search goes on to the address fields;
				// those later matches are outside this try.
				_logger.Error(exc, $"IsQuickFindMatch Regex.IsMatch exception with quickFindCriteria={quickFindCriteria}");
			}
			
			// Quick find matches on the To line when in an outgoing folder
			// Quick find matches on the From line otherwise.
			if (outgoing)
			{
				return Regex.IsMatch(mailInfo.To ?? string.Empty, quickFindCriteria, RegexOptions.IgnoreCase);
			}
			else
			{
				var senderEmail = mailInfo.senderEmail?.Trim() ?? string.Empty;
				var senderName = mailInfo.senderName?.RemoveWhitespace(" ", false) ?? string.Empty;
				// An incoming item matches if either the trimmed sender address or the sender name
				// contains the text.
				return Regex.IsMatch(senderEmail, quickFindCriteria, RegexOptions.IgnoreCase) || Regex.IsMatch(senderName, quickFindCriteria, RegexOptions.IgnoreCase);
			}
		}
	}

	public static class MailAndBodyInfoExtensions
	{
		const string DisplayAddressDelimiter = ", ";
		/// <summary>
		/// Null stays null; otherwise the list is passed to CastedList rather than copied into a
		/// new list.
		/// </summary>
		public static IList<TBase> CastList<TDerived, TBase>(this IList<TDerived> list)
			where TDerived : class, TBase
		{
			if (list == null)
			{
				return null;
			}
			else
			{
				return new CastedList<TBase, TDerived>(list);
			}
		}

		public static string DisplaySubject(this IReadMailInfo mailInfo)
		{
			return string.IsNullOrEmpty(mailInfo.subject) ? QuavaVex.Properties.Resources.NoSubject : mailInfo.subject;
		}

		public static string ReceivedTimeStamp(this IReadMailInfo mailInfo)
		{
			// Converts to local time, formats with the current culture and always appends the
			// zone's standard name, even while daylight time applies.
			string format = "{0} {1}";
			DateTime dateTime = mailInfo.timeReceived;
			dateTime = dateTime.ToLocalTime();
			string timeReceived = dateTime.ToString();
			string standardName = TimeZoneInfo.Local.StandardName;
			return string.Format(format, timeReceived, standardName);
		}

		public static string DisplayEmailList(this IEnumerable<IEmailAddress> emails)
		{
			if (emails != null)
			{
				// Joins each address's Email with ", ", so a and b give "a, b"; a null sequence
				// gives an empty string.
				return string.Join(DisplayAddressDelimiter, emails.Select(e => e.Email));
			}

			return string.Empty;
		}

		public static string DisplayToList(this IReadMailInfo mailInfo)
		{
			// A null mail item passes null on and yields an empty string; the Cc and Bcc variants
			// work the same way.
			return (mailInfo?.to).DisplayEmailList();
		}

		public static string DisplayCcList(this IReadMailInfo mailInfo)
		{
			return (mailInfo?.cc).DisplayEmailList();
		}

		public static string DisplayBccList(this IReadMailInfo mailInfo)
		{
			return (mailInfo?.bcc).DisplayEmailList();
		}

		public static bool HasAttachments(this IReadMailInfo mailInfo)
		{
			// False when the item or its attachment list is null.
			return mailInfo?.Attachments?.Any() == true;
		}

		public static IEnumerable<IEmailAddress> TypedAdd<T>(this IEnumerable<IEmailAddress> addressList, T emailAddress)
			where T : IEmailAddress
		{
			// If the sequence is really a List<T> for this T, the item is appended in place and
			// the caller's list changes; otherwise a new list is built with the item at its end
			// and the input is left untouched.
			var typedList = addressList as List<T>;

			if (typedList != null)
			{
				typedList.Add(emailAddress);
				return addressList;
			}
			else
			{
				return new List<IEmailAddress>(addressList) { emailAddress };
			}
		}
	}
}
