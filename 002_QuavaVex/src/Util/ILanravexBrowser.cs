/*
 * Combines the container, dev tools, close and navigation roles, and adds tab support and a
 * loading check.
 */
using QuavaVex.Controls;

namespace QuavaVex.Util
{
  public interface ILanravexBrowser : IBrowserControlContainer, IDevTools, ICloseHandler, IBrowserNavigator
  {
    bool SupportsTabs();
    bool IsLoading();
  }
}
