/*
 * Packages a mail folder and a rename flag as a command that is its own context object.
 */
using QuavaVex.MailInterfaces;
using QuavaVex.Util;
using QuavaVex.Util.Commands;

namespace QuavaVex.ViewModels
{
    public class MailFolderActionCommand : CommandData, IMailFolderActionParameters
    {
        public MailFolderActionCommand(MailFolderBase folder, bool rename = false)
        {
            this.Folder = folder;
            this.Rename = rename;
            // The command name is createFolder whether or not rename is set.
            this.command = "createFolder";
            this.ContextObject = this;
        }

        public MailFolderBase Folder {get;private set;}
        public bool Rename {get;private set;}
    }
}
