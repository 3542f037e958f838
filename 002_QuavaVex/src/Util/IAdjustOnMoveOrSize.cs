/*
 * Lets a window re-adjust itself after a move or resize, with or without the new RECT.
 */
namespace QuavaVex.Util
{
  public interface IAdjustOnMoveOrSize
  {
    void Adjust(Win32API.RECT rect);
    void Adjust();
  }
}
