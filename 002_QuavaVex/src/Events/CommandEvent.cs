using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class CommandEvent : PubSubEvent<string> { }

    public class NavigationStatesChangedEvent : PubSubEvent<NavigationStates> { }
}
