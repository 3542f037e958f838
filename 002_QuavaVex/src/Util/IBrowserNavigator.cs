/*
 * Navigates to a URL, optionally in a new tab, and returns an int result.
 */
namespace QuavaVex.Util
{
  public interface IBrowserNavigator
  {
    int NavigateTo(bool newTab, string inUrl, string target = null, CommandData.activateEnum activateTab = CommandData.activateEnum.Default);
  }
}
