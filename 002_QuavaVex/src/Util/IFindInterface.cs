/*
 * Find-in-content commands: start, step forward or back, and cancel.
 */
namespace QuavaVex.Util
{
  public interface IFindInterface
  {
    void StartFind();
    void FindNext();
    void FindPrevious();
    void CancelFind();
  }
}
