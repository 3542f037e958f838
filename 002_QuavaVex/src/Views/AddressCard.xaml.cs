/*
 * Code-behind for the contact editing window. The constructor gives the view model its close
 * callback, a category combo box turns picking its last entry into the add-category command, and
 * the save button makes sure it has focus.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using QuavaVex.ViewModels;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    public partial class AddressCard : WindowWithPosition, IView
    {
        public AddressCard()
        {
            this.InitializeComponent();
            // The view model must already be the data context here, or this line throws.
            this.Model.CloseAction = Close;
        }

        object IView.DataContext
        {
            get
            {
                return this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        private AddressCardViewModel Model { get { return this.DataContext as AddressCardViewModel; } }

        private void ComboBox_CategorySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // The last item is treated as the add entry. For example, with four items, picking
                // index 3 runs AddCategoryCommand, while indexes 0 to 2 only change the selection.
                if (comboBox.SelectedIndex == comboBox.Items.Count - 1)
                {
                    // The add item is not a category: the previous one stays selected until a new
                    // category is added, so cancelling the dialog saves no "Add New".
                    comboBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;

                    // Selected the add item, so trigger the appropriate command
                    this.Model.AddCategoryCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// This handler only moves focus; it runs no save itself.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Save button has been pressed.
            // If the button isn't already focused then the previously selected combobox takes focus anyway.
            // So it must be explicitly set to focus on the save button.
            if (!this.saveButton.IsFocused)
            {
                this.saveButton.Focus();
            }
        }
    }
}
