/*
 * A single Close call for objects that a caller can shut down.
 */
namespace QuavaVex.Util
{
  public interface IClosable
  {
    void Close();
  }
}
