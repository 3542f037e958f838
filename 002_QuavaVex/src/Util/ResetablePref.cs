/*
 * A preference that can be reset and that reports its key and subkey.
 */
namespace QuavaVex.Util
{
  public interface ResetablePref
  {
    void Reset();
    string GetKey();
    string GetSubKey();
  }
}
