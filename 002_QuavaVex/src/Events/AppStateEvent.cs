/*
 * Prism event whose payload is an App.ApplicationState value.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace QuavaVex.Events
{
    public class AppStateEvent : PubSubEvent<App.ApplicationState>
    {

    }
}
