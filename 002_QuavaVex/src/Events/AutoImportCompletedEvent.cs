using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Models;

namespace QuavaVex.Events
{
    /// <summary>
    /// Fires when the SearchMail import is completed.
    /// </summary>
    public class MailImportCompleted : PubSubEvent<object>
    {
    }
    public class AutoImportCompleted : PubSubEvent<ToImport>
    {
    }
}
