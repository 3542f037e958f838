/*
 * Declares a private bookmark item type that holds a list of child items, and a private import
 * method that returns a new empty list.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using QuavaVex.Properties;
using NLog;

namespace QuavaVex.Util
{
    internal class BrowserBookmarkReader
    {
        private class BrowserBookmarkItem
        {
			private List<BrowserBookmarkItem> children = new List<BrowserBookmarkItem>();
        }

		private List<BrowserBookmarkItem> ImportBookmarksFromChrome() {
			return new List<BrowserBookmarkItem>();
		}
	}
}
