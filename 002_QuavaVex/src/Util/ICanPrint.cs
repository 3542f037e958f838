/*
 * Printing commands, with CanPreviewPrint telling callers whether preview is available.
 */
namespace QuavaVex.Util
{
  public interface ICanPrint
  {
    void PrintWindow();
    void PrintPreview();
    bool CanPreviewPrint { get; }
  }
}
