/*
 * The editable URL bar: a combo box over the browsing history whose drop-down lists the entries
 * that contain the typed text.
 */
using System;
using System.Windows.Controls;
using QuavaVex.Models;

namespace QuavaVex.Controls
{
    public class AutoCompleteUrlBar : ComboBox
    {
        private TextBox _editBox;

        public AutoCompleteUrlBar()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
            StaysOpenOnEdit = true;
            Items.Filter = Matches;
        }

        public override void OnApplyTemplate()
        {
            if (_editBox != null)
            {
                _editBox.TextChanged -= EditBox_TextChanged;
            }
            base.OnApplyTemplate();
            _editBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
            if (_editBox != null)
            {
                _editBox.TextChanged += EditBox_TextChanged;
            }
        }

        private bool Matches(object item)
        {
            var typed = _editBox?.Text;
            if (string.IsNullOrEmpty(typed) || SelectedItem != null)
            {
                return true;
            }
            var text = (item as HistoryData)?.Url ?? item?.ToString();
            return text != null && text.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Typing (not picking an entry) re-filters the history and opens the list while anything matches.</summary>
        private void EditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_editBox.IsKeyboardFocusWithin || SelectedItem != null && Equals(Text, _editBox.Text) && !IsDropDownOpen)
            {
                return;
            }
            Items.Refresh();
            IsDropDownOpen = !Items.IsEmpty && !string.IsNullOrEmpty(_editBox.Text);
        }
    }
}
