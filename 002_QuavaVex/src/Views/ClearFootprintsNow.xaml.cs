// Dialog that clears the chosen browsing footprints at once.
using System.Windows;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class ClearFootprintsNow
    {
        public ClearFootprintsNow()
        {
            InitializeComponent();
            DataContext = new ClearFootprintsNowViewModel { CloseAction = Close };
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
