/*
 * Code-behind for the tabbed mail settings page, a Prism view whose view model is wired
 * automatically. Tab changes and this page becoming active in its parent both go through
 * FireMetric, which records one view metric per tab after a short wait. Both paths act only while
 * SelectedPageControlName matches this class's name, so a page that isn't shown stays silent.
 * Blocked addresses are uploaded on a worker thread when their box loses focus, and blocked words
 * are turned into an OR query with a warning for short words. Window closing is passed to the view
 * model, and unchecking auto-save clears saved drafts.
 */
using QuavaVex.Data;
using QuavaVex.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuavaVex.Models;
using NLog;
using Task = System.Threading.Tasks.Task;
using DialogHandler = QuavaVex.Util.DialogHandler;
using DesiredTabHandler = QuavaVex.Util.DesiredTabHandler;

namespace QuavaVex.Views
{
    public partial class MailSettingsControl : Microsoft.Practices.Prism.Mvvm.IView
    {
        #region Members

        /// <summary>
        /// Maps between tab indexes and the names given in the constructor; set once there and used
        /// by every tab lookup.
        /// </summary>
        private DesiredTabHandler tabHandler;

        private static Logger _logger = LogManager.GetLogger("MailSettingsControl");

        /// <summary>
        /// Words shorter than this are left out of the blocked-word query and reported in a
        /// warning.
        /// </summary>
        public static readonly int MIN_BLOCKED_WORD_LENGTH = 3;
        /// <summary>
        /// Values set by a binding arrive through DesiredTabChanged, which applies them only while
        /// this page is the selected one.
        /// </summary>
        public static readonly DependencyProperty DesiredTabProperty =
            DependencyProperty.Register("DesiredTab", typeof(string), typeof(MailSettingsControl), new UIPropertyMetadata(null, new PropertyChangedCallback(DesiredTabChanged)));
        public static readonly DependencyProperty SelectedPageControlNameProperty =
            DependencyProperty.Register("SelectedPageControlName", typeof(string), typeof(MailSettingsControl), new UIPropertyMetadata("", SelectedPageControlNameChanged));
        #endregion

        /// <summary>
        /// Time of the last accepted metric; starting at MinValue, the first call always passes the
        /// 50 ms gap check.
        /// </summary>
        private DateTime _lastSentMetric = DateTime.MinValue;

        /// <summary>
        /// Last warning text shown for short blocked words, kept so the same warning isn't shown
        /// twice in a row.
        /// </summary>
        private string _lastIvalidWarning = String.Empty;

        public MailSettingsControl()
        {
            InitializeComponent();

            // The names must follow the order of the TabItems in the XAML, since a selected index
            // is turned into the name at the same position; index 4 gives "spam".
            tabHandler = new DesiredTabHandler(TabControl, new string[] {
                "general",
                "advanced",
                "signature",
                "fontAndText",
                "spam",
                "mailFilters",
                "spell",
                "awayMessage"
            });

            // Sets DataContext to the located view model, which currentWindow_Closing expects to
            // be a MailSettingsControlViewModel.
            Microsoft.Practices.Prism.Mvvm.ViewModelLocationProvider.AutoWireViewModelChanged(this);

            // The task from FireMetric is not awaited, so the selection change doesn't wait for
            // its delay.
            TabControl.SelectionChanged += (sender, e) =>
            {
                FireMetric();
            };

            this.Loaded += UserControl_Loaded;
        }

        #region DesiredTab Dependency Property

        /// <summary>
        /// A binding to DesiredTab sets the value here rather than through the CLR setter, so the
        /// value is applied only when the parent's selected page name equals this class name.
        /// </summary>
        private static void DesiredTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // If me?
            if ((d as MailSettingsControl).SelectedPageControlName == d.GetType().Name)
            {
                (d as MailSettingsControl).tabHandler.DesiredTabChanged(e.NewValue as string);
            }
        }

        [Description("The tab index or name"), Category("Data")]
        public string DesiredTab
        {
            get
            {
                // Reads the live selection rather than the stored dependency value, so it reflects
                // tab clicks too.
                return tabHandler.GetTabName(TabControl.SelectedIndex);
            }
            set
            {
                // Code that sets this property goes straight to the handler, skipping both the
                // page check and the stored dependency value.
                tabHandler.DesiredTabChanged(value);
            }
        }

        #endregion

        #region Fire Metrics

        /// <summary>
        /// Sends at most one metric per 50 ms: the time is stamped before the delay, so a second
        /// call 20 ms after the first is dropped, and the tab name is read only after the 50 ms
        /// wait.
        /// </summary>
        private async Task FireMetric()
        {
            if (TabControl.SelectedIndex > -1)
            {
                if (this.SelectedPageControlName == this.GetType().Name)// Am I the active page?
                {
                    if ((DateTime.UtcNow - _lastSentMetric).TotalMilliseconds > 50)
                    {
                        _lastSentMetric = DateTime.UtcNow;
                        // The problem I have here is that the value isn't set correctly yet.
                        // I can't find a way to hook up to an OnSelectedPageIndexChanged event.
                        // so this Task.Delay lets it settle before sending the metric
                        await Task.Delay(50);   // This delay seems to be reliable...
                        // Tab index 2 becomes "signature", giving the view name
                        // Settings_Mail_signature.
                        var tabName = tabHandler.GetTabName(TabControl.SelectedIndex);
                        var pageView = $"Settings_Mail_{tabName}";
                        Metrics.Instance.TrackView(pageView, null);
                    }
                }
            }
        }

        #endregion

        #region SelectedPageControlName Dependency Property

        private static void SelectedPageControlNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Records a metric when the parent switches to this page, covering the case where the
            // tab index itself does not change.
            if (e.NewValue.ToString() == d.GetType().Name)
            {
                (d as MailSettingsControl)?.FireMetric();
            }
        }

        [Description("The parent container's selected page control name"), Category("Data")]
        public string SelectedPageControlName
        {
            get { return GetValue(SelectedPageControlNameProperty) as string; }
            set { SetValue(SelectedPageControlNameProperty, value); }
        }

        #endregion SelectedPageControlName Dependency Property

        private void BlockedEmailAddresses_LostFocus(object sender, RoutedEventArgs e)
        {
            // The text is read here on the UI thread, because the worker below can't touch the
            // TextBox.
            var currentBlockedAddresses = blockedAddresses.Text;
            var error = String.Empty;
            Task.Run(() =>
            {
                // The upload runs off the UI thread; a non-empty error from it is shown in a
                // dialog.
                MailSettings.Instance.UploadBlockedEmailAddresses(currentBlockedAddresses, out error);
                if (!String.IsNullOrEmpty(error))
                {
                    DialogHandler.ShowLanravexMessage(Properties.Resources.Error, error, null);
                }
            });
        }

        private void BlockedEmailAddresses_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Builds a query of prefix:\"word\" terms joined by OR; with input ab, "spam", eggs and
        /// prefix subject, ab is too short and the output is subject:\"spam\" OR subject:\"eggs\".
        /// It returns true in every case, even after an exception.
        /// </summary>
        private bool FormatBlockedWordsString(out String output, string input, string filterPrefix)
        {
            output = String.Empty;
            try
            {
                List<String> invalidWords = null;
                // Only commas separate words, so a space inside an entry stays part of one word.
                String[] words = input.Split(',');

                System.Text.StringBuilder formattedWords = new System.Text.StringBuilder();
                foreach (String wordInput in words)
                {
                    String word = wordInput.Trim();

                    // Quotes are stripped after trimming, so an entry of only quotes becomes empty
                    // and is skipped.
                    word = word.Replace("\"", "");  // remove quotes

                    if (word.Length == 0)
                    {
                        // Don't add it to the blocked list...
                        continue;
                    }

                    if (word.Length < MIN_BLOCKED_WORD_LENGTH)
                    {
                        if (invalidWords == null)
                        {
                            invalidWords = new List<String>();
                        }
                        invalidWords.Add(word);
                        continue;
                    }

                    if (formattedWords.Length > 0)
                    {
                        formattedWords.Append(" OR ");
                    }
                    // The escaped quote pairs put a backslash before each quote in the output
                    // text.
                    formattedWords.Append(filterPrefix + ":\\\"" + word + "\\\"");
                }

                output = formattedWords.ToString();

                // Warn about the words that were less than the minimum length
                if (invalidWords != null)
                {
                    // The resource text is formatted with the minimum length, then the short words
                    // are appended with comma separators.
                    var invalidWordsMessage = String.Format(QuavaVex.Properties.Resources.MailSettingsSpamInvalidWords, MIN_BLOCKED_WORD_LENGTH);
                    var firstWord = true;
                    foreach (var invalidWord in invalidWords)
                    {
                        if (firstWord)
                        {
                            firstWord = false;
                        }
                        else
                        {
                            invalidWordsMessage += ", ";
                        }
                        invalidWordsMessage += invalidWord;
                    }

                    // Warns only when the list differs from the last warning; the dialog is queued
                    // on the UI thread.
                    if (_lastIvalidWarning != invalidWordsMessage)
                    {
                        _lastIvalidWarning = invalidWordsMessage;
                        QuavaVex.ExtensionMethods.ExtensionMethods.StartOnUiThread(() => { DialogHandler.ShowLanravexMessage(Properties.Resources.Warning, invalidWordsMessage, ""); }, false);
                    }
                }
                else
                {
                    // Clearing the last warning means the same short words will warn again after a
                    // pass without any.
                    _lastIvalidWarning = String.Empty;
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged; output stays empty if the failure came before the loop
                // finished.
                _logger.Error(ex, "Exception while formatting blocked words.");
            }

            return true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // https://social.msdn.microsoft.com/Forums/vstudio/en-US/44eef249-4e0c-4ef6-becd-2cbc1957408f/how-to-get-the-parent-window-of-my-usercontrol-in-wpf?forum=wpf
            Window currentWindow = Window.GetWindow(this);
            // A control not hosted in a window gets no closing hook.
            if (currentWindow != null)
            {
                currentWindow.Closing += currentWindow_Closing;
            }
        }

        /// <summary>
        /// Hands the closing to the view model through OnWindowClosing; the event is not cancelled
        /// here.
        /// </summary>
        void currentWindow_Closing(object sender, CancelEventArgs e)
        {
            (DataContext as QuavaVex.ViewModels.MailSettingsControlViewModel).OnWindowClosing(); // Let VM handle close
        }

        private void DatePickerTextBoxOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space or Return opens the calendar of datePicker; in the XAML this handler is
            // attached to radioAwayDate, so the keys work from that radio button.
            if (e.Key == Key.Space || e.Key == Key.Return)
            {
                datePicker.IsDropDownOpen = true;
            }
        }

        private void AutoSaveDrafts_OnUnchecked(object sender, RoutedEventArgs e)
        {
            // IsChecked may be null for a three-state box; only an explicit false clears drafts.
            if (cbAutoSaveDraft.IsChecked == false)
            {
                //user unchecked auto saving drafts - delete all drafts
                _logger.Warn("Unchecked auto-save drafts setting - clearing auto-save drafts...");
                SavedDraft.ClearAll();
            }
        }
    }
}
