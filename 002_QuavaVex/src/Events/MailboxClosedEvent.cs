using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    /// <summary>
    /// Event used to notify subscribers when the mailbox is closed.
    /// </summary>
    public class MailboxClosedEvent : PubSubEvent<object>
    {
    }
}
