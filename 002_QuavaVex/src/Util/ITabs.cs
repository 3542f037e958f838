/*
 * Tab management: remove the current, all or a named tab, read or set the active tab number,
 * favorite a tab, and raise OnTabClosing with a string.
 */
using System;

namespace QuavaVex.Util
{
  public interface ITabs
  {
    bool RemoveCurrentTab();
    bool RemoveAllTabs();
    bool RemoveTab(string target);
    event EventHandler<string> OnTabClosing;
    int SetActiveTabNumber(int targetTab);
    int GetActiveTabNumber();
    void FavoriteTab();
  }
}
