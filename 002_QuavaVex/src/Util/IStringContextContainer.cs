/*
 * Hands the implementer a string as its context.
 */
namespace QuavaVex.Util
{
  public interface IStringContextContainer
  {
    void SetContext( string context );
  }
}
