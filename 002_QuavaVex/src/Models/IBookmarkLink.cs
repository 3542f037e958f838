/*
 * Bookmark item that adds a target URL.
 */
namespace QuavaVex.Models
{
    public interface IBookmarkLink : IBookmarkItem
    {
        string Url { get; set; }
    }
}
