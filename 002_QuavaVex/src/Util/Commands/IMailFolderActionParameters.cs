/*
 * Parameters for a mail folder action: the target folder and whether the action renames it.
 */
using QuavaVex.MailInterfaces;

namespace QuavaVex.Util.Commands
{
  public interface IMailFolderActionParameters {
    MailFolderBase Folder { get; }
    bool Rename { get; }
  }
}
