/*
 * Callback signature for code that is told when a resettable preference is reset; it receives that
 * preference.
 */
using QuavaVex.Util;
namespace QuavaVex.Models
{
  public delegate void NotifyOnReset( ResetablePref pref );
}
