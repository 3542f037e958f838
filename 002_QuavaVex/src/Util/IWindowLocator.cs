namespace QuavaVex.Util
{
  /// <summary>
  /// Allows code to find a window object - refer to classes which implement this interface for examples
  /// of how the Id can be used to find a window.
  /// </summary>
  public interface IWindowLocator
  {
    bool IsMatch(object id);
  }
}
