/*
 * Asks the host to move messages from one folder into a destination folder. Execute checks
 * CanExecute, starts MoveMessagesOnHost, shows a confirmation on success and forwards the result
 * to the optional callback.
 */
using System;
using System.Linq;
using QuavaVex.Jas;
using QuavaVex.MailInterfaces;
using System.Windows;
using QuavaVex.Jas.Parameters;
using QuavaVex.Models;
using QuavaVex.Properties;

namespace QuavaVex.Util.Commands
{
    public class SaveMessageCommand : CommandData
    {
        Action<bool> callback;

        public SaveMessageCommand(MailFolderBase destination, string sourceFolder, Action<bool> callback, params string[] messageIds)
        {
            command = "moveMessage";
            Destination = destination;
            SourceFolder = sourceFolder;
            MessageIds = messageIds;
            this.callback = callback;
        }

        public MailFolderBase Destination { get; private set; }

        public string[] MessageIds { get; private set; }

        public string SourceFolder { get; private set; }

        /// <summary>
        /// True only with a destination that has a path, a non-blank source folder and at least one
        /// non-blank id; blank ids beside a valid one still pass and are sent as given.
        /// </summary>
        public bool CanExecute
        {
            get
            {
                if (Destination != null && !string.IsNullOrWhiteSpace(Destination.Path) &&
                    MessageIds != null && MessageIds.Length > 0 && MessageIds.Any(id => !string.IsNullOrWhiteSpace(id)) &&
                    !string.IsNullOrWhiteSpace(SourceFolder))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as the move is started, not when it succeeds; the outcome arrives
        /// later through the callback, which also runs on failure.
        /// </summary>
        public bool Execute()
        {
            if (CanExecute)
            {
                EmailModel.Instance.MoveMessagesOnHost(Destination.Path, SourceFolder, MessageIds, (success) =>
                {
                    if (success)
                    {
                        DialogHandler.ShowMessage(Resources.Save, string.Format(Resources.MessagesMovedFormatString, Destination.DisplayName), MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    if (callback != null)
                    {
                        callback(success);
                    }
                });
                
                return true;
            }

            return false;
        }
    }
}
