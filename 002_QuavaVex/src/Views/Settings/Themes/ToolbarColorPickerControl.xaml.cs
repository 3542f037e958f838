/*
 * Hosts the toolbar colour picker with its own view model and, once the control is shown, brings
 * the currently selected colour tile into view.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaVex.ViewModels.Themes;

namespace QuavaVex.Views.Settings.Themes
{
    /// <summary>
    /// Interaction logic for ToolbarColorPickerControl.xaml
    /// </summary>
    public partial class ToolbarColorPickerControl : UserControl
    {
        public ToolbarColorPickerControl()
        {
            InitializeComponent();
            DataContext = new ToolbarColorPickerViewModel();
            Loaded += ToolbarColorPickerControl_Loaded;
        }

        /// <summary>
        /// Scrolling waits for Loaded so the list exists on screen; when nothing is selected, the
        /// list is left as it is.
        /// </summary>
        private void ToolbarColorPickerControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (colorTileListView.SelectedItem != null)
            {
                colorTileListView.ScrollIntoView(colorTileListView.SelectedItem);
            }
        }
    }
}
