/*
 * Read-only favorite entry: label, icon source, target URL and favicon URL.
 */
namespace QuavaVex.Models
{
    public interface IFavItem
    {
        string Label { get; }
        string IconSource { get; }
        string TargetURL { get; }
        string FavIconUrl { get; }
    }
}
