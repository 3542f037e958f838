/*
 * Settable title and address pair describing a browser page.
 */
namespace QuavaVex.Util
{
  public interface IBrowserInfo
  {
    string Title {get; set;}
    string Address { get; set; }
  }
}
