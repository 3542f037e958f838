using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    /// <summary>
    /// To be fired when reloading of email data is warranted by user-initiated events.
    /// </summary>
    class EmailReloadEvent : PubSubEvent<ReloadReason.EventKind>
    {
    }
}
