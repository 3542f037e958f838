// Notice shown while a legacy mail/favorites import runs; it closes when the import publishes MailImportCompleted.
using Microsoft.Practices.Prism.PubSubEvents;
using QuavaVex.Events;
using QuavaVex.Util;

namespace QuavaVex.Views
{
    public partial class ImportInProgress
    {
        public ImportInProgress()
        {
            InitializeComponent();
            var completed = GlobalEventHandler.Instance.GetEvent<MailImportCompleted>();
            var token = completed.Subscribe(x => Close(), ThreadOption.UIThread, true);
            Closed += (sender, e) => completed.Unsubscribe(token);
        }
    }
}
