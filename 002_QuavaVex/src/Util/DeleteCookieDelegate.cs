/*
 * Delegate that deletes a cookie by domain and name, returning a bool result.
 */
namespace QuavaVex.Util
{
  public delegate bool DeleteCookieDelegate(string domain, string name);
}
