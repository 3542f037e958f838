/*
 * Prism event asking subscribers to switch to a mail folder. SwitchFolderParam holds the folder
 * and a SwitchToInboxTab flag, which defaults to false; both are fixed at construction.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class SwitchFolderRequest : PubSubEvent<SwitchFolderParam>
    {
    }

    public class SwitchFolderParam
    {
        public SwitchFolderParam(MailInterfaces.MailFolderBase folder, bool switchToInboxTab = false) 
        {
            SwitchToInboxTab = switchToInboxTab;
            Folder = folder;
        }

        public MailInterfaces.MailFolderBase Folder { get; }
        public bool SwitchToInboxTab { get; }
    }
}
