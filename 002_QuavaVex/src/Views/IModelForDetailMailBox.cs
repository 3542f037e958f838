/*
 * Selected mail folder and folder list visibility for a mailbox detail view.
 */
using QuavaVex.MailInterfaces;

namespace QuavaVex.Views
{
  public interface IModelForDetailMailBox
  {
    MailFolderBase SelectedFolder { get; set; }
    bool FolderListVisible {get;set;}
  }
}
