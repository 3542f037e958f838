/*
 * Prism event that passes MessageSavedEventArgs to its subscribers.
 */
using QuavaVex.Models;
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class MessageSavedEvent : PubSubEvent<MessageSavedEventArgs>
    { }

}
