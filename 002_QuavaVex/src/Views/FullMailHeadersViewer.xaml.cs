/*
 * Shows the raw headers of one message. SetContext turns on the progress ring and asks EmailModel
 * for the headers, passing OnHeadersReceived as the callback. The callback hides the ring and
 * appends the text in slices at Background dispatcher priority, so one large header block does not
 * lock the UI. On failure it logs the exception and shows a resource error message instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using NLog;

using QuavaVex.Util;
using QuavaVex.Properties;
using QuavaVex.ExtensionMethods;

namespace QuavaVex.Views
{
    public partial class FullMailHeadersViewer : Window, IStringContextContainer
    {
        private static Logger logger = LogManager.GetLogger("FullMailHeadersViewer");

        public FullMailHeadersViewer()
        {
            InitializeComponent();
            progressRing.IsActive = false;
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs as a callback from EmailModel. The loop awaits each append before cutting the next
        /// slice, so the captured chunk is never reassigned while an append is pending. An empty
        /// string skips the loop and leaves the box empty.
        /// </summary>
        private async void OnHeadersReceived(string trimmedHeaders)
        {
             // With no application or dispatcher, for example during shutdown, nothing is shown
             // and the ring is left as it was.
             if (Application.Current != null && Application.Current.Dispatcher != null)
            {             
                 try
                {
                    // The ring overlays the text box in the same grid cell, so it is hidden before
                    // text arrives.
                    this.StartOnUiThread(() => progressRing.IsActive = false);                         
                    string chunk = String.Empty;
                    int offset = 0;
                    while (offset < trimmedHeaders.Length)
                    {
                        // Slices are at most 819,200 characters. For example, 2,000,000 characters
                        // arrive as 819,200, 819,200 and 361,600.
                        var length = Math.Min(8192*100, trimmedHeaders.Length - offset);
                        if (length > 0)
                        {
                            chunk = trimmedHeaders.Substring(offset, length);
                            if (String.IsNullOrEmpty(chunk))
                            {
                                break;
                            }
                            offset += chunk.Length;

                            await Application.Current.Dispatcher.BeginInvoke(new Action(() => { fullHeaderTextbox.AppendText(chunk); }), System.Windows.Threading.DispatcherPriority.Background);
                            // Gives the UI a chance to repaint between slices.
                            await Task.Yield();
                        }
                    }                      
                }
                catch (Exception e)
                {
                    this.StartOnUiThread(() => progressRing.IsActive = false);
                    logger.Error(e, "Error displaying mail header");
                    // Replaces any partly appended headers with the error text.
                    this.StartOnUiThread(() => fullHeaderTextbox.Text = Properties.Resources.FullMailHeaderGetError);        
                }
            }
        }
        /// <summary>
        /// Touches progressRing directly, so call it on the UI thread.
        /// </summary>
        public void SetContext(string uid)
        {
            progressRing.IsActive = true;
            Models.EmailModel.Instance.GetFullMailHeader(uid, OnHeadersReceived);
        }


    }
}
