// Dialog that browses to a typed keyword.
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class KeywordDialog
    {
        public KeywordDialog()
        {
            InitializeComponent();
            DataContext = new KeywordDialogViewModel { CloseWindowAction = Close };
        }
    }
}
