/*
 * Parameter and command objects for mail actions. MailFolderActionCommand and PrintPreviewCommand
 * extend CommandData: each sets the inherited command name and ContextObject, which for folder
 * actions is the command itself and for print preview is the passed parameters. The other two
 * classes are plain data holders.
 */
using QuavaVex.Jas.Parameters;
using QuavaVex.MailInterfaces;
using System.Collections.Generic;

namespace QuavaVex.Util.Commands
{
    public class GetMessageStatusCommandParameter
    {
        public GetMessageStatusCommandParameter(IMailInfo message, IEnumerable<MessageStatus> statuses)
        {
            Message = message;
            Statuses = statuses;
        }

        public IMailInfo Message { get; private set; }

        public IEnumerable<MessageStatus> Statuses { get; private set; }
    }

    public class MailFolderActionCommand : CommandData, IMailFolderActionParameters
    {
        public MailFolderActionCommand(MailFolderBase folder, bool rename = false)
        {
            Folder = folder;
            Rename = rename;
            // The name is createFolder even when rename is true; Rename carries that choice.
            command = "createFolder";
            ContextObject = this;
        }

        public MailFolderBase Folder
        {
            get;
            private set;
        }

        public bool Rename
        {
            get;
            private set;
        }
    }

    public class DownloadConfirmationCommandParameter
    {
        public IEnumerable<string> FilePaths { get; set; }

        public string SessionId { get; set; }

        public bool SaveMail { get; set; }
    }

    public class PrintPreviewCommand : CommandData
    {
        public PrintPreviewCommand(PrintPreviewParameters previewParameters)
        {
            command = "showPrintPreviewDialog";
            ContextObject = previewParameters;
        }
    }
}
