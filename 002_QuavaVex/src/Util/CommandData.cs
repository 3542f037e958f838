/*
 * Carries the parameters of one command request and works out which form and command should run
 * it. The constructors classify a single option string as a url, a form or a command. FillIn then
 * derives the browser form and default command from a url. GetOpenType turns args, flags and
 * target into how a browser window or tab should be opened. Init gives every string field a
 * non-null starting value that these methods rely on.
 */
using QuavaVex.Models;
using QuavaVex.Views;
using System;
using System.Linq;
using System.Windows;

namespace QuavaVex.Util
{
	/// <summary>
	/// This structure is the general container for data to be passed to command handlers.
	/// </summary>
	public class CommandData : WindowPosition
	{
		/// <summary>
		/// Some names share a value: HighestForceNew equals ForceANewTab (2) and DoNotCreate equals
		/// OnlyIfActive (5), so comparisons cannot tell the members of each pair apart.
		/// </summary>
		public enum openBrowserType
		{
			ForceANewWindow = 1,
			ForceANewTab = 2,
			HighestForceNew = 2,
			UseCurrentTab = 3,
			NewIfNotActive = 4,
			OnlyIfActive = 5,
			DoNotCreate = 5
		};

		public enum activateEnum
		{
			Default = 0,
			Activate = 1,
			Background = 2
		};

		#region properties
		public object ContextObject { get; set; }                   // the dispatched object scope
		public string command { get; set; }
		public string form { get; set; }
		public string url { get; set; }
		public string args { get; set; }
		public string metricsId { get; set; }
		public string metricsType { get; set; }
		public bool forceNewWindow { get; set; }
		public bool mustExist { get; set; }
		public bool popup { get; set; }
		public bool modal { get; set; }
		public activateEnum activate { get; set; }
		public string title { get; set; }
		public string target { get; set; }
		public string source { get; set; }
		#endregion
		#region ctor
		public CommandData() { Init(); }

		public CommandData(string option)
		{
			Init();
			// The order of the checks decides the result: "a:b" is a url, "QuavaVex.Views.X" is a
			// form, "example.com" is a url and "browse" is a command. A form name containing a
			// colon would be taken as a url.
			if (option.Contains(':'))
				url = option;
			else if (option.StartsWith("QuavaVex."))
				form = option;
			else if (option.Contains('.'))
				url = option;
			else
				command = option;
		}

		public CommandData(string option, string inArgs)
		{
			Init();
			// Unlike the one-argument constructor, a dotted or colon-bearing option becomes the
			// command here, because url is never set.
			if (option.StartsWith("QuavaVex."))
				form = option;
			else
				command = option;
			args = inArgs;
		}
		#endregion

		#region private properties

		//
		// Attempt to fill in any empty fields in this command
		//
		public void FillIn()
		{
			// SetGlobalPref and SetUserPref are excluded, so a url on those commands does not turn
			// them into browser requests.
			if (!string.IsNullOrEmpty(url) &&
				string.IsNullOrEmpty(form) &&
				!string.Equals(command, "SetGlobalPref", StringComparison.InvariantCultureIgnoreCase) &&
				!string.Equals(command, "SetUserPref", StringComparison.InvariantCultureIgnoreCase))
			{
				// Since we have an url, this is a browser request.  Pick our browse command and origin
				if (popup)  // pop-ups go to default browser
				{
					form = "QuavaVex.Views.BrowserPopup";
					if (string.IsNullOrEmpty(command))
						command = "browsePopup";
				}
				else
				{
					form = "QuavaVex.Views.BrowserWindow";
					if (string.IsNullOrEmpty(command))
						command = "browse";
				}
			}
			// We find a form name, but no specific command, set to open
			if (!string.IsNullOrEmpty(form) &&
				string.IsNullOrEmpty(command))
			{
				command = "open";
			}
			// Catches an explicit "browse" that was set before popup, because the first block only
			// fills in an empty command.
			if (!string.IsNullOrEmpty(command) && command == "browse" && popup)
			{
				command = "browsePopup";
			}
		}

		// Returns the data to be passed to the context of the command.
		// The goal here is to hide all the details of "the command A56"
		// or "url is in the URL field" so that command handlers can just call this routine.
		//
		public string GetContextData()
		{
			if (!string.IsNullOrEmpty(url))
				return url;
			if (!string.IsNullOrEmpty(args))
				return args;
			return "";
		}

		public openBrowserType GetOpenType()
		{
			openBrowserType result = openBrowserType.UseCurrentTab;
			if (String.Equals(CommandData.RequireNewTab, args))
			{
				result = openBrowserType.ForceANewTab;
			}
			else if (String.Equals(CommandData.RequireNewWindow, args))
			{
				result = openBrowserType.ForceANewWindow;
			}
			else
			{
				// target must not be null here, and Init sets it to empty. For example,
				// forceNewWindow true with OpenNewTab on yields value 2 (a new tab); with
				// OpenNewTab off it yields a new window.
				if (forceNewWindow || target.ToLower().CompareTo("_blank") == 0)
					result = LANRAVEXBrowserSettings.Instance.OpenNewTab ? openBrowserType.HighestForceNew : openBrowserType.ForceANewWindow;
				else if (mustExist)
					result = openBrowserType.OnlyIfActive;
				else
					result = openBrowserType.NewIfNotActive;
			}
			return result;
		}
		#endregion
		#region private methods
		private void Init()
		{
			url = "";
			args = "";
			metricsType = "userAction";
			forceNewWindow = false;
			mustExist = false;
			target = "";
			popup = false;
			modal = false;
			activate = activateEnum.Default;
			invocationType = SearchHandler.SearchInvocationType.Default;
		}
        #endregion
        public SearchHandler.SearchInvocationType invocationType { get; set; }

        public const string RequireNewWindow = "requireNewWindow";
		public const string RequireNewTab = "requireNewTab";
	}
}
