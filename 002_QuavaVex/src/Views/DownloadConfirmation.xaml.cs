// Shows the files of a finished or running download; WindowManager hands the paths to the view model.
using System;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class DownloadConfirmation
    {
        public DownloadConfirmation()
        {
            InitializeComponent();
            DataContext = new DownloadConfirmationViewModel();
        }

        private DownloadConfirmationViewModel Model => DataContext as DownloadConfirmationViewModel;

        private void Window_Activated(object sender, EventArgs e) => Model?.OnActivatedChanged(true);

        private void Window_Deactivated(object sender, EventArgs e) => Model?.OnActivatedChanged(false);

        private void Window_Closed(object sender, EventArgs e) => Model?.Dispose();
    }
}
