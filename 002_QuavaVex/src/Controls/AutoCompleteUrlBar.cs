/*
 * The editable URL bar: a combo box over the browsing history whose drop-down lists the entries
 * that contain the typed text.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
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
            var text = TextOf(item);
            return text != null && text.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string TextOf(object item) => (item as HistoryData)?.Url ?? item?.ToString();

        /// <summary>Typing (not picking an entry) re-filters the history and opens the list while anything matches.</summary>
        private void EditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_editBox.IsKeyboardFocusWithin || SelectedItem != null && Equals(Text, _editBox.Text) && !IsDropDownOpen)
            {
                return;
            }
            var caret = _editBox.CaretIndex;
            Items.Refresh();
            IsDropDownOpen = !Items.IsEmpty && !string.IsNullOrEmpty(_editBox.Text);
            // Opening the list selects all the text; the next key would replace what was typed.
            _editBox.Select(caret, 0);
        }

        /// <summary>Enter on typed text (not a picked entry) closes the list without taking the key, so the owner's KeyDown still runs.</summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter && IsDropDownOpen && !Equals(Text, TextOf(SelectedItem)))
            {
                IsDropDownOpen = false;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
