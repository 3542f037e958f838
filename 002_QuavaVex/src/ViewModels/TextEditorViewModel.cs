/*
 * Edits a text file in an embedded HTML editor hosted in a browser control. The file's content,
 * encoded, goes into the editor page's URL. SetContext reads the file on a background task and
 * waits for the browser to report ready through EditorReadyCommand. It then swaps in the URL on
 * the UI thread. Saving runs a script in the browser to pull the editor's content as plain text
 * and writes it to a path chosen in a save dialog, with IsSaving gating CanSave meanwhile.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using QuavaVex.Controls;
using QuavaVex.ExtensionMethods;
using QuavaVex.Properties;
using QuavaVex.Util;
using CefSharp;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using NLog;

namespace QuavaVex.ViewModels
{
    public class TextEditorViewModel : BindableBase, IObjectContextContainer, ICanSave
    {
        private string title;
        private string textEditorUrl;
        private IBrowser editor;
        /// <summary>
        /// The first slot takes the URI-encoded HTML content, and the second is the reedit flag.
        /// </summary>
        private string urlFormat = "waol-embed://QuavaVex.htmlresources.zip/StartEditor.html?signatureEditorData={0}&reedit={1}";

        public TextEditorViewModel()
        {
            // Starts the editor page with no content, so the browser can load and raise the ready
            // command.
            TextEditorUrl = string.Format(urlFormat, string.Empty, true);
            EditorReadyCommand = new DelegateCommand<BrowserControl>(OnEditorReady);
        }

        /// <summary>
        /// Keeps the browser so that SavePlainText can run scripts in it later.
        /// </summary>
        private void OnEditorReady(BrowserControl browser)
        {
            EditorReady = true;
            editor = browser.GetBrowser();
        }

        private bool PlainText { get; set; }

        public string Title
        {
            get { return title; }
            private set
            {
                SetProperty(ref title, value);
            }
        }

        public string TextEditorUrl
        {
            get { return textEditorUrl; }
            private set
            {
                SetProperty(ref textEditorUrl, value);

            }
        }

        public ICommand EditorReadyCommand { get; private set; }

        private bool EditorReady { get; set; }

        private bool IsSaving { get; set; }

        /// <summary>
        /// Loading runs on a worker task, so this returns before the content appears. A null or
        /// missing path leaves the name and title empty.
        /// </summary>
        public void SetContext(object context)
        {
            FileName = string.Empty;
            Title = string.Empty;
            Task.Run(() =>
            {
                string path = context as string;
                if (path != null && File.Exists(path))
                {
                    using (var stm = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var extension=string.Empty;
                        try
                        {
                            string url = string.Empty;
                            extension = Path.GetExtension(path).ToLower();
                            string txtFile = File.ReadAllText(path);
                            // Only the .rtx extension is treated as HTML content, with local image
                            // references rewritten. Every other file is converted from plain text
                            // to HTML.
                            if (extension == ".rtx")
                            {
                                PlainText = false;
                                txtFile = txtFile.ConvertLocalImageResourcesToWaolEmbed();
                                url = string.Format(urlFormat, TextFilter.Instance.EncodeUriComponent(txtFile), true);
                            }
                            else
                            {
                                PlainText = true;
                                url = string.Format(urlFormat,
                                    TextFilter.Instance.EncodeUriComponent(TextFilter.Instance.PlainTextToHtml(txtFile)),
                                    true);
                            }
                            //hack to delay load the edit area until editor is loaded.
                            var now=DateTime.Now;
                            // Polls every 200 ms for up to 30 seconds. The URL is set even if the
                            // editor never reports ready.
                            while (!EditorReady && DateTime.Now.Subtract(now).TotalSeconds<30)
                            {
                                Task.Delay(200).Wait();
                            }
                            // TextEditorUrl is bound to the view, so it is set on the UI
                            // dispatcher.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                TextEditorUrl = url;
                            });

                        }
                        catch (Exception e)
                        {
                            Logger _logger = LogManager.GetLogger("TextEditorViewModel");
                            _logger.Error(e, "Error loading text file. Extension: {0}", extension);
                            DialogHandler.ShowLanravexMessage(Resources.Error,
                                string.Format(Resources.ErrorOpeningFileFormat, path));
                        }
                    }
                    // Outside the try, so the name and title are set even when loading failed.
                    FileName = Path.GetFileName(path);
                    Title = FileName;
                }
            });

        }

        /// <summary>
        /// Does nothing until the browser is captured and ready. IsSaving makes CanSave false while
        /// the script runs and the file is written.
        /// </summary>
        private async Task SavePlainText(string path)
        {
            if (editor != null && EditorReady)
            {
                IsSaving = true;
                try
                {
                    // Asks the editor instance named editArea for its content as plain text, so an
                    // .rtx file is saved as text as well.
                    string script = "tinyMCE.get('editArea').getContent({ format: 'text' });";

                    var response = await editor.MainFrame.EvaluateScriptAsync(script);
                    if (response != null && response.Result != null)
                    {
                        string text = response.Result.ToString();
                        // The editor returns bare line feeds, and these are turned into the
                        // platform newline.
                        File.WriteAllText(path, text.Replace("\n", Environment.NewLine));
                        FileName = Path.GetFileName(path);
                        Title = FileName;
                    }
                }
                catch (Exception e)
                {
                    // Reading the editor's content or writing the file failed.
                    Logger _logger = LogManager.GetLogger("TextEditorViewModel");
                    _logger.Error(e, "Error saving text file.");
                    DialogHandler.ShowLanravexMessage(Resources.Error, e.Message);
                }
                finally
                {
                    IsSaving = false;
                }
            }
        }

        /// <summary>
        /// Always prompts for a path, like SaveAs.
        /// </summary>
        public void Save()
        {
            SaveAs();
        }

        public void SaveAs()
        {
            string path = DialogHandler.ShowSaveFileDialog(FileName,
                Resources.TextFilesExtensions);
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Not awaited: the save finishes later, and its errors are handled inside
                // SavePlainText.
                SavePlainText(path);
            }
        }

        /// <summary>
        /// False until the editor is ready and while a save is in progress.
        /// </summary>
        public bool CanSave
        {
            get { return EditorReady && !IsSaving; }
        }

        public string FileName { get; set; }
    }
}
