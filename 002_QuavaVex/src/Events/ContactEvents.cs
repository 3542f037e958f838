using QuavaVex.Enums;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;

namespace QuavaVex.Events
{
    public class ContactsTypeaheadChangedEvent : PubSubEvent<int> { }

    public class ContactsUpdated : PubSubEvent<List<string>> { }

    public class DistributionListUpdated : PubSubEvent<string> { }

    public class ContactCategoryAdded : PubSubEvent<string> { }

    public class ContactDeleteConfirmed : PubSubEvent<ContactDeletionMode> { }
}
