/*
 * Edits named preferences held in the shared PrefCache, using the preference set chosen by the
 * Global checkbox for every read, write and delete. The combo box lists that set's names. Picking
 * a name loads its value into the text box. Save writes the text back, or deletes the preference
 * when the text is blank. Add creates a name with an empty value. Changing Global reloads the list
 * from the other set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for EditPreference.xaml
    /// </summary>
    public partial class EditPreference : Window
    {
        /// <summary>
        /// Set only at the end of the constructor. Global_Click checks it and refreshes the list
        /// only after that point.
        /// </summary>
        private bool _initializationDone;
        public EditPreference()
        {
            this.InitializeComponent();
            this.UpdateComboBox();
            _initializationDone = true;
        }

        public void UpdateComboBox()
        {
            this.PrefsComboBox.ItemsSource = PrefCache.Instance.GetAllPrefNames(this.Global.IsChecked.Value);
        }

        /// <summary>
        /// A blank name does nothing, and a blank value deletes the preference. Otherwise the text
        /// is stored first as a string, then stored again under the same name as a long or a double
        /// when it parses as one. For example, "42" is stored as a string and then as long 42.
        /// "3.5" is stored as a string and then as double 3.5. "abc" is stored only as a string.
        /// </summary>
        private void SetPref(string nameOfPref)
        {
            if (false == string.IsNullOrWhiteSpace(nameOfPref))
            {
                if (false == string.IsNullOrWhiteSpace(this.PrefValue.Text))
                {
                    QuavaVex.Models.PrefCache.Instance.SetPref(nameOfPref, this.PrefValue.Text, this.Global.IsChecked.Value);
                    // The string value is already written before this block, so a failed typed
                    // write still leaves the string in place.
                    try
                    {
                        double d;
                        long l;
                        // Long is tried first, so whole numbers such as "42" are stored as
                        // integers, not as 42.0.
                        if (long.TryParse(this.PrefValue.Text, out l))
                        {
                            PrefCache.Instance.SetPref(nameOfPref, l, this.Global.IsChecked.Value);
                        }
                        else if (double.TryParse(this.PrefValue.Text, out d))
                        {
                            PrefCache.Instance.SetPref(nameOfPref, d, this.Global.IsChecked.Value);
                        }
                    }
                    catch (Exception)
                    {
                        // no problema
                    }
                }
                else
                {
                    QuavaVex.Models.PrefCache.Instance.DeletePref(nameOfPref, this.Global.IsChecked.Value);
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void Value_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Return only moves focus to the value box and saves nothing.
        /// </summary>
        private void Name_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                this.PrefValue.Focus();
            }
        }

        private void Value_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void Window_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Activate();
        }

        private void PrefsCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string prefName = (sender as ComboBox).SelectedItem as string;
            // A null default means a name with no value clears the text box instead of showing
            // stale text.
            object val = PrefCache.Instance.GetPrefUntyped(prefName, (object)null, this.Global.IsChecked.Value);
            if (null != val)
            {
                this.PrefValue.Text = val.ToString();
            }
            else
            {
                this.PrefValue.Text = "";
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The new name gets an empty string value so it appears in the refreshed list.
            string newPref = DialogHandler.ShowPromptDialog("Add New Preference", "Enter the new name", "Add Pref");
            if (false == string.IsNullOrWhiteSpace(newPref))
            {
                PrefCache.Instance.SetPref(newPref, "", this.Global.IsChecked.Value);
                this.UpdateComboBox();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // This reads the combo box's text, not its selected item.
            string nameOfPref = this.PrefsComboBox.Text;
            SetPref(nameOfPref);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            string nameOfPref = this.PrefsComboBox.Text;
            // Deletion happens only after the user answers Yes. The list is then rebuilt so the
            // removed name disappears.
            if (MessageBoxResult.Yes == MessageBox.Show("Are you sure you want to delete " + nameOfPref, "Confirm Delete", MessageBoxButton.YesNo))
            {
                PrefCache.Instance.DeletePref(nameOfPref, this.Global.IsChecked.Value);
                this.UpdateComboBox();
            }
        }

        private void Global_Click(object sender, RoutedEventArgs e)
        {
            if (_initializationDone)
            {
                this.UpdateComboBox();
            }
        }
    }
}
