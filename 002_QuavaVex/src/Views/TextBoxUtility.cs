/*
 * An attached property that makes a TextBox scroll to its end whenever its text changes. Setting
 * it to true adds one shared static TextChanged handler, and setting it to false removes it; on
 * any other element type the setting does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuavaVex.Views
{
    public class TextBoxUtility
    {
        /// <summary>
        /// The owner type given is TextBox, not this class; the default of false means no handler
        /// until it is set to true.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToBottomProperty =
            DependencyProperty.RegisterAttached(
                "AutoScrollToBottom", typeof (bool), typeof (TextBox),
                new PropertyMetadata(false, OnAutoScrollToBottomChanged));

        public static bool GetAutoScrollToBottom(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollToBottomProperty);
        }

        public static void SetAutoScrollToBottom(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollToBottomProperty, value);
        }

        private static void OnAutoScrollToBottomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            if (textBox != null)
            {
                if (GetAutoScrollToBottom(textBox))
                {
                    // WPF runs the change callback only when the value actually changes, so
                    // setting true twice adds the handler once.
                    textBox.TextChanged += textBox_TextChanged;
                }
                else
                {
                    textBox.TextChanged -= textBox_TextChanged;
                }
            }
        }

        private static void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb != null)
            {
                tb.ScrollToEnd();
            }
        }
    }
}
