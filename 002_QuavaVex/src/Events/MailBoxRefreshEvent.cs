using QuavaVex.MailInterfaces;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class MailBoxRefreshEventArgs
    {
        public string Folder { get; set; }
        public bool Refreshing { get; set; }
        public string Message { get; set; }
    }

    public class MailBoxRefreshEvent : PubSubEvent<MailBoxRefreshEventArgs> { }

    public class FolderSelectionChangedEvent : PubSubEvent<MailFolderBase> { }

    public class UserSelectedEventArgs
    {
        public string UserName { get; set; }
        public bool IsExisting { get; set; }
    }

    public class UserSelected : PubSubEvent<UserSelectedEventArgs> { }
}
