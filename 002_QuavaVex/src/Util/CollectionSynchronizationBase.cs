/*
 * Exposes a lock object and calls that turn on collection synchronization, using either SyncObject
 * or a lock the caller passes in.
 */
namespace QuavaVex.Util
{
  public interface CollectionSynchronizationBase
  {
    object SyncObject { get; }
    void AutoEnableCollectionSynchronization(bool blocking = false);
    void AutoEnableCollectionSynchronization(object toLock, bool blocking = false);
    bool ClearIfNeeded();
  }
}
