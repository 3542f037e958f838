/*
 * Wraps the application's message boxes and its file, folder and text prompts behind static
 * methods, and remembers the last download folder. WPF message boxes are marshalled to the UI
 * thread through the dispatcher. When no Application exists, they show nothing and return OK. The
 * open, save and folder dialogs are each created lazily once and then reused, so each method
 * resets the dialog properties it relies on before showing. Folder choices flow through PrefCache:
 * the save and folder dialogs write DownloadDirectory, and later dialogs start there.
 */
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Views;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace QuavaVex.Util
{
    public class DialogHandler
    {
        private static Logger _logger = LogManager.GetLogger("DialogHandler");
        /// <summary>
        /// Created on first use. Its initial directory comes from DownloadDirectory at that moment,
        /// but ShowSaveFileDialog overwrites InitialDirectory on every call anyway.
        /// </summary>
        private static Lazy<SaveFileDialog> saveDialog = new Lazy<SaveFileDialog>(SaveDialogInitializer);
        /// <summary>
        /// Starts at the desktop. ShowOpenFileDialog clears InitialDirectory after each use, so a
        /// directory passed to one call does not carry into the next.
        /// </summary>
        private static Lazy<OpenFileDialog> openDialog = new Lazy<OpenFileDialog>(OpenDialogInitializer);
        internal readonly static string DefaultUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        private static readonly Lazy<DialogHandler> instance = new Lazy<DialogHandler>();
        /// <summary>
        /// Shared empty result for cancelled open dialogs, so callers get an empty sequence rather
        /// than null.
        /// </summary>
        protected static IEnumerable<string> EmptyList => emptyList.Value;
        private static readonly Lazy<IEnumerable<string>> emptyList = new Lazy<IEnumerable<string>>(() => new string[0]);
        private static readonly Lazy<FolderBrowserDialog> folderBrowserDialog = new Lazy<FolderBrowserDialog>(FolderBrowserInitializer);
        private static string DefaultFavoritesFileDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        private static OpenFileDialog OpenDialog => openDialog.Value;
        private static SaveFileDialog SaveDialog => saveDialog.Value;

        public static string FavoritesFileDirectory
        {
            get
            {
                // Reads the stored folder and defaults to the Documents folder when no pref is
                // set. A stored folder that no longer exists also falls back to the default, but
                // the pref itself is left unchanged.
                string fileDir = PrefCache.Instance.GetPref("Pref.FavoritesFileDirectory", DefaultFavoritesFileDirectory, false);
                // Ensure the directory exists. If it doesn't, use the default.
                if (!Directory.Exists(fileDir))
                {
                    fileDir = DefaultFavoritesFileDirectory;
                }
                return fileDir;
            }
            set
            {
                PrefCache.Instance.SetPref("Pref.FavoritesFileDirectory", value, false);
            }
        }

        public static string DownloadDirectory
        {
            get
            {
                // Uses the same fallback as FavoritesFileDirectory, with
                // FileTransferHandler.DefaultDownloadFolder as the default. Only this class writes
                // the pref, through the private setter.
                string downloadDir = PrefCache.Instance.GetPref("Pref.DownloadDirectory", FileTransferHandler.DefaultDownloadFolder, false);
                // Ensure the directory exists. If it doesn't, use the default.
                if (!Directory.Exists(downloadDir))
                {
                    downloadDir = FileTransferHandler.DefaultDownloadFolder;
                }

                return downloadDir;
            }
            private set
            {
                try
                {
                    // this prevents a crash if the key doesn't exist
                    PrefCache.Instance.SetPref("Pref.DownloadDirectory", value, false);
                }
                catch { }
            }
        }

        private static FolderBrowserDialog FolderBrowserInitializer()
        {
            // RootFolder MyComputer lets the user browse any drive. SelectedPath is overwritten
            // before each show.
            return new FolderBrowserDialog { SelectedPath = DownloadDirectory, RootFolder = Environment.SpecialFolder.MyComputer };
        }

        private static SaveFileDialog SaveDialogInitializer()
        {
            return new SaveFileDialog { InitialDirectory = DownloadDirectory };
        }

        private static OpenFileDialog OpenDialogInitializer()
        {
            return new OpenFileDialog { InitialDirectory = DefaultUserFolder };
        }

        /// <summary>
        /// Blocks the calling thread until the user closes the box, because Dispatcher.Invoke runs
        /// the delegate synchronously on the UI thread. Without an Application it shows nothing and
        /// reports OK.
        /// </summary>
        public static MessageBoxResult ShowMessage(string caption, string message, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            if (Application.Current != null)
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // in unit tests and such, we can have a null main window
                    return Application.Current.MainWindow == null
                        ? MessageBox.Show(message, caption, button, image)
                        : MessageBox.Show(Application.Current.MainWindow, message, caption, button, image);
                });
            }

            return MessageBoxResult.OK;
        }

        /// <summary>
        /// Shows the application's own MessageBoxEx and returns the button the user chose. Several
        /// parameters are alternate names for the same setting and are merged first; then the box
        /// is built, given an owner and shown on the UI thread. preDisplay runs on that thread just
        /// before the box is constructed, and postDisplay just after it closes.
        /// </summary>
        public static MessageBoxEx.SelectedButton ShowLanravexMessage(string caption, string message, string cancelLabel = "", bool showNo = false, bool showIcon = true, string okLabel = "", string linkText = "", string linkUrl = "", string noLabel = "", bool defaultToNo = false, Action preDisplay = null, Action postDisplay = null, bool defaultToCancel = false, string detailText = "", bool showHelp = false, string helpUrl = "", IEnumerable<Inline> messageInlineElements = null, string adContext = "", bool hasIconButton = false, bool overrideTitleAlignment = false, bool isButtonOrangeRight = false, string leftButtonText = "", bool primaryButtonLocationRight = false, string okContent = "", string cancelContent = "", bool hideCancel = false, string metricId = "")
        {
            // okLabel wins, then okContent, then leftButtonText. For example, with okLabel "",
            // okContent "" and leftButtonText "Send", the OK button reads "Send".
            okLabel = string.IsNullOrEmpty(okLabel) ? (string.IsNullOrEmpty(okContent) ? leftButtonText : okContent) : okLabel;
            // hideCancel forces null. Otherwise cancelContent replaces cancelLabel only when
            // cancelLabel is exactly empty, so a null cancelLabel stays null.
            cancelLabel = hideCancel ? null : (cancelLabel == "" && !string.IsNullOrEmpty(cancelContent) ? cancelContent : cancelLabel);
            // metricId is the fallback ad context. A non-blank result later makes the box receive
            // a MessageBoxExData context even when no link is given.
            adContext = string.IsNullOrEmpty(adContext) ? metricId : adContext;
            if (Application.Current != null)
            {
                if (string.IsNullOrEmpty(caption))
                {
                    // Frame 0 is this method, so frame 1 names the caller that passed the empty
                    // caption.
                    StackTrace stackTrace = new StackTrace();
                    Metrics.Instance.TrackDiagnostic("ShowLanravexMessageNull", new Dictionary<string, string>()
                    {
                        { "c_str1", stackTrace?.GetFrame(1)?.GetMethod()?.Name }
                    });
                }
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    preDisplay?.Invoke();
                    var msgbox = new MessageBoxEx(caption, message, cancelLabel, showNo, showIcon, okLabel, noLabel, defaultToNo, defaultToCancel, detailText, showHelp, helpUrl, messageInlineElements);
                    // fill in linkText/Url if needed
                    if ((!string.IsNullOrEmpty(linkText) && !string.IsNullOrEmpty(linkUrl)) || !String.IsNullOrWhiteSpace(adContext))
                    {
                        // The link and ad context are attached only when the view model implements
                        // IObjectContextContainer; otherwise they are dropped.
                        if (msgbox.DataContext is IObjectContextContainer dataContext)
                        {
                            MessageBoxExData data = new MessageBoxExData
                            {
                                LinkText = linkText,
                                LinkUrl = linkUrl,
                                AdContext = adContext
                            };
                            dataContext.SetContext(data);
                        }
                    }

                    if (Application.Current.MainWindow != null)
                    {
                        // If assigning the owner throws, the error is logged and the box is shown
                        // without an owner instead of failing.
                        try
                        {
                            msgbox.Owner = Application.Current.MainWindow;
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Failed to set dialog's owner.");
                        }
                    }

                    Metrics.Instance.TrackDiagnostic("ShowLanravexMessage", new Dictionary<string, string>()
                    {
                        { "c_str1", caption }
                    });
                    // ShowDialog blocks until the box closes, so postDisplay and the returned
                    // button reflect the user's choice.
                    msgbox.ShowDialog();
                    postDisplay?.Invoke();
                    return msgbox.GetSelecctedButton();
                });
            }

            // Reached only when no Application exists; callers then receive OK without any box
            // having been shown.
            return MessageBoxEx.SelectedButton.OK;
        }

        public static IEnumerable<string> ShowBrowseImagesDialog(bool multiSelect = true, string initialDirectory = null)
        {
            var extensions = new[]
               {
                    "*.jpg",
                    "*.jpeg",
                    "*.bmp",
                    "*.png",
                    "*.gif"
                };

            var flatExtensions = string.Join(", ", extensions);
            var regexExtensions = string.Join(";", extensions);

            // Builds a filter of the form "Label (*.jpg, *.jpeg, *.bmp, *.png,
            // *.gif)|*.jpg;*.jpeg;*.bmp;*.png;*.gif". The text before the bar is the visible
            // description and the text after it is the pattern list. Unlike ShowOpenFileDialog,
            // multiselect defaults to true here.
            return ShowOpenFileDialog(string.Format("{0} ({1})|{2}", Properties.Resources.ImageFiles, flatExtensions, regexExtensions), multiSelect, initialDirectory);
        }

        public static IEnumerable<string> ShowOpenFileDialog(string fileExtensionFilter, bool multiSelect = false, string initialDirectory = null)
        {
            // The dialog is shared, so Multiselect and Filter are set on every call to replace the
            // previous caller's values.
            OpenDialog.Multiselect = multiSelect;
            OpenDialog.Filter = fileExtensionFilter;
            if (!String.IsNullOrWhiteSpace(initialDirectory))
            {
                OpenDialog.InitialDirectory = initialDirectory;
            }
            IEnumerable<string> fileNames;
            if (OpenDialog.ShowDialog() == true)
            {
                // FileNames holds every selected path, or a single entry when Multiselect is off.
                fileNames = OpenDialog.FileNames;
            }
            else
            {
                fileNames = EmptyList;
            }
            // Clearing the directory keeps one caller's initialDirectory from steering the next
            // open dialog.
            OpenDialog.InitialDirectory = string.Empty;
            return fileNames;
        }

        /// <summary>
        /// Asks for a save path, suggesting a cleaned-up version of originalFileName and, by
        /// default, offering that file's extension as the first filter. Returns the chosen full
        /// path, or an empty string on cancel. A path judged too long is refused with a message and
        /// the dialog reopens.
        /// </summary>
        public static string ShowSaveFileDialog(string originalFileName, string fileExtensionFilter, bool appendExtensionFilter = true, string initialDirectory = null)
        {
            // A directory counts as passed in only if it exists. Otherwise the dialog starts in
            // DownloadDirectory, and only in that case is the user's final folder written back to
            // DownloadDirectory.
            bool passedInDir = !string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory);

            string filename = FileUtility.MakeValidFileName(originalFileName);

            string extension = string.Empty;
            try
            {
                // If GetExtension throws, extension stays empty and no extension filter is added.
                extension = Path.GetExtension(filename);
            }
            catch (ArgumentException ex)
            {
                _logger.Error(ex, "File path contains illegal characters");
            }

            string cleanFilename = filename;
            string outFilename;

            if (!string.IsNullOrWhiteSpace(extension) && extension[0] == '.')
            {
                // Strips the dot: "report.pdf" gives ".pdf" and then "pdf".
                extension = extension.Substring(1);
            }

            // Reset because the shared dialog would otherwise keep the last caller's filter.
            SaveDialog.Filter = string.Empty;
            if (!string.IsNullOrWhiteSpace(fileExtensionFilter))
            {
                SaveDialog.Filter = fileExtensionFilter;
            }

            if (appendExtensionFilter && !string.IsNullOrWhiteSpace(extension))
            {
                // The file's own extension becomes the first filter entry. For "pdf", the resource
                // format receives "PDF" and "pdf", followed by "|" and any caller filter.
                SaveDialog.Filter = string.Format(Properties.Resources.FileExtensionFilterStringFormat, extension.ToUpper(), extension) + "|" + SaveDialog.Filter;
            }


            string dirName;
            if (!passedInDir)
            {
                dirName = DownloadDirectory;
            }
            else
            {
                dirName = initialDirectory;
            }

            outFilename = string.Empty;
            bool repeat;
            do
            {
                SaveDialog.FileName = cleanFilename;
                SaveDialog.InitialDirectory = dirName;
                if (SaveDialog.ShowDialog() == true)
                {
                    string newDirName = Path.GetDirectoryName(SaveDialog.FileName);
                    // Accepts the path only when its length plus 3 is under 260. A 256-character
                    // path passes (259), while a 257-character one fails (260) and loops back.
                    if (!string.IsNullOrEmpty(newDirName) && (SaveDialog.FileName.Length + 3 < 260))
                    {
                        outFilename = SaveDialog.FileName;

                        if (!passedInDir)
                        {
                            DownloadDirectory = newDirName;
                        }
                        repeat = false;
                    }
                    else
                    {
                        // After the user dismisses the message, the loop reopens the save dialog
                        // with the original suggested name and starting folder.
                        DialogHandler.ShowLanravexMessage(Properties.Resources.PathToLongErrorCaption, Properties.Resources.PathToLongErrorDescription, null, false);
                        repeat = true;
                    }
                }
                else
                {
                    outFilename = string.Empty;
                    repeat = false;
                }
            } while (repeat);

            return outFilename;
        }

        /// <summary>
        /// Builds a small WinForms window in code with a header, body text, one text box and an OK
        /// button. It returns the typed text, or an empty string when the window is closed any
        /// other way.
        /// </summary>
        public static string ShowPromptDialog(string header, string body, string caption)
        {
            Form prompt = new Form()
            {
                Width = 370,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = FormStartPosition.CenterScreen
            };
            int lineCount = Regex.Matches(body, "\n").Count;
            System.Windows.Forms.Label headerLabel = new System.Windows.Forms.Label() { Left = 10, Top = 10, Width = 350, Text = header };
            headerLabel.Font = new System.Drawing.Font(headerLabel.Font.OriginalFontName, 16, System.Drawing.FontStyle.Bold);
            // Each control is placed below the previous one's Bottom, so the layout grows with the
            // height of the bold header font.
            System.Windows.Forms.Label bodyLabel = new System.Windows.Forms.Label() { Left = 10, Top = headerLabel.Bottom + 10, Width = 350, Text = body };
            System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox() { Left = 10, Top = bodyLabel.Bottom + 10, Width = 350 };
            System.Windows.Forms.Button confirmation = new System.Windows.Forms.Button() { Text = "Ok", Left = textBox.Right - 100, Width = 100, Top = textBox.Bottom + 5, DialogResult = DialogResult.OK };
            // The form is sized from the button. The header and text box span 10 to 360 and the
            // button spans 260 to 360, so the width becomes 390.
            prompt.Height = confirmation.Bottom + 50;
            prompt.Width = confirmation.Right + 30;
            confirmation.Click += (sender, e) => { prompt.Close(); };
            prompt.Controls.Add(headerLabel);
            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(bodyLabel);
            // AcceptButton makes Enter click OK. The button's DialogResult is what makes
            // ShowDialog return OK.
            prompt.AcceptButton = confirmation;

            // Disposes the bold header font created above, and the form, once the dialog returns.
            using (headerLabel.Font)
            using (prompt)
            {
                return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
            }
        }

        /// <summary>
        /// Starts at DownloadDirectory each time. A confirmed choice becomes the new
        /// DownloadDirectory; cancel returns null and leaves it unchanged.
        /// </summary>
        public static string ShowBrowseFolderDialog()
        {
            folderBrowserDialog.Value.SelectedPath = DownloadDirectory;
            folderBrowserDialog.Value.Description = Properties.Resources.SelectFolderText;
            if (folderBrowserDialog.Value.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DownloadDirectory = folderBrowserDialog.Value.SelectedPath;
                return folderBrowserDialog.Value.SelectedPath;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the user picks the OK (delete) button. A count of 1 uses the
        /// single-message wording, a count above 1 uses the counted wording, and 0 or less uses the
        /// generic selected-messages text.
        /// </summary>
        public static bool ShowDeleteSelectedMailsConfirmation(int deleteMailCount = 0)
        {
            string promptMessage = null;
            string okLabel = null;

            if (deleteMailCount == 1)
            {
                promptMessage = Resources.DeleteMessageConfirmationPrompt;
                okLabel = Resources.Delete;
            }
            else if (deleteMailCount > 1)
            {
                promptMessage = string.Format(Resources.DeleteCountedMessagesConfirmationPrompt, deleteMailCount);
                okLabel = string.Format(Resources.DeleteCountedMessages, deleteMailCount);
            }

            // Also covers resource strings that are blank, not only the zero-count case.
            if (string.IsNullOrWhiteSpace(promptMessage))
            {
                promptMessage = Properties.Resources.DeleteSelectedMessagesConfirmationPrompt;
            }
            if (string.IsNullOrWhiteSpace(okLabel))
            {
                okLabel = Properties.Resources.Delete;
            }
            // The positional arguments give no cancel button, a No button labelled with
            // CancelCommand that is the default, and the ad context "deleteMail". Without an
            // Application, ShowLanravexMessage returns OK, so this method returns true.
            return DialogHandler.ShowLanravexMessage(Properties.Resources.Delete, promptMessage, null, showNo: true, showIcon: true, okLabel, "", "", Properties.Resources.CancelCommand, true, null, null, false, "", false, "", null, "deleteMail") == MessageBoxEx.SelectedButton.OK;
        }
    }

}
