/*
 * Holds one imported Firefox bookmark record and its attributes. A row points at its containing
 * folder through Parent. Position, timestamps and visit count are nullable, so a missing value
 * stays null instead of becoming zero.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.Models
{
    // do not reorder
    public class FirefoxBookmarkRow
    {
        public long Id { get; set; }
        public long Parent { get; set; }
        public long Type { get; set; } // "1" (Bookmark), "2" (Folder), or "3" (Separator).
        public long? Position { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public long? LastModified { get; set; } // unix-long, microseconds
        public long? DateAdded { get; set; } // unix-long, microseconds
        public long? LastVisit { get; set; } // unix-long, microseconds
        public long? VisitCount { get; set; }
        public bool Hidden { get; set; }

        public List<FirefoxBookmarkAttribute> Attributes { get; set; }
    }

    /// <summary>
    /// A name and value pair tagged with a bookmark id; a row gathers such pairs in Attributes.
    /// </summary>
    public class FirefoxBookmarkAttribute
    {
        public long BookmarkId { get; set; }
        public string AttributeName { get; set; }
        public string AttributeValue { get; set; }
    }
}
