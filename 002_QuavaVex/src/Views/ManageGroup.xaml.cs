// Editor for an address-book group or category; WindowManager hands the ManageGroupParameters to the view model.
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class ManageGroup
    {
        public ManageGroup()
        {
            InitializeComponent();
            DataContext = new ManageGroupViewModel { CloseAction = Close };
        }
    }
}
