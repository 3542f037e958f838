/*
 * Backs the general settings screen with the shared settings, a browsing-history snapshot, a
 * Windows startup toggle, a list of other user accounts and a set of commands. Most commands only
 * forward a command name to CommandHandler, while legacy import, hardware acceleration and user
 * removal do their work here. The constructor creates every command and fills the user list once
 * from UserAccount.Accounts, leaving out the active screen name. The startup toggle reads and
 * writes the current user's Run registry key on every access instead of caching it. Removing a
 * user passes two confirmation dialogs, drops the name from the bound list, then deletes the
 * account rows and the user's files in the database folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuavaVex.Util;
using QuavaVex.Models;
using System.Collections.ObjectModel;
using QuavaVex.Properties;
using QuavaVex.Models.AddressBook;
using Microsoft.Win32;
using NuGet;
using System.Data.Linq;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using System.Windows.Media;
using System.Collections;

namespace QuavaVex.ViewModels
{
    public class GeneralSettingsControlViewModel : BindableBase
    {
        #region Data Members
        /// <summary>
        /// Shared by all instances; warnings mark default-client requests and errors record
        /// failures while removing a user.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("GeneralSettingsControlViewModel");
        /// <summary>
        /// Names of accounts other than the active one; replaced by InitUserList, trimmed by
        /// OnRemoveUserCommand, and exposed by UserList only while UserAccount.Accounts is
        /// non-null.
        /// </summary>
        private ObservableCollection<string> _UserList = new ObservableCollection<string>();
        #endregion

        #region Constructors
        public GeneralSettingsControlViewModel()
        {
            // The shared instance, so changes made through bindings are visible to every other
            // user of GeneralSettings.Instance.
            Settings = GeneralSettings.Instance;
            // Read once at construction; nothing here refreshes it, and the auto-property setter
            // raises no change notification.
            BrowsingHistory = BrowserHistory.Instance.GetHistorySnapshot();

            // The XAML CommandParameter string is passed through unchanged as the command name,
            // with no extra data.
            OnButtonCommand = new DelegateCommand<string>(commandParam =>
            {
                CommandHandler.Instance.HandleCommand(commandParam, null);
            });
            MakeWebDefaultCommand = new DelegateCommand(OnMakeWebDefaultCommand);
            MakeMailDefaultCommand = new DelegateCommand(OnMakeMailDefaultCommand);
            ExportCommand = new DelegateCommand<object>(OnExportCommand);
            ImportCommand = new DelegateCommand<object>(OnImportCommand);
            // Dispatches the full legacy import by name, unlike LegacyImportCommand, which lets
            // the user pick files.
            WizardCommand = new DelegateCommand(() =>
            {
                CommandHandler.Instance.HandleCommand("importLegacyAll", null);
            });
            LegacyImportCommand = new DelegateCommand(OnLegacyImportCommand);
            DisableHardwareAccelerationCommand = new DelegateCommand(OnDisableHardwareAcceleration);
            // Typed as IList so a list's SelectedItems can be bound; only the first item is acted
            // on.
            RemoveUserCommand = new DelegateCommand<IList>(OnRemoveUserCommand);

            // Fills _UserList once; later removals show in the view because they change this same
            // collection.
            InitUserList();
            // The setter is private and only used here, so the value stays true for the view
            // model's lifetime.
            ImportSelectedFiles = true;
        }
        #endregion

        #region Properties
        public GeneralSettings Settings
        {
            get;
            private set;
        }

        public List<HistoryData> BrowsingHistory
        {
            get;
            set;
        }

        public bool ImportSelectedFiles
        {
            get;
            private set;
        }

        /// <summary>
        /// Nothing is stored in this class: each get opens the Run key read-only and each set opens
        /// it writable, so the value always comes from the registry; no change notification is
        /// raised.
        /// </summary>
        public bool StartupWithWindows
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    // Enabled only when a QuavaVex value exists and is non-empty; a missing key, a
                    // missing value or an empty string all read as false.
                    if ((key != null && key.GetValue("QuavaVex") != null && key.GetValue("QuavaVex").ToString().Length > 0))
                    {
                        return true;
                    }
                }

                return false;
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // If the Run key cannot be opened, the change is dropped without any error
                    // reaching the view.
                    if (key != null)
                    {
                        if (value)
                        {
                            // Writes or overwrites the value with the path from
                            // UpdateHandler.GetStubExePath(true), which Windows runs at logon.
                            key.SetValue("QuavaVex", UpdateHandler.GetStubExePath(true));
                        }
                        else
                        {
                            // Only a non-empty value is deleted; an empty one stays, which the
                            // getter already reads as off.
                            if (key.GetValue("QuavaVex") != null && key.GetValue("QuavaVex").ToString().Length > 0)
                            {
                                key.DeleteValue("QuavaVex");
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// With no accounts, _UserList stays the empty collection from the field initializer.
        /// Example: Accounts {a, b, c} with active b gives {a, c}.
        /// </summary>
        private void InitUserList()
        {
            if (UserAccount.Accounts == null)
            {
                return;
            }
            _UserList = new ObservableCollection<string>(UserAccount.Accounts);
            //Remove the active user from the "other users" list
            _UserList.RemoveAll(x => x == UserAccount.ActiveScreenname);
        }


        /// <summary>
        /// Checks Accounts on every read and returns null instead of the collection while it is
        /// null, so the binding shows no list.
        /// </summary>
        public ObservableCollection<string> UserList
        {
            get
            {
                if (UserAccount.Accounts != null)
                {
                    return _UserList;
                }
                else
                {
                    return null;
                }
            }
        }

        private void LoadUserList()
        {
        }
#endregion

        #region Commands
        public System.Windows.Input.ICommand OnButtonCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand MakeWebDefaultCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand MakeMailDefaultCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand ExportCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand ImportCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand WizardCommand { get; private set; }

        public System.Windows.Input.ICommand LegacyImportCommand
        {
            get;
            private set;
        }

        public System.Windows.Input.ICommand RemoveUserCommand { get; private set;}

        public System.Windows.Input.ICommand DisableHardwareAccelerationCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Both default-client commands only log a warning and dispatch a CommandData by name; they
        /// do no registration themselves.
        /// </summary>
        private void OnMakeWebDefaultCommand()
        {
            _logger.Warn("Setting Gold as default web client.");
            CommandHandler.Instance.HandleCommand(new CommandData("RegisterWebDefaultURI"));
        }

        private void OnMakeMailDefaultCommand()
        {
            _logger.Warn("Setting Gold as default mail client.");
            CommandHandler.Instance.HandleCommand(new CommandData("RegisterMailtoURI"));
        }

        /// <summary>
        /// The parameter is ignored; export and import are dispatched by name only.
        /// </summary>
        private void OnExportCommand(object parameter)
        {
            CommandHandler.Instance.HandleCommand(new CommandData("Export"));
        }

        private void OnImportCommand(object parameter)
        {
            CommandHandler.Instance.HandleCommand(new CommandData("Import"));
        }
        /// <summary>
        /// The dialog opens in the first located legacy install's AppData path. With no installs it
        /// opens in a LANRAVEX folder under common application data, or in that root if the folder
        /// is missing. Example: no installs and no LANRAVEX folder gives the common application
        /// data root.
        /// </summary>
        private void OnLegacyImportCommand()
        {
            var installs = LegacyClientLocator.GetInstalls();

            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            if (0 < installs.Count)
            {
                fileDialog.InitialDirectory = installs[0].AppDataPath;
            }
            else
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                fileDialog.InitialDirectory = Path.Combine(appData, "LANRAVEX");
                if (!Directory.Exists(fileDialog.InitialDirectory))
                {
                    fileDialog.InitialDirectory = appData;
                }
            }
            fileDialog.DefaultExt = "";
            // With multiple selection, all chosen files go to a single ImportPfcFiles call.
            fileDialog.Multiselect = true;
            fileDialog.Filter = Resources.LegacyImportDlgFilter;

            fileDialog.Title = Resources.LegacyImportDlgTitle;
            // ShowDialog returns bool?, so comparing with true makes both false (cancel) and null
            // mean no import.
            if (true == fileDialog.ShowDialog())
            {
                // The importer is disposed as soon as ImportPfcFiles returns or throws.
                using (LegacyImport imp = new LegacyImport())
                {
                    imp.ImportPfcFiles(fileDialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Applies the setting's current value process-wide instead of toggling it, so it must run
        /// after the binding has updated DisableCYVINIXHardwareAcceleration.
        /// </summary>
        private void OnDisableHardwareAcceleration()
        {
            if (Settings.DisableCYVINIXHardwareAcceleration)
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }
            else
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
            }
        }
        /// <summary>
        /// Refuses to run while a legacy import is in progress. Otherwise it takes the first
        /// selected item and asks for confirmation, then shows a second dialog: OK deletes, No
        /// dispatches the settings command for general - myData, and any other answer does nothing.
        /// Every exception, including those from dialogs or file deletion, is logged and swallowed.
        /// </summary>
        public void OnRemoveUserCommand(IList selectedUser)
        {
            try
            {
                if (LegacyImport.IsImporting)
                {
                    DialogHandler.ShowLanravexMessage(Resources.DeleteUserImportInProgressTitle,
                                             Resources.DeleteUserImportInProgressMessage,
                                             null, false, true, "", "", "", "", false, null, null, false);
                    return;
                }

                if (selectedUser != null && selectedUser.Count > 0)
                {
                    // ToString on the selected item gives the screen name; any further selected
                    // items are ignored.
                    string userToRemove = selectedUser[0].ToString();

                    string text = string.Format(Resources.DeleteUserWarningText, userToRemove);

                    var result = DialogHandler.ShowLanravexMessage(
                        Resources.DeleteUserWarningHeading,
                        text,
                        "", false, true,
                        Resources.BrowserSettingRemove);

                    if (result == MessageBoxEx.SelectedButton.OK)
                    {
                        string backupText = string.Format(Resources.CreateBackupText, userToRemove);

                        var backupResult = DialogHandler.ShowLanravexMessage(
                            Resources.DeleteUserWarningHeading,
                            Resources.DeleteUserSecondWarningText,
                            "", true, true,
                            Resources.Continue,
                            "", "", backupText);

                        if (backupResult == MessageBoxEx.SelectedButton.OK)
                        {
                            // The name leaves the bound list before the database work, so it
                            // disappears from the view even when no matching row is found.
                            _UserList.RemoveAll(u => u == userToRemove);
                            // Rows are matched by exact Screenname inside the context that
                            // WithContext supplies.
                            Database.Instance.WithContext((globalContext) =>
                            {
                                //Assert table[UserAccount] exists
                                var users = Database.Instance.GetTable<UserAccount>(globalContext);

                                if (users != null)
                                {
                                    //Find the user profile by screenname within the db
                                    var existingUserAccounts = users.Where(d => d.Screenname == userToRemove);

                                    //Assert an existing UserAccount is found
                                    if (existingUserAccounts.Any())
                                    {
                                        // DeleteAllOnSubmit only queues the rows; files below are
                                        // removed only after Submit returns without throwing, and
                                        // only when a matching account existed.
                                        users.DeleteAllOnSubmit(existingUserAccounts);
                                        //Permanently remove record
                                        Database.Instance.Submit(globalContext);

                                        DirectoryInfo dir = new DirectoryInfo(Database.Instance.Folder);
                                        // Matches every file named after the user with any
                                        // extension, such as alice.db and alice.log for alice, in
                                        // the top level of the database folder only.
                                        foreach (var file in dir.EnumerateFiles(userToRemove + ".*"))
                                        {
                                            // Remove the user's local database files
                                            file.Delete();
                                        }
                                    }
                                }
                            });
                        }
                        else if (backupResult == MessageBoxEx.SelectedButton.No)
                        {
                            // No skips all deletion and opens the general - myData settings page
                            // through CommandHandler.
                            CommandHandler.Instance.HandleCommand(new CommandData("settings", "general - myData"), null);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The command returns normally after logging, and the list removal above is not
                // undone.
                _logger.Error(e, "Exception while removing user.");

            }
        }

        #endregion
    }
}
