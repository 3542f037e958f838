using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    /// <summary>
    /// Fires after search for drafts completed. 
    /// Vars: foundAnyDraftMessages --  indicates whether at least one draft message found.
    /// Receivers should decide, if that is sufficient for them, or they need to go to the drafs mailbox and examine name.
    /// </summary>
    public class DraftsFound : PubSubEvent<int>
    {
    }
}
