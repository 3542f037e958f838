/*
 * Prism pub-sub event that carries one string payload to its subscribers.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using System.Data.Linq;
using QuavaVex.Models;

namespace QuavaVex.Events
{
  public class ContactUpdated : PubSubEvent<string> { }
}
