/*
 * Settable flag telling whether the presenter is shown modally.
 */
namespace QuavaVex.Util
{
  public interface IModalPresenter
  {
    bool IsModal { get; set; }
  }
}
