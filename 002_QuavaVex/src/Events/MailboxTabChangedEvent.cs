using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    /// <summary>
    /// Fires when the switch between mail tabs takes place.
    /// Receivers should process if they need to take any important action
    /// (Ex: save pending changes).
    /// Argument is the number of the tab about to be deactivated (range from 0 to TabNumbers)
    /// </summary>
    public class MailboxTabChangedEvent : PubSubEvent<int>
    {
    }
}
