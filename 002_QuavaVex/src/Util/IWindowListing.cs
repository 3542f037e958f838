/*
 * Read-only display name for a window shown in a listing.
 */
namespace QuavaVex.Util
{
  public interface IWindowListing
  {
    string DisplayName {get;}
  }
}
