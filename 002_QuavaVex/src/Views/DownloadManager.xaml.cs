// The download manager window over DownloadManagerViewModel (not the Models.FileDownloads.DownloadManager service).
using System;
using System.Windows.Controls;
using QuavaVex.Models.FileDownloads;
using QuavaVex.ViewModels;

namespace QuavaVex.Views
{
    public partial class DownloadManager : WindowWithPosition
    {
        public DownloadManager()
        {
            InitializeComponent();
            DataContext = new DownloadManagerViewModel();
            // The XAML compiler attaches no handler named on an element of this assembly's own types.
            Activated += Window_Activated;
            Deactivated += Window_Deactivated;
            Closed += Window_Closed;
        }

        private DownloadManagerViewModel Model => DataContext as DownloadManagerViewModel;

        private void DownloadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (CombinedDownload item in e.RemovedItems)
            {
                Model.SelectedItems.Remove(item);
            }
            foreach (CombinedDownload item in e.AddedItems)
            {
                Model.SelectedItems.Add(item);
            }
        }

        private void Window_Activated(object sender, EventArgs e) => Model?.OnActivatedChanged(true);

        private void Window_Deactivated(object sender, EventArgs e) => Model?.OnActivatedChanged(false);

        private void Window_Closed(object sender, EventArgs e)
        {
            Model?.CloseCommand.Execute(null);
            Model?.Dispose();
        }
    }
}
