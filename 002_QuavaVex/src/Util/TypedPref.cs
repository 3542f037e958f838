/*
 * Resettable preference that also gets and sets a value of type TEntity.
 */
namespace QuavaVex.Util
{
  public interface TypedPref<TEntity> : ResetablePref
  {
    void Set(TEntity value);
    TEntity Get();
  }
}
