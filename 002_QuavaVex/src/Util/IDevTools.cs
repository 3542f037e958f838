/*
 * Opens developer tools and returns the related browser control.
 */
using QuavaVex.Controls;

namespace QuavaVex.Util
{
  public interface IDevTools
  {
    void ShowDevTools();
    BrowserControl GetBrowserControl();
  }
}
