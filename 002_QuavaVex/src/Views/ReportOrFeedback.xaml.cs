/*
 * Lets the user choose between reporting a bug and giving feedback. Reporting opens an InputBox
 * through WindowManager, with CommandHandler.ReportBug as its action. Feedback runs the
 * showFeedbackSite command. Either button closes this chooser afterward.
 */
using System;
using System.Windows;

using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex.Views
{
    /// <summary>
    /// Interaction logic for ReportOrFeedback.xaml
    /// </summary>
    public partial class ReportOrFeedback : Window
    {

        public ReportOrFeedback()
        {
            InitializeComponent();
        }

        private void RAB_Button_Click(object sender, RoutedEventArgs e)
        {
            // Underscores mark access keys in WPF menu text, so they are removed before the text
            // is used as a button label.
            string inputBoxTitle = Properties.Resources.MenuSubmitLogs.Replace("_", "");
            InputBox inputBox = new InputBox(Properties.Resources.FeedbackPrompt, CommandHandler.Instance.ReportBug,
                inputBoxTitle, QuavaVex.Properties.Resources.Send, QuavaVex.Properties.Resources.ReportABugDisclaimer);

            // The window's form key is the InputBox's full type name, and its size is taken from
            // the InputBox as constructed.
            WindowManager.Instance.DisplayWindow(inputBox, new CommandData()
                {
                    form = typeof(QuavaVex.Views.InputBox).ToString(),
                    width = inputBox.Width,
                    height = inputBox.Height,
                    scaled = true,
                    canSavePosition = false
                });
            // The chooser closes right after handing off, leaving only the InputBox open.
            Close();
        }

        private void Feedback_Button_Click(object sender, RoutedEventArgs e)
        {
            QuavaVex.Util.CommandHandler.Instance.HandleCommand("showFeedbackSite", null);
            this.Close();
        }
    }
}
