/*
 * Supplies a string id and a ShallowCopy call that takes another object.
 */
namespace QuavaVex.Util
{
  public interface IUniqueIdAndShallowCopyable
  {
    string GetUniqueId();
    void ShallowCopy(object other);
  }
}
