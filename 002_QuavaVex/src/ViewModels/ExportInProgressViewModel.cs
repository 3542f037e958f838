/*
 * Drives the progress window for a database export or import. SetContext takes an ExportInfo,
 * records whether the run is an export, and starts DatabaseBackup.RunExport or RunImport. The
 * completion callback is marshalled onto the UI thread at DataBind priority, where
 * ExportOrImporteComplete sets any error text, flags completion, restores the window and focuses
 * it. The _exporting flag picks every resource string, so titles and messages come in an export
 * set and an import set. A failed import password opens a PasswordInput dialog, and entering a new
 * password calls SetContext again on the same ExportInfo.
 */
using QuavaVex.Properties;
using QuavaVex.Util;
using NLog;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows;

namespace QuavaVex.ViewModels
{
    class ExportInProgressViewModel : BindableBase, IObjectContextContainer
    {
        public bool _exporting = true;
        public bool _exportComplete = false;
        public string _fileName = "";
        /// <summary>
        /// Starts with the export title. The import branch of SetContext overwrites it before the
        /// run begins.
        /// </summary>
        private string _windowTitle = Resources.ExportInProgressTitle;
        string _CompletionErrorMessage = "";
        private WindowState _wState;
        private Visibility _wVisibility;

        public bool ExportComplete
        {
            get { return _exportComplete; }
            set
            {
                if (_exportComplete != value)
                {
                    _exportComplete = value;
                    OnPropertyChanged(() => ExportComplete);
                    // Picks one of four titles from two flags. An export that has finished shows
                    // ExportCompleteTitle, and an import still running shows
                    // ExportImportInProgressTitle. The title only changes when the completion
                    // value actually changes.
                    if (_exporting)
                        WindowTitle = _exportComplete ? Resources.ExportCompleteTitle : Resources.ExportInProgressTitle;
                    else
                        WindowTitle = _exportComplete ? Resources.ExportImportCompleteTitle : Resources.ExportImportInProgressTitle;
                }
            }
        }

        public bool IsExport
        {
           get 
           {
               return _exporting;
           }
        }

        /// <summary>
        /// Computed from _exporting on each read, with no stored copy.
        /// </summary>
        public string InProgressMessage
        {
            get
            {
                return _exporting ? Resources.ExportInProgressMessage : Resources.ExportImportInProgressMessage;
            }
        }

        public string ProgressCompleteMessage
        {
            get
            {
                return _exporting ? Resources.ExportCompleteMessage : Resources.ExportImportCompleteMessage;
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName != value)
                {
                    _fileName = value;
                    OnPropertyChanged(() => FileName);
                }
            }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged(() => WindowTitle);
                }
            }
        }

        public string CompletionErrorMessage
        {
            get { return _CompletionErrorMessage; }
            set
            {
                if (_CompletionErrorMessage != value)
                {
                    _CompletionErrorMessage = value;
                    OnPropertyChanged(() => CompletionErrorMessage);
                }
            }
        }
        public WindowState WState
        {
            get { return _wState; }
            set
            {
                if (_wState != value)
                {
                    _wState = value;
                    OnPropertyChanged(() => WState);

                }
            }
        }
        public Visibility WVisibility
        {
            get { return _wVisibility; }
            set
            {
                if (_wVisibility != value)
                {
                    _wVisibility = value;
                    OnPropertyChanged(() => WVisibility);

                }
            }
        }

        private void ExportOrImporteComplete(string results)
        {
            // A non-empty result is treated as error detail and appended to the export or import
            // error prefix. A null or empty result leaves CompletionErrorMessage unchanged.
            if (!string.IsNullOrEmpty(results))
            {
                CompletionErrorMessage = (_exporting ? Resources.ExportCompleteError: Resources.ExportImportCompleteError) + results; 
            }
            ExportComplete = true;
            // Restores the window to Normal and makes it visible, so a minimized or hidden
            // progress window comes back when the work ends.
            WState = System.Windows.WindowState.Normal;
            WVisibility = Visibility.Visible;

            WindowManager.Instance.ShowFormByName("QuavaVex.Views.ExportInProgress", string.Empty, false).Focus();
        }

        public void SetContext(object context)
        {
            // Any context that is not an ExportInfo is ignored and no work starts.
            ExportInfo info = context as ExportInfo;
            if (info != null)
            {
                FileName = info.FileName;
                _exporting = info.IsExport;
                if (_exporting)
                { 
                    // The callback may arrive off the UI thread, so completion handling is queued
                    // through WindowManager.UiThreadRunAsync before any bound property is touched.
                    DatabaseBackup.Instance.RunExport(info.FileName, false, info.Password, result => WindowManager.UiThreadRunAsync(() => ExportOrImporteComplete(result), System.Windows.Threading.DispatcherPriority.DataBind));
                }
                else
                {
                    // Set directly because ExportComplete is still false, so its setter would not
                    // run and the export title would remain.
                    _windowTitle = Resources.ExportImportInProgressTitle;
                    OnPropertyChanged(() => WindowTitle);
                    DatabaseBackup.Instance.RunImport(info.FileName, info.Password, result => WindowManager.UiThreadRunAsync(() => ExportOrImporteComplete(result), System.Windows.Threading.DispatcherPriority.DataBind), pw =>
                    {
                        var passwordInput = new Views.PasswordInput(Resources.DatabaseExportPwRetryForImport,
                            updatedPw =>
                            {
                                // Stores the retried password on the same ExportInfo and re-enters
                                // SetContext, which starts a fresh RunImport with the new
                                // password.
                                info.Password = updatedPw;
                                SetContext(info);
                            },
                            null,
                            null,
                            false,
                            maybeUpdatedPw =>
                            {
                                foreach (Window window in Application.Current.Windows)
                                {
                                    // If the window is backed by the ExportInProgress VM, close it
                                    // so that the user gets a "blank" password window.
                                    if (window.DataContext == this)
                                    {
                                        // The window is looked up by its DataContext, so only the
                                        // window bound to this instance is marked complete and
                                        // closed; the loop stops at the first match.
                                        ExportComplete = true;
                                        window.Close();
                                        break;
                                    }
                                }
                            }
                        );
                        // Owned by the main window and shown modally, so the user must answer the
                        // password prompt before returning to it.
                        passwordInput.Owner = Application.Current.MainWindow;
                        passwordInput.ShowDialog();
                    });
                }
            }
        }
    }
}
