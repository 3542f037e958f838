/*
 * A bookmark entry in IBookmarkLink form, with title, URL, id, folder flag and optional visit
 * count, plus Internal and ExcludeFromBackup flags outside that interface.
 */
using Microsoft.Win32;
using NLog;
using System.Data.SQLite;
using System.Web;

namespace QuavaVex.Models
{
    public class FirefoxBookmarkLink : IBookmarkLink
    {
        #region IBookmarkLink
        public string Title { get; set; }
        public bool IsFolder { get; set; }

        public string Url { get; set; }

        public long Id { get; set; }

        public int? VisitCount { get; set; }
        #endregion

        public bool Internal { get; set; }
        public bool ExcludeFromBackup { get; set; }
    }
}
