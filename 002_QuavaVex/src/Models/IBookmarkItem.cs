/*
 * Base bookmark item with a title and a flag marking folders.
 */
namespace QuavaVex.Models
{
    public interface IBookmarkItem
    {
        string Title { get; set; }
        bool IsFolder { get; set; }
    }
}
