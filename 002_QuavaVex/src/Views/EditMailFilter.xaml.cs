/*
 * Dialog for editing a mail filter of up to six terms, where term rows two to six are made visible
 * one at a time by their + buttons. The constructor gives the view model a way to close the
 * window. When the window loads, it also makes visible any row whose term already has text. Each +
 * button reveals the next row once and selects that row's first source.
 */
using Microsoft.Practices.Prism.Mvvm;
using System;
using System.Windows;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for EditMailFilter.xaml
    /// </summary>
    public partial class EditMailFilter : Window, IView
    {
        public EditMailFilter()
        {
            // Model is dereferenced right after this call, so DataContext must already be an
            // EditMailFilterViewModel by then.
            InitializeComponent();

            Model.CloseAction = new Action(this.Close);
            // Deferred to Loaded so that term text set on the model after construction, but before
            // the window is shown, is still read.
            Loaded += (sender, e) => ShowFilledRows();
        }

        /// <summary>
        /// A filter opened for editing (SetContext runs before the window shows) gets the rows of
        /// its terms shown, as the + buttons would show them.
        /// </summary>
        private void ShowFilledRows()
        {
            // Each tuple holds a term's text, the + button that reveals its row, and the row's
            // source combo and text box. Term N is revealed by button N−1.
            var rows = new[]
            {
                Tuple.Create(Model.Filter2Text, Add1Button, Filter2SourceCombo, Filter2TextBox),
                Tuple.Create(Model.Filter3Text, Add2Button, Filter3SourceCombo, Filter3TextBox),
                Tuple.Create(Model.Filter4Text, Add3Button, Filter4SourceCombo, Filter4TextBox),
                Tuple.Create(Model.Filter5Text, Add4Button, Filter5SourceCombo, Filter5TextBox),
                Tuple.Create(Model.Filter6Text, Add5Button, Filter6SourceCombo, Filter6TextBox)
            };
            foreach (var row in rows)
            {
                // A null or empty term leaves its row untouched. Unlike the click handlers, this
                // path does not reset SelectedIndex, so the source already chosen for a filled
                // term is kept.
                if (!string.IsNullOrEmpty(row.Item1))
                {
                    row.Item2.IsEnabled = false;
                    row.Item3.Visibility = Visibility.Visible;
                    row.Item4.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Null when DataContext is not an EditMailFilterViewModel.
        /// </summary>
        private ViewModels.EditMailFilterViewModel Model
        {
            get { return this.DataContext as ViewModels.EditMailFilterViewModel; }
        }

        private void Add_1_Button_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button means each row can be added only once. Selecting index 0 gives
            // the new row a default source.
            Add1Button.IsEnabled = false;

            Filter2SourceCombo.Visibility = Visibility.Visible;
            Filter2TextBox.Visibility = Visibility.Visible;

            Filter2SourceCombo.SelectedIndex = 0;
        }

        private void Add_2_Button_Click(object sender, RoutedEventArgs e)
        {
            Add2Button.IsEnabled = false;

            Filter3SourceCombo.Visibility = Visibility.Visible;
            Filter3TextBox.Visibility = Visibility.Visible;

            Filter3SourceCombo.SelectedIndex = 0;
        }

        private void Add_3_Button_Click(object sender, RoutedEventArgs e)
        {
            Add3Button.IsEnabled = false;

            Filter4SourceCombo.Visibility = Visibility.Visible;
            Filter4TextBox.Visibility = Visibility.Visible;

            Filter4SourceCombo.SelectedIndex = 0;
        }

        private void Add_4_Button_Click(object sender, RoutedEventArgs e)
        {
            Add4Button.IsEnabled = false;

            Filter5SourceCombo.Visibility = Visibility.Visible;
            Filter5TextBox.Visibility = Visibility.Visible;

            Filter5SourceCombo.SelectedIndex = 0;
        }

        private void Add_5_Button_Click(object sender, RoutedEventArgs e)
        {
            Add5Button.IsEnabled = false;

            Filter6SourceCombo.Visibility = Visibility.Visible;
            Filter6TextBox.Visibility = Visibility.Visible;

            Filter6SourceCombo.SelectedIndex = 0;
        }

        private void Button_Cancel(object sender, RoutedEventArgs e)
        {
            // Closes the window directly, with no call to the view model.
            this.Close();
        }
    }
}
