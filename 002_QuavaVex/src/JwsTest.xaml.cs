/*
 * Provides a window for sending JWS API calls by hand. The window also implements IJwsRequest
 * itself, so its text boxes can stand in as a request. The user picks an entry from
 * JwsSupport.JwsApiCalls, edits its parameters as name=value lines, and sends. A non-editable
 * entry runs its own ApiDelegate, and an editable one is sent through JwsRequestor.MailRequest as
 * a JwsBatchRequestElement built from the form. Requests, responses and anything JwsSupport
 * reports through its test callbacks are appended to a temporary JSON log file. The callbacks are
 * attached in the constructor and detached in OnClosing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using static QuavaVex.Jws.JwsSupport;
using QuavaVex.Models;
using QuavaVex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;

namespace QuavaVex
{
    /// <summary>
    /// Interaction logic for JwsTest.xaml
    /// </summary>
    public partial class JwsTest : Window, IJwsRequest
    {

        /// <summary>
        /// Null while the log file cannot be opened; every write uses ?. inside a try/catch, so a
        /// failed log write never stops a request.
        /// </summary>
        private StreamWriter _outputStream;

        /// <summary>
        /// The file has a GUID name in the temp folder, so each window instance gets its own log.
        /// </summary>
        private string _outputFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".json");



        private string SavedId { get; set; } = null;

        public string GetBaseUrl()
        {
            return this.ApiPath.Text;
        }

        public string GetId()
        {
            if (!string.IsNullOrWhiteSpace(SavedId))
                return SavedId;

            return "-noId-";
        }


        /// <summary>
        /// This overload and the List overload both ignore their arguments and return the
        /// mailPostDataRequest text as typed, or null when it is empty.
        /// </summary>
        public string GetSerializedJsonPayload(Dictionary<string, string> requestParams, bool haveMailboxId = false,
                                               List<LocalAttachment> mailAttachments = null)
        {
            if (!string.IsNullOrEmpty(this.mailPostDataRequest.Text))
                return this.mailPostDataRequest.Text;
            return null;
        }


        public string GetSerializedJsonPayload(List<LocalAttachment> mailAttachments = null)
        {
            if (!string.IsNullOrEmpty(this.mailPostDataRequest.Text))
                return this.mailPostDataRequest.Text;
            return null;
        }

        [JsonIgnore]
        public List<string> RequiredParameters { get; set; }

        /// <summary>
        /// Enum.Parse throws ArgumentException when requestMethod is empty or not a member name;
        /// Request_Click catches that exception from GetApiRequest and sends nothing.
        /// </summary>
        public JwsRequestMethods HttpMethod()
        {
            return (JwsRequestMethods) Enum.Parse(typeof(JwsRequestMethods), this.requestMethod.Text);
        }


        /// <summary>
        /// A copy of JwsSupport.JwsApiCalls made in the constructor, bound through DataContext =
        /// this.
        /// </summary>
        public ObservableCollection<JwsTestSupport> JwsTestBinding { get; private set; }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a JwsTestSupport.
        /// </summary>
        public JwsTestSupport SelectedTest => this.mailApi?.SelectedItem as JwsTestSupport;

        /// <summary>
        /// Writes one substValues line per parameter. A bare name gets its current value from
        /// GetJwsDataItem, or an empty value when that returns null, so "mailboxId" becomes
        /// "mailboxId=&lt;value&gt;". An entry already containing '=' is kept as written. An
        /// editable test then copies its URL, method and suggested payload into the form; any other
        /// test clears those three boxes.
        /// </summary>
        private void SelectionChanged()
        {
            if (0 < (this.SelectedTest?.Parameters?.Count ?? 0))
            {
                this.substValues.Text = "";
                foreach (var item in this.SelectedTest.Parameters)
                {
                    this.substValues.Text += item;
                    if (!item.Contains("="))
                    {
                        string value = JwsSupport.Instance.GetJwsDataItem(item) ?? string.Empty;
                        this.substValues.Text += "=" + value + "\n";
                    }
                    else
                    {
                        this.substValues.Text += "\n";
                    }
                }
            }
            else
            {
                this.substValues.Text = "";
            }

            // Comparing with true makes a null selection count as not editable.
            if (true == this.SelectedTest?.EditableRequest)
            {
                if (null != this.SelectedTest.JwsRequest)
                {
                    ApiPath.Text = this.SelectedTest.JwsRequest.GetBaseUrl();
                }

                // With no JwsRequest the method box is left empty, so a later GetApiRequest throws
                // in HttpMethod and the send is skipped.
                this.requestMethod.Text = this.SelectedTest.JwsRequest?.HttpMethod().ToString() ?? "";

                // Update the mailPostDataRequest string with the suggested JsonPayload...
                this.mailPostDataRequest.Text = this.SelectedTest.JwsRequest?.GetSerializedJsonPayload() ?? "";
            }
            else
            {
                ApiPath.Text = "";
                this.requestMethod.Text = "";
                this.mailPostDataRequest.Text = "";
            }
        }

        /// <summary>
        /// -1 means no selection. The setter calls SelectionChanged only when the index really
        /// changes, so setting the same index again keeps the user's edits in the form.
        /// </summary>
        private int _selectedJwsTestIndex = -1;

        public int SelectedJwsTestIndex
        {
            get => _selectedJwsTestIndex;
            set
            {
                if (_selectedJwsTestIndex != value)
                {
                    _selectedJwsTestIndex = value;
                    this.SelectionChanged();
                }
            }
        }


        /// <summary>
        /// Receives JSON from JwsSupport's TestDisplayCallback and logs it under a "----------"
        /// separator. Returns false only if a write throws; with no open stream the writes are
        /// skipped and it still returns true.
        /// </summary>
        public bool LogOutput(JObject jsonObj, WebRequestState state)
        {
            try
            {
                this._outputStream?.WriteLine("");
                this._outputStream?.WriteLine("----------");
                this._outputStream?.WriteLine(jsonObj.ToString());
                this._outputStream?.Flush();
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Receives text from TestStringDisplay and logs it under a "==========" separator, with
        /// the prefix joined to the text on the same line.
        /// </summary>
        public void LogString(string toOutput, string prefix = "")
        {
            try
            {
                this._outputStream?.WriteLine("");
                this._outputStream?.WriteLine("==========");
                this._outputStream?.WriteLine(prefix + toOutput);
                this._outputStream?.Flush();
                return;
            }
            catch
            {
            }

        }

        /// <summary>
        /// The handlers attached here must be removed in OnClosing; otherwise the shared JwsSupport
        /// instance keeps calling into the closed window.
        /// </summary>
        public JwsTest()
        {
            InitializeComponent();
            JwsSupport.Instance.TestDisplayCallback += LogOutput;
            JwsSupport.Instance.TestStringDisplay += LogString;
            outputFile.Text = _outputFile;
            try
            {
                // If the file cannot be created, logging is switched off and the path box is
                // cleared, so the box shows a path only while a log is being written.
                _outputStream = new StreamWriter(_outputFile);
            }
            catch
            {
                _outputStream = null;
                outputFile.Text = "";
            }

            // Starts with WebRequestor's JWS mail host; whatever this box holds when Request_Click
            // runs is passed to MailRequest.
            mailTestUrl.Text = WebRequestor.Instance.JwsMailHost;

            this.JwsTestBinding = new ObservableCollection<JwsTestSupport>(JwsSupport.JwsApiCalls);
            this.DataContext = this;
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            JwsSupport.Instance.TestDisplayCallback -= LogOutput;
            JwsSupport.Instance.TestStringDisplay -= LogString;

        }



        /// <summary>
        /// If probablyJson does not parse, the input is returned unchanged.
        /// </summary>
        private string PretyPrintJson(string probablyJson)
        {
            var result = probablyJson;
            try
            {
                result = probablyJson.JsonNetDeserialize().ToString();
            }
            catch (Exception)
            {
            }

            return result;
        }




        /// <summary>
        /// Takes the URL, method and payload from the form as they are now; HttpMethod can throw
        /// ArgumentException here.
        /// </summary>
        private IJwsRequest GetApiRequest()
        {
            return new JwsBatchRequestElement() {uri = ApiPath.Text, requestMethodValue = HttpMethod(), payload = mailPostDataRequest.Text};
        }

        /// <summary>
        /// C# overload resolution prefers this overload, which has no omitted optional parameters,
        /// so a call on JwsTest with no arguments gets null, not the typed payload.
        /// </summary>
        public string GetSerializedJsonPayload()
        {
            return null;
        }


        /// <summary>
        /// Ignores both arguments and builds a fresh request from the form.
        /// </summary>
        public IJwsRequest GetOptomizedRequest(Dictionary<string, string> requestParams = null, bool overrideMailboxId = false)
        {
            return this.GetApiRequest();
        }



        /// <summary>
        /// Restarts the log at the same path by closing, deleting and reopening the file. If any of
        /// these steps throws, logging is switched off and the path box is cleared.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this._outputStream?.Close();
                File.Delete(this._outputFile);
                this._outputStream = new StreamWriter(this._outputFile);
                return;
            }
            catch
            {
            }
            this._outputStream = null;
            outputFile.Text = "";
        }


        /// <summary>
        /// Does nothing unless the selected test has an ApiDelegate, even when the request would be
        /// built from the form.
        /// </summary>
        private void Request_Click(object sender, RoutedEventArgs e)
        {
            // Request
            // Make sute we have at least one API operation selected...
            if (null != this.SelectedTest?.ApiDelegate)
            {

                // First let's convert the ast into a substParameter list
                var paramStatements = this.substValues.Text.Replace("\r\n", "\n").Replace("\r", "\n")
                                          .Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
                // Line endings are normalized, empty lines are dropped, and each line is split at
                // its first '=' only, so "q=a=b" gives key "q" and value "a=b". Because empty
                // parts are removed, "name=" and "=x" yield a single part and are skipped. For a
                // repeated key, the last line wins.
                var substParams = new Dictionary<string, string>();
                if (0 < paramStatements?.Length)
                {
                    paramStatements.ToList().ForEach(item =>
                    {
                        var parts = item.Split(new[] {'='}, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (null != parts && 2 == parts.Length)
                        {
                            substParams[parts[0]] = parts[1];
                        }
                    });
                }

                // If the form contents can't be edited by the user, then we will call the Action delegate 
                // that was specified to do what ever work is necessary. Otherwise we build the JwsRequest
                // object from the form contents....
                if (false == this.SelectedTest?.EditableRequest)
                {
                    // The marker and title are logged first, then the delegate receives the parsed
                    // parameters and the test's own JwsRequest, not the form.
                    try
                    {
                        _outputStream?.WriteLine("||||||||||");
                        _outputStream?.WriteLine("Selected test - " + this.SelectedTest.Title);
                    }
                    catch
                    {
                    }

                    this.SelectedTest?.ApiDelegate?.Invoke(substParams, this.SelectedTest?.JwsRequest);
                }
                else
                {
                    // Editable, so we build the request from what is in the form... 
                    IJwsRequest request;
                    // An ArgumentException here comes from an invalid method name; nothing is
                    // logged or sent in that case.
                    try
                    {
                        request = GetApiRequest();
                    }
                    catch (ArgumentException)
                    {
                        return;
                    }

                    try
                    {
                        // BaseStream.Length counts bytes already flushed, so the blank separator
                        // is written only when the file already holds earlier entries.
                        if (0 < (_outputStream?.BaseStream.Length ?? 0))
                        {
                            _outputStream?.WriteLine("\n");
                        }
                        _outputStream?.WriteLine("||||||||||");
                        _outputStream?.WriteLine(request.GetBaseUrl());
                        _outputStream?.WriteLine("");
                        _outputStream?.WriteLine("__________");
                        _outputStream?.WriteLine(request.GetSerializedJsonPayload().JsonNetSerialize());
                        _outputStream?.Flush();
                    }
                    catch
                    {
                    }

                    // Each JSON response is first passed to SetMessageModSeq, tagged with this
                    // method's name, and then appended to the log.
                    var responseReader = new WebRequestJsonReader((JObject jsonObj, WebRequestState state) =>
                    {
                        JwsSupport.Instance.SetMessageModSeq(jsonObj, null, nameof(this.Request_Click));

                        try
                        {
                            _outputStream?.WriteLine("");
                            _outputStream?.WriteLine("----------");
                            _outputStream?.WriteLine(jsonObj.ToString());
                            _outputStream?.Flush();
                        }
                        catch
                        {
                        }

                        return true;
                    });
                    // Sends the form's request with the parsed parameters to the host typed in
                    // mailTestUrl.
                    JwsRequestor.Instance.MailRequest(request, responseReader, false, true, substParams, null, null,
                        mailTestUrl.Text);
                }
            }
        }



        /// <summary>
        /// Rebuilds the parameter lines like SelectionChanged, but leaves bare names with an empty
        /// value and does not clear the box when there are no parameters. These "name=" lines are
        /// skipped by Request_Click until a value is typed.
        /// </summary>
        private void mailApi_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (0 < (this.SelectedTest?.Parameters?.Count ?? 0))
            {
                this.substValues.Text = "";
                foreach (var item in this.SelectedTest.Parameters)
                {
                    this.substValues.Text += item;
                    if (!item.Contains("="))
                    {
                        this.substValues.Text += "=\n";
                    }
                    else
                    {
                        this.substValues.Text += "\n";
                    }
                }
            }
        }


        /// <summary>
        /// Sends the "forceMailError" command string to CommandHandler.
        /// </summary>
        private void ForcedError_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("forceMailError");
        }

        private void ResetCache_OnClick(object sender, RoutedEventArgs e)
        {
            JwsSupport.Instance.ClearConfigCache();
        }

        private void mailApi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SelectionChanged();
        }

        /// <summary>
        /// Appends the current UserMailInfo, serialized as JSON, to the log under a "----------"
        /// separator.
        /// </summary>
        private void UserMailInfo_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this._outputStream?.WriteLine("");
                this._outputStream?.WriteLine("----------");
                this._outputStream?.WriteLine(JwsSupport.Instance.UserMailInfo.JsonNetSerialize());
                this._outputStream?.Flush();
                return;
            }
            catch
            {
            }
        }

        private void substValues_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        #region ShowInBrowser_Click
        private void ShowInBrowser_Click(object sender, RoutedEventArgs e)
        {
            CommandHandler.Instance.HandleCommand("file:///" + this._outputFile, null);
        }
        #endregion

        #region OnClosed
        /// <summary>
        /// The log stream is closed only after the window has closed, and any error while closing
        /// is ignored.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                this._outputStream?.Close();
            }
            catch
            {
            }

            base.OnClosed(e);
        }
        #endregion
    }
}
