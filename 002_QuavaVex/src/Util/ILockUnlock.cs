/*
 * Locks and unlocks items by int id and reports whether one is unlocked.
 */
namespace QuavaVex.Util
{
  public interface ILockUnlock
  {
    void Lock(int id);
    void Unlock(int id);
    bool IsUnlocked(int id);
  }
}
