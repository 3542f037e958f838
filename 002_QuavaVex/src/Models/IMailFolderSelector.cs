/*
 * Lets a caller ask the implementer to select a mail folder by its type.
 */
using QuavaVex.Enums;
namespace QuavaVex.Models
{
  public interface IMailFolderSelector
  {
    void Select(MailFolderType folderType);
  }
}
