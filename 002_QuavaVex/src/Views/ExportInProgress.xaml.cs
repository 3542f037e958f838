// Progress and result of a mail export or import; WindowManager hands the ExportInfo to the view model.
using System.Windows;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class ExportInProgress
    {
        public ExportInProgress()
        {
            InitializeComponent();
            DataContext = new ExportInProgressViewModel();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
