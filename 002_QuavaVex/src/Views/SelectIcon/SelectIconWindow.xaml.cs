/*
 * Opens the icon selection window with its own view model and puts keyboard focus in the search
 * box as soon as the window is built.
 */
using QuavaVex.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views.SelectIcon
{
    /// <summary>
    /// Interaction logic for SelectIconWindow.xaml
    /// </summary>
    public partial class SelectIconWindow : WindowWithPosition
    {
        public SelectIconWindow()
        {
            InitializeComponent();
            DataContext = new SelectIconViewModel();
            // Focus is requested right after InitializeComponent, once the named search control
            // exists.
            SearchForIcon.TxtSearch.Focus();
        }


        private void FavIconDownloadFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // A favicon that fails to download is replaced by the default icon.
            (DataContext as SelectIconViewModel)?.ImageDownloadFailedCommand.Execute((sender as FrameworkElement)?.DataContext as Models.SelectIcon.IconAsset);
        }
    }
}
