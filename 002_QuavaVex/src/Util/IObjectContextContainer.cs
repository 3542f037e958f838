/*
 * Hands the implementer an object as its context.
 */
namespace QuavaVex.Util
{
  public interface IObjectContextContainer
  {
    void SetContext( object context);
  }

}
