/*
 * Partial class SelectableTextBlock that registers two dependency properties and wraps each in a
 * CLR property: IsListMode, which defaults to false, and Text, which defaults to an empty string.
 * The constructor loads the layout defined in the XAML half of the class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Controls {
    public partial class SelectableTextBlock {
        public bool IsListMode {
            get { return (bool)GetValue(IsListModeProperty); }
            set { SetValue(IsListModeProperty, value); }
        }
        public static readonly DependencyProperty IsListModeProperty =
            DependencyProperty.Register("IsListMode", typeof(bool), typeof(SelectableTextBlock), new UIPropertyMetadata(false));

        public string Text {
            // The "as" cast returns null instead of throwing when the stored value is not a
            // string.
            get { return GetValue(TextProperty) as string; }
            set { SetValue(TextProperty, value); }
        }
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(SelectableTextBlock), new UIPropertyMetadata(""));

        public SelectableTextBlock() {
            InitializeComponent();
        }
    }
}
