/*
 * Carries one drag of mail items: the folder they come from and a copy of the selected mails.
 */
using QuavaVex.MailInterfaces;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.Models.DropData
{
    public class DraggedEmail
    {
        public DraggedEmail(MailFolderBase currentFolder, IEnumerable<IMailInfo> selectedMails)
        {
            SourceFolder = currentFolder;
            // The list constructor reads the sequence once, so later changes to the caller's
            // selection do not show here.
            SelectedEMail = new List<IMailInfo>(selectedMails);
        }

        public MailFolderBase SourceFolder { get; private set; }

        public IEnumerable<IMailInfo> SelectedEMail { get; private set; }

        public bool IsValid => SourceFolder != null && SelectedEMail.Any();
    }
}
