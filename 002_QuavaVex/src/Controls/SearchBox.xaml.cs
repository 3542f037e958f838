/*
 * Wraps a text box in a reusable search control. SearchText binds two-way and sends every change
 * to its source, SearchHint holds hint text, and SearchStart exposes a bubbling routed event for
 * listeners. Clear_Executed empties the inner box and gives it focus again, and Always_CanExecute
 * keeps that command enabled at all times.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace QuavaVex.Controls
{
    /// <summary>
    ///     A custom box for searches
    /// </summary>
    public partial class SearchBox
    {

        /// <summary>
        /// Bubble routing lets a handler on any ancestor element receive SearchStart without
        /// subscribing to this control directly.
        /// </summary>
        public static readonly RoutedEvent SearchStartEvent = EventManager.RegisterRoutedEvent(
            "SearchStartEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchBox));

        /// <summary>
        /// Two-way binding needs no explicit Mode in markup, and the PropertyChanged trigger
        /// updates the bound source on every change.
        /// </summary>
        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchBox),
            new FrameworkPropertyMetadata { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});

        public static readonly DependencyProperty SearchHintProperty =
            DependencyProperty.Register("SearchHint", typeof(string), typeof(SearchBox));

        #region Properties and Events

        public event RoutedEventHandler SearchStart
        {
            add { AddHandler(SearchStartEvent, value); }
            remove { RemoveHandler(SearchStartEvent, value); }
        }

        public string SearchText
        {
            get { return GetValue(SearchTextProperty) as string; }
            set { SetValue(SearchTextProperty, value); }
        }

        public string SearchHint
        {
            get { return GetValue(SearchHintProperty) as string; }
            set { SetValue(SearchHintProperty, value); }
        }

        #endregion

        public SearchBox()
        {
            InitializeComponent();
        }

        public void Always_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void Clear_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            TxtSearch.Text = "";
            // Focus goes back to the box so the user can type a new search right after clearing.
            TxtSearch.Focus();
        }
    }
}
