/*
 * Shows local desktop files through a LocalFilesDesktopViewModel created with false as its only
 * argument, and exposes a DisplayList dependency property that callers can bind.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaVex.ViewModels;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views.Settings.General
{
    /// <summary>
    /// Interaction logic for LocalFiles.xaml
    /// </summary>
    public partial class LocalFiles : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Typed as object with a null default, so it accepts any bound value and stays null until
        /// one is set.
        /// </summary>
        public static readonly DependencyProperty DisplayListProperty =
            DependencyProperty.Register("DisplayList", typeof(object), typeof(LocalFiles),
            new PropertyMetadata(null));

        public object DisplayList
        {
            set { SetValue(DisplayListProperty, value); }
            get { return GetValue(DisplayListProperty); }
        }

        public LocalFiles()
        {
            InitializeComponent();
            this.DataContext = new LocalFilesDesktopViewModel(false);
        }
    }
}
