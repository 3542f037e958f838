/*
 * Test window for sending a mail request with optional file attachments. The request text box
 * drives the displayed request URL and is updated on every edit. Choose Files fills a shared
 * attachment list, and Post sends the request text, post data and that list through EmailModel.
 * The response is shown raw in a message box.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for MailTest.xaml
    /// </summary>
    public partial class MailTest : Window
    {
        public MailTest()
        {
            InitializeComponent();
            // Default form data and a folder-listing request give the window a request that can be
            // posted without editing.
            mailPostData.Text = "automatic=false";
            // TextChanged is wired in XAML, so this assignment already refreshes the URL through
            // the handler.
            mailPostDataRequest.Text = "[{\"action\":\"ListFolders\",\"tg\":\"\",\"refreshFldrList\":true}]";
            mailTestUrl.Text = WebRequestor.Instance.JasRequestUrl(mailPostDataRequest.Text);
        }

        /// <summary>
        /// Filled by ChooseFiles_Click and read by Post_Click; it holds whatever the last file
        /// choice left.
        /// </summary>
        List<LocalAttachment> _toAttach = new List<LocalAttachment>();

        private bool showMailResponse(StreamOrString json, object context)
        {
            MessageBox.Show(json.GetString());
            return true;
        }

        private void Post_Click(object sender, RoutedEventArgs e)
        {
            // The reader calls showMailResponse with the response, which displays it as a string.
            WebRequestDataReader handler = new WebRequestDataReader(showMailResponse);
            EmailModel.Instance.JasRequest(mailPostDataRequest.Text,

                                        mailPostData.Text,
                                        handler,
                                        _toAttach,
                                        false,
                                        false);
        }

        private void mailPostDataRequest_TextChanged(object sender, TextChangedEventArgs e)
        {
            mailTestUrl.Text = WebRequestor.Instance.JasRequestUrl(mailPostDataRequest.Text);
        }

        private void ChooseFiles_Click(object sender, RoutedEventArgs e)
        {
            // Create OpenFileDialog 
            OpenFileDialog dlg = new OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.FileName = "";
            dlg.DefaultExt = "";
            dlg.Filter = "All Files|*.*";
            // Directory where we want to look
            dlg.InitialDirectory = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders",
                                                     "{374DE290-123F-4565-9164-39C4925E467B}",
                                                     string.Empty).ToString();
            dlg.ShowReadOnly = true;

            // Display OpenFileDialog by calling ShowDialog method 
            bool? result = dlg.ShowDialog();
            // Cleared whenever the dialog closes, including on cancel, so each choice replaces
            // earlier attachments instead of adding to them.
            _toAttach.Clear();
            files.Text = string.Empty;

            // Get the selected file name and display in a TextBox 
            if (result == true)
            {
                StringBuilder sb = new StringBuilder();
                bool first = true;
                // Multiselect keeps its default, so FileNames normally holds one path; the loop
                // still joins any names with CRLF for display.
                foreach (string fileName in dlg.FileNames)
                {
                    if (!first)
                        sb.Append("\r\n");
                    first = false;
                    sb.Append(fileName);
                    // Each chosen file is also turned into an attachment for the next post.
                    _toAttach.Add(LocalAttachment.CreateFromFile(new FileInfo(fileName)));
                }
                files.Text = sb.ToString();
            }
        }
    }
}
