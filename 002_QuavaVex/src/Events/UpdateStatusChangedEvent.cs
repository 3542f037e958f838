/*
 * Prism event carrying an UpdateHandler.UpdateStatus value to subscribers.
 */
using static QuavaVex.Util.UpdateHandler;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class UpdateStatusChangedEvent : PubSubEvent<UpdateStatus>
    {
    }
}
