/*
 * Prism event whose payload is a list of imported user names.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;

namespace QuavaVex.Events
{
    public class UsernamesImportedEvent : PubSubEvent<List<string>>
    {
    }
}
