using System;
using System.Data.Linq;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.ViewModels;
using QuavaVex.Views;

namespace QuavaVex.Util
{
    /// <summary>
    /// Background work on the databases: the backup copies made after sign-on, export to and
    /// import from a password-protected file, and the queued mail data and attachment downloads.
    /// </summary>
    public class DatabaseBackup
    {
        static NLog.Logger _logger = NLog.LogManager.GetLogger("DatabaseBackup");
        public static DatabaseBackup Instance { get; } = new DatabaseBackup();

        readonly object _lock = new object();
        CancellationTokenSource _cts = new CancellationTokenSource();
        Task _backupTask, _emailDataTask, _attachmentsTask;

        public bool IsReady()
        {
            Task running;
            lock (_lock) running = _backupTask;
            if (running != null && Task.CurrentId != running.Id)
                running.Wait();
            return true;
        }

        public void Backup(int delayMilliseconds = 0)
        {
            lock (_lock)
            {
                if (_backupTask != null && !_backupTask.IsCompleted)
                    return;
                var token = _cts.Token;
                string user = UserAccount.ActiveScreenname;
                _backupTask = Task.Run(async () =>
                {
                    await Task.Delay(delayMilliseconds, token).ConfigureAwait(false);
                    BackupOne(Database.Instance.OpenGlobalContext(), null, token);
                    if (!string.IsNullOrEmpty(user))
                        BackupOne(Database.Instance.OpenUserContext(user), user, token);
                }, token);
            }
        }

        void BackupOne(DataContext source, string userName, CancellationToken token)
        {
            using (source)
            {
                if (token.IsCancellationRequested || !(source?.Connection is SQLiteConnection from))
                    return;
                using (var to = Database.Instance.OpenBackupConnection(out DataContext backupContext, false, userName))
                using (backupContext)
                {
                    if (to == null)
                        return;
                    from.BackupDatabase(to, "main", "main", -1, null, 0);
                    _logger.Info("Backup done for {0}", userName ?? "common");
                }
            }
        }

        /// <summary>
        /// Stops the backup and downloads in progress and waits for them, then calls onEnded.
        /// </summary>
        public void EndBackup(Action onEnded)
        {
            Task[] running;
            lock (_lock)
            {
                _cts.Cancel();
                _cts = new CancellationTokenSource();
                running = new[] { _backupTask, _emailDataTask, _attachmentsTask };
                _backupTask = _emailDataTask = _attachmentsTask = null;
            }
            foreach (var task in running)
            {
                try
                {
                    if (task != null && Task.CurrentId != task.Id)
                        task.Wait();
                }
                catch (AggregateException) { }
            }
            onEnded?.Invoke();
        }

        public Task BackupLoadEmailData(Action<string> statusCallback)
        {
            lock (_lock)
            {
                if (_emailDataTask != null && !_emailDataTask.IsCompleted)
                    return null;
                var token = _cts.Token;
                return _emailDataTask = Task.Run(() => EmailModel.Instance.ThreadpoolDownloadEmailData(token, statusCallback), token);
            }
        }

        public void DownloadAttachments()
        {
            lock (_lock)
            {
                if (_attachmentsTask != null && !_attachmentsTask.IsCompleted)
                    return;
                var token = _cts.Token;
                _attachmentsTask = Task.Run(() => EmailModel.Instance.ThreadpoolDownloadEmailAttachments(token), token);
            }
        }

        public void Export(CommandData commandData)
        {
            string fileName = DialogHandler.ShowSaveFileDialog(string.Empty, Resources.ExportDlgFilter);
            if (!string.IsNullOrEmpty(fileName))
                AskPasswordThenShowProgress(Resources.DatabaseExportPwForExport, Resources.ExportDlgTitle, fileName, true);
        }

        public void ImportFromExportFile(CommandData commandData)
        {
            foreach (var fileName in DialogHandler.ShowOpenFileDialog(Resources.ExportDlgFilter) ?? new string[0])
            {
                AskPasswordThenShowProgress(Resources.DatabaseExportPwForImport, Resources.ExportImportDlgTitle, fileName, false);
                break;
            }
        }

        void AskPasswordThenShowProgress(string prompt, string title, string fileName, bool isExport)
        {
            var passwordInput = new PasswordInput(prompt, password =>
                WindowManager.Instance.FormByName(new CommandData
                {
                    form = "QuavaVex.Views.ExportInProgress",
                    forceNewWindow = true,
                    ContextObject = new ExportInfo(fileName, password, isExport)
                }), title, null, isExport);
            passwordInput.Owner = System.Windows.Application.Current.MainWindow;
            passwordInput.ShowDialog();
        }

        /// <summary>
        /// Copies the signed-on user's database into fileName, protected by password (plain when it is empty). done gets
        /// null on success or the error text.
        /// </summary>
        public void RunExport(string fileName, bool synchronous, string password, Action<string> done)
        {
            Action work = () => done(CopyUserDatabase(fileName, password, true));
            if (synchronous) work(); else Task.Run(work);
        }

        /// <summary>
        /// Replaces the signed-on user's data with an exported file. When the password does not
        /// open the file, wrongPassword gets it instead of done being called.
        /// </summary>
        public void RunImport(string fileName, string password, Action<string> done, Action<string> wrongPassword)
        {
            Task.Run(() =>
            {
                try
                {
                    using (var file = OpenFile(fileName, password))
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master", file))
                        cmd.ExecuteScalar();
                }
                catch (SQLiteException ex)
                {
                    _logger.Warn(ex, "Import file {0} did not open with the given password", fileName);
                    WindowManager.UiThreadRunAsync(() => wrongPassword?.Invoke(password));
                    return;
                }
                done(CopyUserDatabase(fileName, password, false));
            });
        }

        static SQLiteConnection OpenFile(string fileName, string password)
        {
            var connection = new SQLiteConnection(string.Format(Database.BackupDataSourceTemplate, fileName));
            if (!string.IsNullOrEmpty(password))
                connection.SetPassword(password);
            connection.Open();
            return connection;
        }

        static string CopyUserDatabase(string fileName, string password, bool toFile)
        {
            try
            {
                bool plainExport = toFile && string.IsNullOrEmpty(password);
                using (var userContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                using (var file = plainExport ? null : OpenFile(fileName, password))
                {
                    var user = userContext?.Connection as SQLiteConnection;
                    if (user == null)
                        return "No user database is open.";
                    // The engine backs up only between databases encrypted alike; VACUUM INTO with an empty key writes a plain copy,
                    // and a plain file is imported into an encrypted user database through a copy encrypted with a throw-away key.
                    if (plainExport)
                        VacuumInto(user, fileName, string.Empty);
                    else if (toFile)
                        user.BackupDatabase(file, "main", "main", -1, null, 0);
                    else if (string.IsNullOrEmpty(password) && Database.Instance.PasswordProtected)
                    {
                        string copy = Path.GetTempFileName(), key = Guid.NewGuid().ToString("N");
                        try
                        {
                            VacuumInto(file, copy, key);
                            using (var encrypted = OpenFile(copy, key))
                                encrypted.BackupDatabase(user, "main", "main", -1, null, 0);
                        }
                        finally { File.Delete(copy); }
                    }
                    else
                        file.BackupDatabase(user, "main", "main", -1, null, 0);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "{0} of {1} failed", toFile ? "Export" : "Import", fileName);
                return ex.Message;
            }
        }

        static void VacuumInto(SQLiteConnection source, string fileName, string key)
        {
            File.Delete(fileName);
            using (var cmd = new SQLiteCommand("VACUUM INTO @file", source))
            {
                cmd.Parameters.Add(new SQLiteParameter("@file", new Uri(fileName).AbsoluteUri + "?key=" + key));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
