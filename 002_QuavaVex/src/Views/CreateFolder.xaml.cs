// Dialog that creates or renames a mail folder; WindowManager hands the folder to the view model.
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class CreateFolder
    {
        public CreateFolder()
        {
            InitializeComponent();
            DataContext = new CreateFolderViewModel { CloseViewAction = Close };
        }
    }
}
