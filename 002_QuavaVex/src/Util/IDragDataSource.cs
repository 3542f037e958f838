using System.Windows;

namespace QuavaVex.Util
{
  /// <summary>
  /// Used for MDI-aware drag and drops. Only implement this interface if you are sure your
  /// object can be dragged from a window which may be closed at the time of the drop.
  /// </summary>
  public interface IDragDataSource
  {
    DataObject GetDragData(string Id);
  }
}
