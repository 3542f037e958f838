/*
 * Sends a request built from a URL, a body and a content type, then shows the response text, and
 * remembers the body and content type for each URL. UrlStrings[i] pairs with otherStrings[2*i]
 * (body) and otherStrings[2*i+1] (content type). These two lists must be changed together to stay
 * aligned. The whole set is saved in the global preference "Test.PostStrings" as triples, each
 * field ending with '\x0B', and is parsed back when the window opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QuavaVex.Models;
using QuavaVex.Util;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for GenericPost.xaml
    /// </summary>
    public partial class GenericPost : Window
    {
        public GenericPost()
        {
            this.InitializeComponent();
            // The collection must exist before CrackSavedStrings adds to it.
            this.UrlStrings = new ObservableCollection<string>();
            this.DataContext = this;
            this.CrackSavedStrings();
            this.Url.Text = "";
            this.PostContent.Text = "";
            this.ContentType.Text = "Application/json";
        }

        public ObservableCollection<string> UrlStrings { get; set; }
        private List<string> otherStrings = new List<string>();

        /// <summary>
        /// Only complete triples are read. The loop stops once fewer than three fields remain,
        /// which drops the empty field after the final separator. For example, "u\x0Bb\x0Bt\x0B"
        /// splits into four items: i=0 reads u, b, t, and i=3 fails the i&lt;2 test. An empty
        /// preference splits to one item and adds nothing.
        /// </summary>
        private void CrackSavedStrings()
        {
            string[] strs = QuavaVex.Models.PrefCache.Instance.GetPref("Test.PostStrings", "", true).Split('\x0B');
            for (int i = 0; i < strs.Length - 2; i += 3)
            {
                this.UrlStrings.Add(strs[i]);
                this.otherStrings.Add(strs[i + 1]);
                this.otherStrings.Add(strs[i + 2]);
            }
        }

        /// <summary>
        /// The full string is rebuilt on every save, in the same field order and separator layout
        /// that CrackSavedStrings parses.
        /// </summary>
        private void SavePref()
        {
            string key = "";
            for (int i = 0; i < this.UrlStrings.Count; ++i)
            {
                key += string.Format("{0}\x0B{1}\x0B{2}\x0B", this.UrlStrings[i], this.otherStrings[2 * i], this.otherStrings[2 * i + 1]);
            }
            QuavaVex.Models.PrefCache.Instance.SetPref("Test.PostStrings", key, true);
        }

        /// <summary>
        /// An existing URL has its body and content type overwritten in place. A new URL appends a
        /// triple. Either way, everything is saved.
        /// </summary>
        private void UpdateStrings()
        {
            for (int i = 0; i < this.UrlStrings.Count; ++i)
            {
                if (this.Url.Text == this.UrlStrings[i])
                {
                    this.otherStrings[2 * i] = this.PostContent.Text;
                    this.otherStrings[2 * i + 1] = this.ContentType.Text;
                    SavePref();
                    return;
                }
            }
            this.UrlStrings.Add(this.Url.Text);
            this.otherStrings.Add(this.PostContent.Text);
            this.otherStrings.Add(this.ContentType.Text);
            SavePref();
        }
        /// <summary>
        /// Replaces the placeholders with the active account's screen name and encoded token.
        /// </summary>
        private string ReplaceSymbols(string src)
        {
            return src.Replace("--name--", UserAccount.ActiveScreenname)
                       .Replace("--token--", UserAccount.Active.EncodedToken); 
        }

        /// <summary>
        /// This callback is passed to WebRequestState. It shows the response as text.
        /// </summary>
        private bool displayResponseData(StreamOrString json, object context)
        {
            this.Output.Text = json.GetString();
            return true;
        }

        private void Post_Click(object sender, RoutedEventArgs e)
        {
            // The entry is saved before the request is sent, and the output shows a waiting marker
            // until the callback replaces it.
            this.UpdateStrings();
            this.Output.Text = "--Requesting--";

            WebRequestState state = new WebRequestState(displayResponseData);
            state.ContentType = this.ContentType.Text;

            // Substitution applies to the URL and body only. The content type is sent as typed.
            WebRequestor.Instance.RequestAsynchronous(ReplaceSymbols( this.Url.Text), 
                                                      ReplaceSymbols( this.PostContent.Text),
                                                      state,
                                                      (List<LocalAttachment>)null,
                                                      true);
        }

        private void Url_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.Url.SelectedIndex >= 0)
            {
                // The selected index maps into otherStrings at 2*index and 2*index+1.
                PostContent.Text = this.otherStrings[2 * this.Url.SelectedIndex];
                ContentType.Text = this.otherStrings[2 * this.Url.SelectedIndex + 1];
                Output.Text = "";
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < this.UrlStrings.Count; ++i)
            {
                if (this.Url.Text == this.UrlStrings[i])
                {
                    this.UrlStrings.RemoveAt(i);
                    // Index 2*i is removed twice, because after the body is removed the content
                    // type shifts down into 2*i. For example, with i=1, index 2 (the body) goes
                    // first, then the content type, which had been at 3.
                    this.otherStrings.RemoveAt(2 * i);  
                    this.otherStrings.RemoveAt(2 * i);
                    SavePref();
                    // The content type field is left as it was.
                    this.Url.Text = this.PostContent.Text = this.Output.Text = "";       
                    return;
                }
            }
        }
    }
}
