/*
 * Recognizes custom link schemes and dispatches them. Lanravex links become keyword lookups,
 * mailto links open a compose window, and aim links open a fixed messenger page in the chat pop-up.
 * HandleCustomSchemes tries the three handlers in that order and stops at the first one that
 * claims the input. Each handler decides by the text before the first colon, compared in lower
 * case. The mail and chat handlers switch to the WPF dispatcher thread before issuing commands.
 */
using QuavaVex.Models;
using CefSharp;
using System;
using System.Collections.Generic;

namespace QuavaVex.Util
{
    public class SchemeHandler
	{
		#region constants
		public const string LanravexSchemeName = "lanravex";
		public const string AimSchemeName = "aim";
		public const string MailtoSchemeName = "mailto";
		public const string Lanravex1722SchemeKeywordIntro = "lanravex://1722:";
		public const string Lanravex1722SchemeBase = "lanravex://1722";
		public const string LanravexSchemeKeywordIntro = "lanravex://";
		#endregion constants

		#region private constructor
		/// <summary>
		/// All members are static, and the private constructor prevents creating instances.
		/// </summary>
		private SchemeHandler ()
		{
		}
		#endregion private constructor
		#region public static methods
		public static bool IsLanravexSchemeKeywordIntro(string input)
		{
			if (input.ToLower().StartsWith(LanravexSchemeKeywordIntro))
			{
				return true;
			}
			return false;
		}

		public static bool IsHandledCustomScheme(string input)
		{
			// Unlike the other checks this one is case-sensitive, so "MAILTO:x" is not reported
			// here even though HandleCustomSchemes would still route it.
			if(input.StartsWith($"{LanravexSchemeName}:")
				|| input.StartsWith($"{AimSchemeName}:")
				|| input.StartsWith($"{MailtoSchemeName}:"))
			{
				return true;
			}

			return false;
		}

		public static bool HandleCustomSchemes(string input)
		{
			bool handled = false;
			// Anything starting with http, including https, is left for normal navigation. Input
			// without a colon cannot carry a scheme.
			if (input.Contains(":") && !input.StartsWith("http"))
			{
				handled = HandleLanravexSchemeCall(input);
				if (!handled)
				{
					handled = HandleAimSchemeCall(input);
				}
				if(!handled)
				{
					handled = HandleMailtoSchemeCall(input);
				}
			}
			return handled;
		}

		public static bool HandleLanravexSchemeCall(string input)
		{
			bool result = false;
			string inputLower = input.ToLower();
			string protocol = ExtractProtocolFromUrl(inputLower);
			if (protocol == LanravexSchemeName)
			{
				if (inputLower.Length > Lanravex1722SchemeKeywordIntro.Length &&
					inputLower.StartsWith(Lanravex1722SchemeKeywordIntro))
				{
					result = KeywordHandler.HandleKeyword(
							 inputLower.Substring(Lanravex1722SchemeKeywordIntro.Length).TrimEnd('/'),
																KeywordWebServiceSources.web,
																true);
				}
				else if (inputLower.Length > Lanravex1722SchemeBase.Length &&
						 inputLower.StartsWith(Lanravex1722SchemeBase))
				{
					result = KeywordHandler.HandleKeyword(
							 inputLower.Substring(Lanravex1722SchemeBase.Length).TrimEnd('/'),
																		KeywordWebServiceSources.web,
																		true);
				}
				else if (inputLower.Length > LanravexSchemeKeywordIntro.Length &&
						 inputLower.StartsWith(LanravexSchemeKeywordIntro))
				{
					result = KeywordHandler.HandleKeyword(
							 inputLower.Substring(LanravexSchemeKeywordIntro.Length).TrimEnd('/'),
																	   KeywordWebServiceSources.web,
																	   true);
				}
				else
				{
					// Lanravex links with no "//" part, such as "lanravex:foo", are logged with
					// their original casing. They are reported as handled, so no other handler and
					// no navigation takes them.
					Metrics.Instance.TrackDiagnostic(Metrics.DlBeaconEvents.LegacyLANRAVEXProtocolUnhandled.ToString(),
													 new Dictionary<string, string>
													 {
														 {"c_str2", input}
													 });
					result = true;
				}
			}
			return result;
		}

        public static bool HandleMailtoSchemeCall(string input)
		{
			bool result = false;
			string protocol = ExtractProtocolFromUrl(input);
			if (protocol == MailtoSchemeName)
			{
				// Invoke waits for the UI thread, so the command has been issued before true is
				// returned. The whole link, including "mailto:", is passed as args.
				System.Windows.Application.Current.Dispatcher.Invoke(() =>
				{
					CommandData composeCommand = new CommandData("composeMail")
					{
						forceNewWindow = true,
						args = input
					};
					CommandHandler.Instance.HandleCommand(composeCommand, null);
				});

				result = true;
			}
			return result;
		}

        public static bool HandleAimSchemeCall(string input)
        {
			bool result = false;
			string protocol = ExtractProtocolFromUrl(input);
			if (protocol == AimSchemeName)
			{
				System.Windows.Application.Current.Dispatcher.Invoke(() => {
					CommandHandler.Instance.HandleCommand(new CommandData(typeof(Views.ChatPopup).FullName) { command = "browsePopup", url = "http://messenger.example" }, null);
				});

				result = true;
			}
			return result;
		}

		/// <summary>
		/// "MailTo:a@b" gives "mailto". Input without a colon gives an empty string, which matches
		/// no scheme name.
		/// </summary>
		public static string ExtractProtocolFromUrl(string input)
		{
			string result = "";
			if (input.Contains(":"))
			{
				result = input.Substring(0, input.IndexOf(":")).ToLower();
			}
			return result;
		}
		#endregion public static methods
	}
}
