/*
 * Where a keyword request came from: web, form, address bar or other, numbered 0 to 3.
 */
namespace QuavaVex.Util
{
  public enum KeywordWebServiceSources
  {
    web = 0,
    form = 1,
    addressbar = 2,
    other = 3
  }
}
