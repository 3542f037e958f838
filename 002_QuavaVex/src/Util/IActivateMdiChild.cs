/*
 * Tells an MDI child when it, or the whole application, gains or loses activation.
 */
namespace QuavaVex.Util
{
  public interface IActivateMdiChild
  {
    void OnActiveChildChanged(bool isActive);
    void OnAppActiveChanged(bool isAppActive, bool isChildActive);
  }
}
