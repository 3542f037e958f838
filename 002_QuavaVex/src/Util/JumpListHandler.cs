/*
 * Maintains the application's taskbar jump list, and only on the alpha release channel. AddTasks
 * builds the mail and browser tasks once, when the list is missing or empty. The two Add methods
 * rebuild the whole list each time. They keep every item outside their own category and treat that
 * category as a capped rolling window with the newest entry last. Each new list is applied and
 * then set on the current application, and every task launches the stub executable with an
 * argument.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation; //PowerShell
using System.Management.Automation.Runspaces;
using NuGet;
using System.Windows.Shell;

namespace QuavaVex.Util
{
	public class JumpListHandler
	{
		public static readonly long MAX_RECENTLY_CLOSED = 3;
		public static readonly long MAX_RECENT_FAVS = 4;
		static NLog.Logger _logger = NLog.LogManager.GetLogger("JumpListHandler.cs");

		public static void ClearJumpList() {
			JumpList jumpList = JumpList.GetJumpList(System.Windows.Application.Current);
			jumpList?.JumpItems?.Clear();
			jumpList?.Apply();
		}

		public static void AddTasks() {
			if (UpdateHandler.ReleaseChannel != "alpha") { return; }
			try {
				JumpList jumpList = JumpList.GetJumpList(System.Windows.Application.Current);
				// The null-conditional makes this test true when the list or its item collection
				// is missing or empty, so tasks are added only once and an existing list is left
				// as is.
				if (jumpList == null || jumpList.JumpItems?.IsEmpty() != false) {
					jumpList = new JumpList();

					JumpTask jumpTaskNewMail = new JumpTask {
						ApplicationPath = UpdateHandler.GetStubExePath(),
						Arguments = "mailto:",
						Title = Properties.Resources.WriteMail,
						CustomCategory = Properties.Resources.JumpListTasksHeader,
						WorkingDirectory = UpdateHandler.GetStubExeFolder(),
						IconResourcePath = UpdateHandler.GetStubExePath(),
						IconResourceIndex = 4
					};
					jumpList.JumpItems.Add(jumpTaskNewMail);

					JumpTask jumpTaskCheckMail = new JumpTask {
						ApplicationPath = UpdateHandler.GetStubExePath(),
						Arguments = "readmail",
						Title = Properties.Resources.ReadMail,
						CustomCategory = Properties.Resources.JumpListTasksHeader,
						WorkingDirectory = UpdateHandler.GetStubExeFolder(),
						IconResourcePath = UpdateHandler.GetStubExePath(),
						IconResourceIndex = 3
					};
					jumpList.JumpItems.Add(jumpTaskCheckMail);

					JumpTask jumpTaskOpenNewBrowser = new JumpTask {
						ApplicationPath = UpdateHandler.GetStubExePath(),
						Arguments = "newbrowser",
						Title = Properties.Resources.JumpListNewBrowser,
						CustomCategory = Properties.Resources.JumpListTasksHeader,
						WorkingDirectory = UpdateHandler.GetStubExeFolder(),
					};
					jumpList.JumpItems.Add(jumpTaskOpenNewBrowser);

					// Apply commits the items, and SetJumpList then attaches this new list to the
					// application so that later GetJumpList calls return it.
					jumpList.Apply();
					JumpList.SetJumpList(System.Windows.Application.Current, jumpList);
				}
			} catch (Exception exc) {
				// Any failure while building or applying the list is only logged, so this method
				// never throws to its caller.
				_logger.Error(exc, "Exception while adding jump tasks");
			}
		}

		public static void AddFavToJumpList(string name, string siteUrl) {
			// Returns at once when there is no running application object to hold the list.
			if (System.Windows.Application.Current == null) { return; }
			if (UpdateHandler.ReleaseChannel != "alpha") { return; }

			JumpList jumpList = JumpList.GetJumpList(System.Windows.Application.Current);
			JumpList newList = new JumpList();
			// A missing list is treated as an empty one, so the first favourite starts a fresh
			// list.
			if (jumpList == null) {
				jumpList = new JumpList();
			}

			List<JumpItem> recentFavItems = new List<JumpItem>();

			foreach (JumpItem jm in jumpList.JumpItems) {
				// The category match ignores case; matching items are held aside so they can be
				// re-added after every other item.
				if (string.Equals(jm.CustomCategory, Properties.Resources.JumpListRecentFavs, StringComparison.InvariantCultureIgnoreCase)) {
					recentFavItems.Add(jm);
					continue;
				}
				else {
					newList.JumpItems.Add(jm);
				}
			}

			// Makes room for the new entry: with MAX_RECENT_FAVS at 4 and four favourites present,
			// 4 + 1 > 4 drops index 0, the oldest, leaving three plus the new one. Only one item
			// is dropped per call.
			if (recentFavItems.Count + 1 > MAX_RECENT_FAVS) {
				recentFavItems.RemoveAt(0);
			}

			foreach (JumpItem item in recentFavItems) {
				newList.JumpItems.Add(item);
			}

			JumpTask jumpTask = new JumpTask {
				ApplicationPath = UpdateHandler.GetStubExePath(),
				Arguments = siteUrl,
				Title = name,
				CustomCategory = Properties.Resources.JumpListRecentFavs,
				WorkingDirectory = UpdateHandler.GetStubExeFolder(),
				IconResourcePath = UpdateHandler.GetStubExePath(),
				IconResourceIndex = 2
			};

			// Appended last, so the newest favourite sits at the end and is the last to be
			// dropped.
			newList.JumpItems.Add(jumpTask);
			newList.Apply();
			JumpList.SetJumpList(System.Windows.Application.Current, newList);
		}

		public static void AddClosedTabToJumpList(string name, string siteUrl) {
			if (UpdateHandler.ReleaseChannel != "alpha") { return; }

			JumpList jumpList = JumpList.GetJumpList(System.Windows.Application.Current);
			JumpList newList = new JumpList();
			if (jumpList == null) {
				jumpList = new JumpList();
			}

			List<JumpItem> recentlyClosedItems = new List<JumpItem>();

			foreach (JumpItem jm in jumpList.JumpItems) {
				if (string.Equals(jm.CustomCategory, Properties.Resources.JumpListClosedBrowsers, StringComparison.InvariantCultureIgnoreCase)) {
					recentlyClosedItems.Add(jm);
					continue;
				}
				else {
					newList.JumpItems.Add(jm);
				}
			}

			// The same rolling window as favourites, with a cap of 3: two kept entries give 2 + 1
			// = 3 and nothing is dropped; three give 4 > 3 and the oldest is dropped.
			if (recentlyClosedItems.Count + 1 > MAX_RECENTLY_CLOSED) {
				recentlyClosedItems.RemoveAt(0);
			}

			foreach (JumpItem item in recentlyClosedItems) {
				newList.JumpItems.Add(item);
			}

			JumpTask jumpTask = new JumpTask {
				ApplicationPath = UpdateHandler.GetStubExePath(),
				Arguments = siteUrl,
				Title = name,
				CustomCategory = Properties.Resources.JumpListClosedBrowsers,
				WorkingDirectory = UpdateHandler.GetStubExeFolder(),
				IconResourcePath = UpdateHandler.GetStubExePath(),
				IconResourceIndex = 2
			};

			newList.JumpItems.Add(jumpTask);
			newList.Apply();
			JumpList.SetJumpList(System.Windows.Application.Current, newList);
		}
	}
}
