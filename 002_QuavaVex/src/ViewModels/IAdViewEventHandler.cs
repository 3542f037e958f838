/*
 * Internal callbacks for an ad view's focus changes and its closing.
 */
namespace QuavaVex.ViewModels
{
  internal interface IAdViewEventHandler
  {
    void OnAdViewFocusChange(bool isFocused);
    void OnAdViewClosed();
  }
}
