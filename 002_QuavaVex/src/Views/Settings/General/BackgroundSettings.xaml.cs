/*
 * Hosts background settings with its own view model, wires the Delete key to the file grid's
 * remove command, and tells the view model whether the settings grid is visible.
 */
using QuavaVex.Controls;
using QuavaVex.Models;
using QuavaVex.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Views.Settings.General
{
    /// <summary>
    /// Interaction logic for BackgroundSettings.xaml
    /// </summary>
    public partial class BackgroundSettings : UserControl
    {
        public BackgroundSettings()
        {
            InitializeComponent();
            this.DataContext = new BackgroundSettingsViewModel();
        }    
        
        /// <summary>
        /// Rebuilds the key bindings whenever the grid's data context changes. All of this
        /// control's input bindings are cleared first, so a new LocalFilesDesktopViewModel replaces
        /// the old Delete binding rather than adding a second one, and any other data context
        /// leaves Delete unbound.
        /// </summary>
        private void DisplayGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.InputBindings.Clear();
            var viewmodel = DisplayGrid.DataContext as LocalFilesDesktopViewModel;

            if (null != viewmodel)
            {
                // The command parameter follows the grid's SelectedItems one way, so pressing
                // Delete passes whatever is selected at that moment to RemoveItem.
                var binding = new Binding
                {
                    Path = new PropertyPath("SelectedItems"),
                    Mode = BindingMode.OneWay,
                    Source = DisplayGrid
                };

                var keyBinding = new KeyBinding(viewmodel.RemoveItem, Key.Delete, ModifierKeys.None);
                BindingOperations.SetBinding(keyBinding, InputBinding.CommandParameterProperty, binding);
                this.InputBindings.Add(keyBinding);
            }
        }

        /// <summary>
        /// Reports whether the grid is now shown (IsVisible), so leaving the tab reports false.
        /// </summary>
        private void Grid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is BackgroundSettingsViewModel viewmodel)
            {
                viewmodel.UiDisplayed(e.NewValue is bool shown && shown);
            }
        }
    }
}
