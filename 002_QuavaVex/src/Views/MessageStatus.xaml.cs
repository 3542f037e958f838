/*
 * Shows a scrolling log and a progress bar for messages being saved, fed by repeated SetContext
 * calls. Each call stores the latest saved and total counts and appends lines to a shared buffer.
 * If any text was added, a one-shot timer is restarted, so a burst of calls leads to a single
 * screen refresh one second after the last call. The refresh runs on the UI thread, trims the
 * buffer to its last 200 lines and redraws the text and progress. The window closes itself when
 * the active user signs out.
 */
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using QuavaVex.Events;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for MessageStatus.xaml
    /// </summary>
    public partial class MessageStatus : WindowWithPosition, IView, IObjectContextContainer
    {
        /// <summary>
        /// Latest counts from SetContext, read on the UI thread when the display refreshes;
        /// progress is only redrawn when text was also appended.
        /// </summary>
        int saved = 0;
        int total = 0;

        System.Timers.Timer _updateTextTimer = new System.Timers.Timer(500);
        /// <summary>
        /// Holds the whole log, not just the new text; it is never emptied after display, only cut
        /// down once it grows past 200 lines.
        /// </summary>
        readonly StringBuilder _statusTextToAppend = new StringBuilder();

        public MessageStatus()
        {
            InitializeComponent();
            UserAccount.ActiveUserChanged += OnActiveUserChanged;
        }

        void OnActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            if (e != null && e.Change == UserAccount.UserChange.signedOut)
                Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The static ActiveUserChanged event would otherwise keep referencing this window
            // after it closes.
            UserAccount.ActiveUserChanged -= OnActiveUserChanged;
            base.OnClosing(e);
        }

        public override bool LoadWindowPosition()
        {
            var loaded = LoadWindowPosition(new WindowPosition() { left = 0, top = 0, width = 400 });
            if (!loaded)
            {
                _openingPosition.minOpenHeight = 300;
            }
            return loaded;
        }

        private string TrimDownToLines(string inStr, int maxLines)
        {
            var retStr = inStr;
            // Splitting on '\n' leaves any '\r' from AppendLine on each piece, and the join puts
            // it back; a trailing newline yields a final empty piece that counts as a line. With
            // 250 pieces and maxLines 200, the first 50 are dropped.
            var lines = inStr.Split('\n');
            if (maxLines < lines.Length)
            {
                retStr = String.Join("\n", lines.Skip(lines.Length - maxLines));
            }
            return retStr;
        }

        private void UpdateDisplayText(object source, ElapsedEventArgs e)
        {
        if (_statusTextToAppend.Length > 0)
        {
            // Elapsed fires on a thread-pool thread, so trimming and the control updates are
            // marshalled to the UI thread.
            this.Dispatcher?.BeginInvoke((Action)(() =>
            {
                var totalUpdatedText = _statusTextToAppend.ToString();
                var limitedText = TrimDownToLines(totalUpdatedText, 200);
                if (limitedText.Length < totalUpdatedText.Length)
                {
                    // The trimmed text replaces the buffer, with an ellipsis line in front, so
                    // later refreshes start from about 200 lines.
                    _statusTextToAppend.Clear();
                    _statusTextToAppend.AppendLine("…");
                    _statusTextToAppend.Append(limitedText);
                }

                StatusText.Text = _statusTextToAppend.ToString();
                if(total != 0)
                {
                    // Floored and capped at 100; for example, 3 of 8 saved gives 37.
                    var value = Math.Min(100, Math.Floor(100.0 * saved / total));
                    if (Double.IsNaN(value))
                        value = 0;
                    MetroProgressBar.Value = value;
                    ProgressDisplayText.Text = String.Format(Properties.Resources.SaveMessageProgressFormat, saved, total, (int)value);
                }
            }));
        }
        }
        private void UpdateAfterDelay()
        {
            _updateTextTimer?.Stop();
            if (_updateTextTimer == null)
            {
                _updateTextTimer = new System.Timers.Timer(1000);
                _updateTextTimer.Elapsed += UpdateDisplayText;
                _updateTextTimer.AutoReset = false;
            }
            else
            {
                _updateTextTimer.Stop();
                _updateTextTimer.Interval = 1000;
                _updateTextTimer.AutoReset = false;
                // Removing before adding keeps exactly one subscription however often this runs,
                // and restarting the stopped timer pushes the refresh another second out.
                _updateTextTimer.Elapsed -= UpdateDisplayText;
                _updateTextTimer.Elapsed += UpdateDisplayText;
            }
            _updateTextTimer.Start();
        }


        public void SetContext(object context)
        {
            if (context is MessageSavedEventArgs mse)
            {
                saved = mse.Saved;
                total = mse.Total;
                var textHasChanged = false;
                if (mse.Preparing)
                {
                    _statusTextToAppend.AppendLine(Properties.Resources.Preparing);
                    textHasChanged = true;
                }
                if (mse.MessagesInfo != null && mse.MessagesInfo.Any())
                {
                    foreach (var mi in mse.MessagesInfo)
                    {
                        _statusTextToAppend.AppendLine(String.Format(Properties.Resources.RetrievingMessageStatusFormat, mi.Subject, mi.Timestamp));
                    }
                    textHasChanged = true;
                }
                if (textHasChanged)
                    UpdateAfterDelay();
            }
        }
    }
}
