/*
 * Backs a quick-access list of the ten newest inbox messages and a command that opens one. The
 * constructor finds the inbox in the shared email model and loads its mail once. Opening a message
 * may first store it in the user database, then passes an openMail command to the global command
 * handler without the navigation panel.
 */
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using QuavaVex.Jws;

namespace QuavaVex.ViewModels
{
    public class MailQapViewModel : BindableBase
    {
        public MailQapViewModel()
        {
            this.OpenMailCommand = new DelegateCommand<IMailInfo>(this.OpenMail);
            // Falls back to the literal path Inbox when no folder has the Inbox type or its path
            // is blank.
            var inbox = EmailModel.Instance.AllMailFolders.FirstOrDefault(f => f.Type == MailFolderType.Inbox);
            string inboxPath = string.Empty;
            if (inbox != null)
                inboxPath = inbox.Path;
            if (string.IsNullOrWhiteSpace(inboxPath))
                inboxPath = "Inbox";
            this.MailList = new ObservableCollection<IMailInfo>(EmailModel.Instance.GetMostRecentMail(inboxPath, true, 10));
        }

        private void OpenMail(IMailInfo mail)
        {
            if (mail != null)
            {
                // Without the Jws API, an EmailRow is marked temporary and written to the user
                // database before opening; other IMailInfo types skip this.
                if (!JwsSupport.UseJwsApi())
                {
                    var emailRow = mail as EmailRow;
                    if (emailRow != null)
                    {
                        emailRow.MakeTemp();
                        using (Models.Database.UserDbContext db = Models.Database.Instance.OpenUserContext(null, true))
                        {
                            EmailRow.InsertOrReplace(emailRow, db);
                        }
                    }
                }
                CommandHandler.Instance.HandleCommand(new CommandData("openMail"), new OpenMailParameters()
                {
                    CurrentFolder = EmailModel.Instance.AllMailFolders.FirstOrDefault(f => f.Type == Enums.MailFolderType.Inbox),
                    Folders = EmailModel.Instance.AllMailFolders,
                    MailHeader = mail,
                    ShowNavigationPanel = false,
                });
            }
        }

        public ObservableCollection<IMailInfo> MailList { get; private set; }
        public ICommand OpenMailCommand { get; private set; }
    }
}
