/*
 * Declares what an implementer supplies to a TinyMCE editor: a content-change callback, image
 * browsing, adding embedded images and loading text files.
 */
namespace QuavaVex.Views
{
  public interface ITinyMceInteractionHandler
  {
    void ContentChanged(string content);
    string BrowseImages();
    void AddToEmbeddedImages(string fileName);
    string LoadTextFile();
  }
}
