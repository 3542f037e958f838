/*
 * A small dialog that edits a toolbar item's label: the caller passes the item in and the text box
 * shows its label. Save, from the button or the Enter key, writes the new label back, marks the
 * item as custom, stores it through ToolbarItemModel and closes the window. On load, the window
 * moves so its top edge is centered under the mouse pointer.
 */
using QuavaVex.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for CarouselEdit.xaml
    /// </summary>
    public partial class CarouselEdit : Window
    {
        private ToolbarItemData itemData;

        public CarouselEdit()
        {
            // Owned by the main window, so it stays above it.
            this.Owner = Application.Current.MainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the passed item so Save can change it later. A null item leaves the text box
        /// empty.
        /// </summary>
        public void SetItemData(ref ToolbarItemData input)
        {
            itemData = input;
            if (itemData != null)
            {
                LabelText.Text = itemData.Label;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void Save()
        {
            itemData.Label = LabelText.Text;
            itemData.Source = (int)ToolbarItemData.ItemSources.Custom;
            ToolbarItemModel.StoreItem(itemData, true, null, false);
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Move this control to where mouse is
            var mousePosition = System.Windows.Forms.Control.MousePosition;
            // MousePosition is in device pixels, and TransformFromDevice converts it to WPF units.
            // For example, (300, 200) at 150% scaling becomes (200, 133.3), and with Width 300 the
            // window gets Left 50 and Top 133.3.
            var transformer = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            var mousePos = new Point(mousePosition.X, mousePosition.Y);
            var mouseTransformed = transformer.Transform(mousePos);

            Left = mouseTransformed.X - Width / 2;
            Top = mouseTransformed.Y;
        }

        private void LabelText_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Save();
                // Enter is acted on at key up, after the text box has received the key press.
                e.Handled = true;
            }
        }
    }
}
