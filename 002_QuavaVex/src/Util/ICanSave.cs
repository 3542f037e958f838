/*
 * Save and Save As commands, with CanSave telling callers whether saving is available.
 */
namespace QuavaVex.Util
{
  public interface ICanSave
  {
    void Save();
    void SaveAs();
    bool CanSave { get; }
  }
}
