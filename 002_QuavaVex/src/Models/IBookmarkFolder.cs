/*
 * Bookmark folder that is itself a bookmark item and enumerates its children; GetAllItems filters
 * items by a reference type T.
 */
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public interface IBookmarkFolder : IBookmarkItem, IEnumerable<IBookmarkItem>
    {
        IEnumerable<IBookmarkItem> AllItems { get; }
        IEnumerable<IBookmarkFolder> AllFolders { get; }
        void Add(IBookmarkItem item);
        IEnumerable<T> GetAllItems<T>() where T : class, IBookmarkItem;
    }
}
