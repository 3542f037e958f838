/*
 * Hosts browser controls: sets a URL, handles close requests from content and returns a control by
 * index.
 */
using QuavaVex.Controls;

namespace QuavaVex.Util
{
  public interface IBrowserControlContainer : IDevTools, ICloseHandler
  {
    void SetUrl(string url);
    bool OnContentRequestsClose(string targetName);
    BrowserControl GetBrowserControl(int index);
  }
}
