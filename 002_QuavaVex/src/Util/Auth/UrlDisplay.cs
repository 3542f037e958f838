/*
 * Callback that receives a URL, and an optional query string, to display.
 */
namespace QuavaVex.Util.Auth
{
  public delegate void UrlDisplay(string url, string query = null);
}
