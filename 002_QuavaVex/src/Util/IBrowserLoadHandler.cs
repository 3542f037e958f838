namespace QuavaVex.Util
{
  /// <summary>
  /// interface for objects which are interested in Browser control
  /// Load Events.
  /// </summary>
  public interface IBrowserLoadHandler
  {
    void OnFrameLoadStart(bool isMainFrame, string url);
  }
}
