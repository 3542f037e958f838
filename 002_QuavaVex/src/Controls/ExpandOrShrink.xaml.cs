/*
 * Code-behind for a small arrow control whose XAML draws a left and a right arrow filled with the
 * control's Foreground. It exposes a Command and a WindowCollapsed state for a parent view to bind
 * to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Controls
{
    public partial class ExpandOrShrink : UserControl
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ExpandOrShrink));

        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }

        /// <summary>
        /// Stored as bool? and bound two-way by default, with the source updated on every change,
        /// so a plain binding writes the state back.
        /// </summary>
        public static readonly DependencyProperty WindowCollapsedProperty =
            DependencyProperty.Register("WindowCollapsed", typeof(bool?), typeof(ExpandOrShrink), new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        public bool WindowCollapsed
        {
            // Null, which is the unset default, reads as true; only an explicit false reads as
            // expanded.
            get { return (bool?)GetValue(WindowCollapsedProperty) != false; }
            set { SetValue(WindowCollapsedProperty, value); }
        }

        public ExpandOrShrink()
        {
            InitializeComponent();
        }
    }
}
