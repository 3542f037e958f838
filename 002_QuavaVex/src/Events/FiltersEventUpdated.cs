/*
 * Prism event whose payload is the updated SavedSearch.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Models.AddressBook.alvavik;
using System.Runtime.Caching;

namespace QuavaVex.Events
{
    public class FiltersEventUpdated : PubSubEvent<SavedSearch>
    {
    }
}
