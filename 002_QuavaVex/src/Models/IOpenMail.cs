/*
 * Loads a mail into the implementer from one OpenMailParameters bundle.
 */
namespace QuavaVex.Models
{
  public interface IOpenMail
  {
    void LoadMail(OpenMailParameters openMailArgs);
  }
}
