/*
 * Raises events for popup requests, ETab requests and received user data. TriggerETab and
 * CancelETab let callers start or cancel an ETab.
 */
using System;

namespace QuavaVex.Models.LanravexPopups
{
  public interface ILanravexPopups
  {
    event EventHandler<LanravexPopupRequestedEventArgs> LanravexPopupRequested;
    event EventHandler<ETabRequestedEventArgs> ETabRequested;
    event EventHandler<UserDataReceivedEventArgs> UserDataReceived;
    void TriggerETab();
    void CancelETab();
  }
}
