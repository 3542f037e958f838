using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Settings;
using QuavaVex.Models.AddressBook.alvavik;
using System.Runtime.Caching;
using QuavaVex.RecentEmails;

namespace QuavaVex.Events
{
    public class FiltersEventUpdated : PubSubEvent<SavedSearch>
    {
    }
}
