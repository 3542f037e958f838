/*
 * Shared window constants; CLOSE, CLOSE_OTHERS and NOOP are negative, so they never collide with
 * the positive RESTORE and MINIMIZE values.
 */
using System.Security;

namespace QuavaVex.Util
{
  [SuppressUnmanagedCodeSecurity]
  public static class WinConst
  {
    public const int RESTORE = 0x09;
    public const int MINIMIZE = 0x06;
    public const int CLOSE = -1;
    public const int CLOSE_OTHERS = -2;
    public const int NOOP = -100;
    public const int WM_USER = 0x0400;
  }
}
