// In-house control library (absent from the tree): a text box whose typed filter drives a suggestion popup.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LanravexExtendedControls
{
    /// <summary>Returns the part of the text the suggestions are for; startIndex is where that part begins, or -1 for the whole text.</summary>
    public delegate string ExtractFilterHandler(string text, int caretIndex, out int startIndex);

    public class ExtendedAutoCompleteBox : TextBox
    {
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(ExtendedAutoCompleteBox), new FrameworkPropertyMetadata(string.Empty));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ExtendedAutoCompleteBox),
                new PropertyMetadata(null, (d, e) => ((ExtendedAutoCompleteBox)d)._list.ItemsSource = e.NewValue as IEnumerable));

        private readonly ListBox _list = new ListBox { Focusable = false, MaxHeight = 200 };
        private readonly Popup _popup;
        private int _filterStart = -1;
        private bool _committing;

        public ExtendedAutoCompleteBox()
        {
            _popup = new Popup { Child = _list, PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
            _list.Items.Filter = item => !string.IsNullOrEmpty(SearchText) && item != null &&
                                         item.ToString().IndexOf(SearchText, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
            ((INotifyCollectionChanged)_list.Items).CollectionChanged += (s, e) => UpdatePopup();
            _list.ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(FocusableProperty, false) } };
            _list.PreviewMouseLeftButtonUp += (s, e) => Commit();
        }

        public ExtractFilterHandler ExtractFilter { get; set; }

        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public void SelectText(int start, int length)
        {
            Select(start, length);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            _filterStart = -1;
            string filter = ExtractFilter != null ? ExtractFilter(Text, CaretIndex, out _filterStart) : Text;
            SetCurrentValue(SearchTextProperty, filter);
            _list.Items.Refresh();
            UpdatePopup();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (_popup.IsOpen)
            {
                switch (e.Key)
                {
                    case Key.Down:
                        _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
                        e.Handled = true;
                        break;
                    case Key.Up:
                        _list.SelectedIndex = _list.SelectedIndex <= 0 ? _list.Items.Count - 1 : _list.SelectedIndex - 1;
                        e.Handled = true;
                        break;
                    case Key.Enter:
                    case Key.Tab:
                        e.Handled = Commit();
                        break;
                    case Key.Escape:
                        _popup.IsOpen = false;
                        e.Handled = true;
                        break;
                }
                if (_list.SelectedItem != null)
                {
                    _list.ScrollIntoView(_list.SelectedItem);
                }
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            _popup.IsOpen = false;
        }

        private void UpdatePopup()
        {
            _popup.IsOpen = !_committing && IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchText) && !_list.Items.IsEmpty;
        }

        /// <summary>Replaces the filter part of the text with the highlighted suggestion.</summary>
        private bool Commit()
        {
            var item = _list.SelectedItem;
            _popup.IsOpen = false;
            if (item == null)
            {
                return false;
            }
            string head = _filterStart > 0 && _filterStart <= Text.Length ? Text.Substring(0, _filterStart) : string.Empty;
            _committing = true;
            Text = head + item;
            _committing = false;
            CaretIndex = Text.Length;
            Focus();
            return true;
        }
    }
}
