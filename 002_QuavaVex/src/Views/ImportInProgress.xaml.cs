// Notice shown while a legacy mail/favorites import runs.
namespace QuavaVex.Views
{
    public partial class ImportInProgress
    {
        public ImportInProgress()
        {
            InitializeComponent();
        }
    }
}
