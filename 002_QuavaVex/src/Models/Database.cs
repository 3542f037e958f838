/*
 * Keeps one shared object that opens and manages SQLite files. There is one common database for
 * the app and one database per user, each used through LINQ to SQL DataContexts. User files are
 * keyed either with a password decrypted from a per-user .dat file (DPAPI) or with a password
 * derived from the user's active GUID. Open connections are shared through two static
 * dictionaries, one keyed by user name and one by owning context, and a connection is disposed
 * only when its last owner lets go. When a file will not open, the open paths try several
 * recoveries in turn: re-keying between encrypted and plain, copying from .backup files, repairing
 * the SQLite header, and moving the bad file aside. A write test runs once per file per session.
 * Init must run before most calls; it opens the common database first and then the active user's
 * database, and most helpers call Init themselves.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.ApplicationInsights;
using Microsoft.Practices.Prism.PubSubEvents;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuavaVex.Models
{
    /// <summary>
    /// A single shared instance, reached through Instance; the constructor is private. Its static
    /// dictionaries and locks are shared by every context and holder type nested in it.
    /// </summary>
    public class Database
    {
        #region V2 Encryption
        /// <summary>
        /// Null until HasV2Common first checks the disk; after that it holds the cached answer.
        /// </summary>
        private bool? _hasV2Common = null;
        /// <summary>
        /// Set by OpenUserContextV2 only after a user database opened with a live connection.
        /// </summary>
        public string LastUserWithV2Encryption { get; set; }
        /// <summary>
        /// ClearTestMemoryDatabase switches the active user to this name, and
        /// InternalOpenUserContext refuses names that start with it when there is no UI dispatcher.
        /// </summary>
        public const string MEMORY_DB_CLEARED_FAKE_USER = "xtestmemorydbcleared";
        /// <summary>
        /// COMMON_USER_NAME returns this name only while FORCE_NEW_GLOBAL_DB is true; HasV2Common
        /// checks whether a file with this name exists.
        /// </summary>
        public const string V2_COMMON_USER_NAME = "2common";
        public const string OLD_BACKUP_COMMON_USER_NAME = "common";
        public const int MAX_VARIABLES = 950; // This number comes from the sqlite page that mentions the maximum # of variables.  This rounded value might need dynamic reduction with later versions.

        /// <summary>
        /// Diagnostic text. OpenUserContext resets it to an empty string, and the V2 open steps
        /// then add to it, so it describes only the most recent open.
        /// </summary>
        public string LastUserEncryptionStatus { get; set; }
        /// <summary>
        /// Returns the whole accumulated text, not just the addition.
        /// </summary>
        public string AppendToLastUserEncryptionStatus(string addition)
        {
            LastUserEncryptionStatus += addition;
            return LastUserEncryptionStatus;
        }

        /// <summary>
        /// Opens a user's .backup file and returns its connection, with the context in the out
        /// parameter. It uses the V1 path when client encryption is off. Otherwise it opens with
        /// the V2 password and, if that fails, deletes the unreadable backup so a new empty one is
        /// started. It returns null on any exception.
        /// </summary>
        public SQLiteConnection OpenBackupConnection(out DataContext context, bool noPwForBackup = false, string userName = null, string extension = null)
        {
            // Opening without a password only has a meaning when files are encrypted at all, so
            // the flag is dropped otherwise.
            if (!PasswordProtected) noPwForBackup = false;
            if (!GlobalDbClientEncryption) return OpenBackupConnectionV1(out context, noPwForBackup, userName, extension);
            context = null;
            if (string.IsNullOrWhiteSpace(extension)) extension = _backupExtension;
            if (null == userName) userName = COMMON_USER_NAME;
            // The common database always takes the V1 helper and is opened with noPwForBackup set
            // to true.
            if (COMMON_USER_NAME == userName) return DbConnectIonAndContext(out context, true, userName, extension);
            string path = GetFileFullUserPath(userName) + extension;
            SQLiteConnection connO = null;
            try
            {
                // newPasswordOnly is false, so the helper may open the file with an empty password
                // and then re-key it to the V2 password.
                connO = Instance.OpenBackupConnectionFromNewDb(out context, noPwForBackup, userName, extension, false, true);
                if ((null == connO) || (null == context))
                {
                    _logger.LogOnce(LogLevel.Warn, "Backup file: {0} did not open.  Starting a new backup.", path);
                    // A failed open of an existing file means the file is unreadable, so it is
                    // deleted and recreated. With no file at all, the create itself failed.
                    if (File.Exists(path))
                    {
                        Instance.DeleteDatabaseFile(path);
                        connO = Instance.OpenBackupConnectionFromNewDb(out context, noPwForBackup, userName, extension, false, true);
                        if (null == connO)
                        {
                            _logger.LogOnce(LogLevel.Warn, "Backup File: {0} unable to open or restart backup", path);
                            Metrics.Instance.TrackDiagnostic("Db_backup_unable_to_open");
                        }
                        else
                        {
                            _logger.LogOnce(LogLevel.Warn, "Backup File: {0}  wiped and restarted.", path);
                            Metrics.Instance.TrackDiagnostic("Db_backup_file_restarted");
                        }
                    }
                    else if (null == connO)
                    {
                        _logger.LogOnce(LogLevel.Warn, "Backup File: {0}  no existing file, but unable to open.", path);
                        Metrics.Instance.TrackDiagnostic("Db_backup_file_did_not_create");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogOnce(LogLevel.Error, e, "Unable to open the backup file: {0}", path);
                Metrics.Instance.TrackDiagnostic("Db_backup_file_open_exception");
                // Callers see only a null connection; the exception is logged and tracked, not
                // rethrown.
                connO = null;
            }
            return connO;
        }

        /// <summary>
        /// Opening steps, in order. (1) Reuse a connection already cached for the user. (2) If a V1
        /// .dat file exists, open the backup and the main file with the V1 password, re-key both to
        /// the V2 password and delete the .dat. (3) Otherwise open with the V2 password. (4) If
        /// that fails, move the file aside, restore from backup and retry. (5) If the active GUID
        /// is temporary, re-key with the permanent one.
        /// </summary>
        public UserDbContext OpenUserContextV2(string inUserName = null, bool backupBadFiles = true)
        {
            UserDbContext result = null;
            // May insert a new row into the global users table when the name is unknown.
            UserAccount user = GetUserForName(inUserName);
            if ((null != user) && !String.IsNullOrEmpty(user.Screenname))
            {
                string datFileName = DatFilePath(user.Screenname);
                // Lookup and owner registration happen under one lock, so DropAUseOfAConnection
                // cannot dispose the connection between the two.
                lock (_connectionCollectionsLock)
                {
                    if (_connectionByUser.TryGetValue(user.Screenname, out SQLiteConnection connection))
                    {
                        // reusedConnection true skips table creation and schema upgrade, since the
                        // connection was already set up.
                        result = OpenUserContextForConnection(connection, user.Screenname, true);
                        if (result != null)
                        {
                            // Registering the new context as an owner keeps the shared connection
                            // alive until this context is disposed.
                            _connectionByOwner[result] = connection;
                            LastUserEncryptionStatus = "User DB Connection re-used for user: " + user.Screenname;
                        }
                        return result;
                    }
                }
                // createNewIfNeeded is true, so a user with no active GUID gets one here and the
                // password can be derived from it.
                string password = GeneratePassword(user, true);
                // The presence of the .dat file is what marks a file as V1-encrypted.
                if (IsOldEncryption(datFileName))
                {
                    bool finisheFromBackupFile = false;
                    try
                    {
                        // The backup is converted first. If that throws, the flag below makes the
                        // backup file get deleted once the main file has been converted.
                        using (var backupConnection = OpenBackupConnectionV1(out DataContext backupContext, false, user.Screenname))
                        {
                            // ChangePassword re-keys the whole file. An empty string leaves it
                            // unencrypted when password protection is off.
                            backupConnection?.ChangePassword(PasswordProtected ? password : string.Empty);
                            if (null != backupContext?.Connection)
                            {
                                LastUserEncryptionStatus = "User backup file converted to V2 ";
                            }
                            backupContext?.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                        finisheFromBackupFile = true;
                    }
                    try
                    {
                        // Opens with the .dat-derived V1 password. The re-key on the next line
                        // then moves the file to the V2 password.
                        result = OpenUserContextV1(user.Screenname, true);
                        (result.Connection as SQLiteConnection)?.ChangePassword(PasswordProtected ? password : string.Empty);
                        if (null != result?.Connection)
                        {
                            LastUserEncryptionStatus = LastUserEncryptionStatus + "User database converted to V2 for: " + user.Screenname;
                        }
                        // The .dat is deleted only after the re-key, so a throw before this point
                        // leaves the file marked V1 for the next attempt.
                        File.Delete(datFileName);
                        if (finisheFromBackupFile)
                        {
                            // The backup could not be converted to the V2 password, so it is
                            // removed rather than left under the old key.
                            string backupPath = GetFileFullUserPath(user.Screenname) + _backupExtension;
                            if (File.Exists(backupPath))
                            {
                                DeleteDatabaseFile(backupPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Error, ex, "Hum - not really v1 encryption.  (the .dat file exists.)");
                    }
                }
                // Reached when no V1 file existed or the conversion threw.
                if (null == result)
                {
                    result = OpenUserContextFromNewDb(user);
                    if (null == result)
                    {
                        string filePath = GetFileFullUserPath(user.Screenname);
                        // Moves the unreadable file aside and copies its .backup into place. When
                        // there is no backup, the file ends up as .bad and the retry creates a new
                        // empty database.
                        DbArchiveFile(filePath, false);
                        result = OpenUserContextFromNewDb(user);
                        if (null == result)
                        {
                            _logger.LogOnce(LogLevel.Warn, "User File: {0} unable to open user file or rollback to backup!", filePath);
                            Metrics.Instance.TrackDiagnostic("Db_Init_V2_unable_to_open_userDB_or_backup");
                        }
                        else
                        {
                            _logger.LogOnce(LogLevel.Warn, "User File: {0} did not open.  Backup used.", filePath);
                            Metrics.Instance.TrackDiagnostic("Db_Init_V2_userDB_replaced_by_backup");
                        }
                    }
                }
            }
            else
            {
                _logger.LogOnce(LogLevel.Error, "Attempt to open an unknown user: {0}", (null == user) || String.IsNullOrEmpty(user.Screenname) ? "[no matched user name]" : user.Screenname);
                return null;
            }
            if (null != result?.Connection)
            {
                LastUserWithV2Encryption = user?.Screenname;
                // A non-empty value from NeedToChangeActiveGuid triggers re-keying the open file
                // with the password derived from that GUID.
                if (PasswordProtected)
                {
                    string guid = user.NeedToChangeActiveGuid(null);
                    if (!string.IsNullOrEmpty(guid))
                    {
                        try
                        {
                            user.DbGeneratedId = string.Empty;
                            // Also replaces the cached V2 password for the user, so later
                            // GeneratePassword calls return the new one.
                            string newPassword = GenerateGuidPassword(user, guid);
                            if ((result?.Connection as SQLiteConnection) is SQLiteConnection connection)
                            {
                                connection.ChangePassword(newPassword);
                                // The GUID change is recorded only after the file has been
                                // re-keyed with it.
                                user.ChangedActiveGuid(guid, null);
                            }
                        }
                        catch (Exception)
                        {
                            _logger.LogOnce(LogLevel.Error, "Failure attempting to convert to permanent password.");
                            LastUserEncryptionStatus += " Unable to convert from temporary to permanent password.";
                            // The context is already open here, but the caller receives null and
                            // treats the open as failed.
                            return null;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Derives the V2 password with PBKDF2 (Rfc2898DeriveBytes, HMAC-SHA1 by default) over the
        /// GUID, using a fixed salt and 1019 iterations. It takes 128 bytes and Base64-encodes them
        /// into 172 characters (43 groups of 4). A null or empty GUID returns null and caches
        /// nothing.
        /// </summary>
        private string GenerateGuidPassword(UserAccount user, string guid)
        {
            string password = null;
            if (!string.IsNullOrEmpty(guid))
            {
                // The salt is part of every derived password. Changing it changes all V2
                // passwords, and existing V2 files could then no longer be opened.
                byte[] preface = Encoding.UTF8.GetBytes("<GUID_PASSWORD_SALT>");

                // Generate the password to use when creating or opening the DB
                using (var pwSource = new Rfc2898DeriveBytes(guid, preface, 1019))
                    password = Convert.ToBase64String(pwSource.GetBytes(128));
                // The cache is keyed by screenname and holds the Base64 text the file is keyed
                // with.
                _v2EncryptedPwdByUser[user.Screenname] = password;
            }
            return password;
        }

        /// <summary>
        /// This method returns the V2 password of the user, generated from the user's active GUID.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="createNewIfNeeded"></param>
        /// <returns></returns>
        public string GeneratePassword(UserAccount user, bool createNewIfNeeded = false)
        {
            // The cache is checked first. On a miss the password is derived from the active GUID,
            // and createNewIfNeeded decides whether a GUID may be created. With no GUID the result
            // is null and nothing is cached, so callers must check for null.
            string password = null;
            if (!_v2EncryptedPwdByUser.TryGetValue(user.Screenname, out password))
            {
                string guid = user.GetActiveGuid(createNewIfNeeded, null);
                password = GenerateGuidPassword(user, guid);
            }
            return password;
        }

        /// <summary>
        /// Records the context as an owner of its connection and the connection as the user's
        /// shared connection. A backup is stored under "name_backup", so it never replaces the main
        /// file's entry.
        /// </summary>
        private void TrackContextsAndConnectionsByUser(string userName, UserDbContext context, bool isBackup = false)
        {
            if ((null != context) && !String.IsNullOrEmpty(userName))
            {
                lock (_connectionCollectionsLock)
                {
                    if (context.Connection is SQLiteConnection connection)
                    {
                        if (isBackup) userName = userName + "_backup";
                        _connectionByOwner[context] = connection;
                        _connectionByUser[userName] = connection;
                        connection = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a connection, sets the password only when it is non-empty, opens it and wraps it
        /// in a user context that creates the tables. A wrong password shows up either at Open or
        /// at the first statements, and either way the catch closes the connection. With willRetry
        /// true the method returns null; otherwise it rethrows for the caller's fallback.
        /// </summary>
        UserDbContext OpenAndTestUserDbFile(string filePath, string userName, string password, bool willRetry = true, bool isBackup = false)
        {
            UserDbContext result = null;
            SQLiteConnection connection = null;
            try
            {
                // CreateDbConnection may ignore the path and return an in-memory database while a
                // test override is set or the app has no file database.
                connection = Database.CreateDbConnection("Data Source={0};Version=3;", filePath);
                if (!string.IsNullOrEmpty(password)) connection.SetPassword(password);
                connection.Open();
                result = OpenUserContextForConnection(connection, userName);
            }
            catch (Exception ex)
            {
                result = null;
                try
                {
                    connection?.Close();
                    connection?.Dispose();
                }
                catch (Exception)
                {
                }
                if (!willRetry) throw ex;
            }
            // TrackContextsAndConnectionsByUser does nothing for a null result, so a failed open
            // leaves no entry behind.
            TrackContextsAndConnectionsByUser(userName, result, isBackup);
            return result;
        }

        /// <summary>
        /// Opens a user's backup file with the V2 password. When that fails and newPasswordOnly is
        /// false, it opens the file with an empty password, letting that attempt throw, and re-keys
        /// it to the wanted password. It returns the context's connection, or null.
        /// </summary>
        public SQLiteConnection OpenBackupConnectionFromNewDb(out DataContext context, bool noPwForBackup = false, string userName = null, string extension = null, bool newPasswordOnly = false, bool createNewPasswordIfNeeded = true)
        {
            context = null;
            if (!PasswordProtected) noPwForBackup = false;
            UserAccount user = GetUserForName(userName);
            if ((null != user) && !String.IsNullOrEmpty(user.Screenname))
            {
                // An empty password makes OpenAndTestUserDbFile skip SetPassword, which is how an
                // unencrypted backup is opened.
                string password = noPwForBackup ? string.Empty : GeneratePassword(user, createNewPasswordIfNeeded);
                if (password != null)
                {
                    string filePath = DBFilePath(user.Screenname, extension);
                    context = OpenAndTestUserDbFile(filePath, user.Screenname, password, true, true);
                    // This fallback covers a backup that still holds no password.
                    if (!newPasswordOnly && (null == context))
                    {
                        // willRetry is false, so a failure here throws to the caller;
                        // OpenBackupConnection catches it.
                        context = OpenAndTestUserDbFile(filePath, user.Screenname, string.Empty, false, true);
                        (context?.Connection as SQLiteConnection).ChangePassword(noPwForBackup ? string.Empty : password);
                    }
                    else if (noPwForBackup)
                        (context?.Connection as SQLiteConnection)?.ChangePassword(string.Empty);
                }
            }
            return (context?.Connection as SQLiteConnection);
        }

        /// <summary>
        /// Opens a user file with the V2 password, or unencrypted when protection is off, unless
        /// newPasswordOnly forces the password. On failure it opens with the opposite setting and
        /// re-keys to the wanted one. Example with protection on: try the password; if that fails,
        /// open with an empty password, then ChangePassword(password) to encrypt. With protection
        /// off: try empty; if that fails, open with the password, then ChangePassword("") to
        /// decrypt.
        /// </summary>
        public UserDbContext OpenUserContextFromNewDb(UserAccount user, string newPassword = null, bool newPasswordOnly = false, bool createNewPasswordIfNeeded = true)
        {
            UserDbContext result = null;
            if ((null != user))
            {
                // A file still marked V1 by its .dat cannot be opened with a V2 password, so the
                // method refuses it in newPasswordOnly mode.
                if (newPasswordOnly && IsOldEncryption(DatFilePath(user.Screenname))) return null;
                if (newPassword == null) newPassword = GeneratePassword(user, createNewPasswordIfNeeded);
                if (newPassword != null)
                {
                    try
                    {
                        string filePath = DBFilePath(user.Screenname);
                        result = OpenAndTestUserDbFile(filePath, user.Screenname, (newPasswordOnly || PasswordProtected) ? newPassword : string.Empty);
                        // The fallback runs only when newPasswordOnly is false, and it throws on
                        // failure because willRetry is false. The catch below turns that into
                        // null.
                        if (!newPasswordOnly && (null == result))
                        {
                            result = OpenAndTestUserDbFile(filePath, user.Screenname, PasswordProtected ? string.Empty : newPassword, false);
                            (result?.Connection as SQLiteConnection)?.ChangePassword(PasswordProtected ? newPassword : string.Empty);
                            if (null != result)
                            {
                                AppendToLastUserEncryptionStatus(" Unencrypted database opened and converted to V2 for: " + user.Screenname);
                            }
                        }
                        else if (!newPasswordOnly)
                        {
                            // Reached only when the first attempt succeeded.
                            AppendToLastUserEncryptionStatus(" V2 encrypted database opened for: " + user.Screenname);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Error, ex, "Unable to open {0} as a V2 database file.", user.Screenname);
                        result = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Name-based overload. Its newPasswordOnly defaults to true, unlike the UserAccount
        /// overload, where it defaults to false.
        /// </summary>
        public UserDbContext OpenUserContextFromNewDb(string inUserName, bool newPasswordOnly = true, bool createNewPasswordIfNeeded = true)
        {
            UserAccount user = GetUserForName(inUserName);
            return OpenUserContextFromNewDb(user, null, newPasswordOnly, createNewPasswordIfNeeded);
        }

        /// <summary>
        /// Builds the V1 password file path, for example user "user1" gives
        /// "&lt;db&gt;\.user1.dat". A blank name throws, so no path is built for an empty user.
        /// </summary>
        public string DatFilePath(string userName)
        {
            if (String.IsNullOrWhiteSpace(userName)) throw new Exception("Attempt to open a user database with a blank screen name.");
            return Path.GetFullPath(Path.Combine(_dbPath, "." + userName + ".dat"));
        }

        public string DBFilePath(string userName, string backupExtension = null)
        {
            if (backupExtension == null) backupExtension = string.Empty;
            if (String.IsNullOrWhiteSpace(userName)) throw new Exception("Attempt to open a user database with a blank screen name.");
            return Path.GetFullPath(Path.Combine(_dbPath, userName)) + _sqliteExtension + backupExtension;
        }

        /// <summary>
        /// V1 is detected only by whether the .dat file exists; its contents are not checked.
        /// </summary>
        public bool IsOldEncryption(string datFileName)
        {
            return File.Exists(datFileName);
        }

        /// <summary>
        /// This overload checks whether the database file with the given extension exists, not a
        /// .dat file.
        /// </summary>
        public bool IsOldEncryption(string userName, string backupExtension)
        {
            return File.Exists(DBFilePath(userName, backupExtension));
        }

        /// <summary>
        /// Resolves a user record. A null or empty name means the active user. The common
        /// database's own name, or a name that normalizes to empty, returns UserAccount.Active. Any
        /// other name is looked up in the global users table and inserted if missing, so calling
        /// this can write to the global database.
        /// </summary>
        UserAccount GetUserForName(string inUserName)
        {
            UserAccount user = UserAccount.Active;
            string name = String.IsNullOrEmpty(inUserName) ? UserAccount.ActiveScreenname : inUserName;
            string normalizedName = name.NormalizeScreenname();
            // The common file's base name is lower-cased before comparing, for example
            // "common.sqlite" gives "common".
            if (!string.IsNullOrEmpty(normalizedName) && (normalizedName != Path.GetFileNameWithoutExtension(CommonFileName)?.ToLower()))
            {
                using (var dc = OpenGlobalContext())
                {
                    var Users = dc.GetTable<UserAccount>();
                    user = Users.SingleOrDefault(row => row.Screenname == normalizedName);
                    if (null == user)
                    {
                        user = new UserAccount { Screenname = normalizedName };
                        Users.InsertOnSubmit(user);
                        // Submit commits the new row under the shared transaction lock.
                        Submit(dc);
                    }
                }
            }
            return user;
        }
        /// <summary>
        /// Static cache of Base64 V2 passwords by screenname. FlushEncryptedPwByUser clears only
        /// the V1 cache, not this one.
        /// </summary>
        private static Dictionary<string, string> _v2EncryptedPwdByUser = new Dictionary<string, string>();
        #endregion

        #region Database Recovery from Corruption

        /// <summary>
        /// The registry value name under which the optimization keys of users already optimized are
        /// stored.
        /// </summary>
        public static readonly string OptimizedUsersRegistryID = "OptimizedUsers";
        /// <summary>
        /// Null until the first SkipDbRepair call computes it.
        /// </summary>
        private static bool? _skipDbRepairEnabled = default;
        /// <summary>
        /// Database repair is skipped only on Windows 10.0.19041 and higher when the configuration allows it.
        /// </summary>
        /// <returns></returns>
        public bool SkipDbRepair()
        {
            // Computed once per process. Without a UI dispatcher it is true; otherwise the config
            // switch decides, defaulting to on.
            if (_skipDbRepairEnabled == null)
            {
                _skipDbRepairEnabled = (null == Application.Current?.Dispatcher) || CyvinixConfig.Instance.IsConfigOn("allowDisableDbRepair", true);
            }
            // Repair is skipped only on the Windows build range flagged by
            // ProblematicWindowsVersion.
            return ProblematicWindowsVersion && (true == _skipDbRepairEnabled);
        }
        /// <summary>
        /// Thrown to ask the open paths for file recovery. Its constructor logs and sends a metric
        /// right away, so just creating one reports the failure. It carries the file path, the id
        /// (user name or common file name) and whether the file is a user database, for DbCleanup
        /// and DbArchiveFile.
        /// </summary>
        private class FileFailedToOpenException : Exception
        {
            public FileFailedToOpenException(string message, Exception innerException, string dbFilePath, string id, bool isUser) : base(message, innerException)
            {
                _logger.LogOnce(LogLevel.Error, innerException, (ProblematicWindowsVersion ? "Windows 10.0.19041 or higher -> " : "Not Windows 10.0.19041 -> ") + message);
                Metrics.Instance.TrackEvent(ProblematicWindowsVersion ? "Db_FileError_10_0_19041" : "Db_FileError", new Dictionary<string, string> { { "c_int1", innerException.HResult.ToString() }, { "c_str1", message }, { "c_str2", Instance.SkipDbRepair() ? "Suppressing file repair" : "Allowing file repair" } });
                FilePath = dbFilePath;
                Id = id;
                IsUser = isUser;
            }
            public string FilePath;
            public string Id;
            public bool IsUser;
        }

        /// <summary>
        /// Marks a failure in the write test done after opening. The recovery in Init and
        /// OpenUserContextV1 then restores only from backup, instead of trying the header repair.
        /// </summary>
        private class FailedPreTestException : FileFailedToOpenException
        {
            public FailedPreTestException(string message, Exception innerException, string dbFilePath, string id, bool isUser) : base(message, innerException, dbFilePath, id, isUser)
            { }
        }

        /// <summary>
        /// Wraps an open error in a recovery exception only when overridableCondition holds and the
        /// inner HResult lies outside the .NET base-library range 0x80131500–0x801315FF; any other
        /// error is logged and handed back unchanged. Example: 0x80004005 as an int is -2147467259,
        /// below -2146233088, so it gets recovery. A null inner exception makes both lifted
        /// comparisons false, so it takes the no-recovery branch.
        /// </summary>
        private Exception MakeFileRecoveryException(string message, Exception innerException, string dbFilePath, string id, bool isUser, bool isPreTestFailed = true, bool overridableCondition = true)
        {
            if (overridableCondition && ((_COR_E_EXCEPTION > (innerException?.HResult)) || (_COR_E_HIGHEST_BCL < (innerException?.HResult))))
            {
                // isPreTestFailed chooses which type is created, and that type in turn chooses the
                // recovery path the callers take.
                if (isPreTestFailed)
                    return new FailedPreTestException(message, innerException, dbFilePath, id, isUser);
                else
                    return new FileFailedToOpenException(message, innerException, dbFilePath, id, isUser);
            }
            else
            {
                _logger.LogOnce(LogLevel.Error, innerException, "This DB open error will not attempt file recovery -> {0}  HResult: {1}", message, innerException?.HResult);
                Metrics.Instance.TrackEvent("Db_FileError_No_Recovery", new Dictionary<string, string> { { "c_int1", innerException?.HResult.ToString() }, { "c_str1", message }, { "c_str2", Instance.SkipDbRepair() ? "Suppressing file repair" : "Allowing file repair" } });
                return innerException;
            }
        }
        #endregion

        #region Static

        /// <summary>
        /// This class is used to register a "using (UserConnectionHolder myConnection = new UserConnectionHolder(ReturnedSQLiteConnection))" 
        /// in User specific code.  When holding connections that are used by unknown subsystems it is very important to let the 
        /// database code know when the connection is no longer used.  <see cref="DropAUseOfAConnection"/>
        /// </summary>
        public class UserConnectionHolder : IDisposable
        {
            /// <summary>
            /// While this holder is alive, dropping another owner of the same connection finds this
            /// entry and leaves the connection open.
            /// </summary>
            public UserConnectionHolder(SQLiteConnection connection)
            {
                _connectionByOwner[this] = connection;
            }
            #region IDisposable Support
            private bool disposedValue = false;
            protected virtual void Dispose(bool disposing)
            {
                // The guard makes a second Dispose do nothing, so the use is dropped only once.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        Database.DropAUseOfAConnection(this);
                    }
                    disposedValue = true;
                }
            }
            public void Dispose()
            {
                Dispose(true);
            }
            #endregion
        }

        /// <summary>
        /// This method detaches a connection from its owner.  When no other owner uses that SQLiteConnection, the connection 
        /// is removed from the user connections and disposed.
        /// </summary>
        /// <param name="ConnectionOwner">The owner that no longer uses the connection.</param>
        /// <returns>The connection that is released.  This might return null, implying that this 
        /// connection is still used elsewhere.</returns>
        static public SQLiteConnection DropAUseOfAConnection(IDisposable ConnectionOwner)
        {
            // Works as a reference count over _connectionByOwner. The owner's entry is removed; if
            // any other owner still maps to the same connection the method returns null and keeps
            // it. Otherwise the connection is removed from _connectionByUser and disposed.
            // Example: two contexts share connection C; the first drop returns null, the second
            // disposes C and returns it.
            SQLiteConnection result = null;
            lock (_connectionCollectionsLock)
            {
                _connectionByOwner.TryGetValue(ConnectionOwner, out result);
                _connectionByOwner.Remove(ConnectionOwner);
                if (null != result)
                {
                    if (_connectionByOwner.ContainsValue(result)) result = null;
                    _logger.BaseLogger.Info("Disposing the UserDbContext - a matching SQLiteConnection was {0}.", (null == result) ? "no longer used" : "used by other context(s)");
                    if (null != result)
                    {
                        foreach (var user in _connectionByUser)
                        {
                            if (user.Value == result)
                            {
                                _logger.BaseLogger.Info("Removing the now unused connection for user: {0}.", user.Key);
                                // The loop breaks right after removing, so the dictionary is never
                                // enumerated after it has been changed.
                                _connectionByUser.Remove(user.Key);
                                break;
                            }
                        }
                        try
                        {
                            result.Dispose();
                        }
                        catch (ObjectDisposedException ex)
                        {
                            _logger.LogOnce(LogLevel.Warn, ex, "Database:Dispose - trying to Dispose a connection that has been disposed.");
                        }
                    }
                }
            }
            return result;
        }

        public int ConnectionByOwnerCount()
        {
            // Owner count, for diagnostics and tests.
            lock (_connectionCollectionsLock) { return _connectionByOwner.Count; }
        }

        /// <summary>
        /// This method closes all the SQLiteConnections that are used by DataContext instances as per the _connectionByOwner dictionary.
        /// </summary>
        public void ForceCloseAllConnections()
        {
            lock (_connectionCollectionsLock)
            {
                // Takes a snapshot with ToList, because DropAUseOfAConnection removes entries
                // while the loop runs. Monitor locks are re-entrant, so the nested lock in that
                // method does not block.
                foreach (var owner in _connectionByOwner.Keys.ToList())
                {
                    Database.DropAUseOfAConnection(owner);
                }
                // Clearing both maps also forgets user entries whose connection was not disposed
                // by the drops above.
                _connectionByOwner.Clear();
                _connectionByUser.Clear();
            }
        }

        public int ConnectionByUserCount()
        {
            lock (_connectionCollectionsLock) { return _connectionByUser.Count; }
        }

        /// <summary>
        /// This method removes the encryption on existing database connections.
        /// </summary>
        public void RemovePasswordProtection()
        {
            // The shared flag is turned off first, so every later open uses no password. After
            // that, only the global connection and the connections in the per-user map are
            // re-keyed to an empty password.
            if (_paswordProtected)
            {
                _paswordProtected = false;
                lock (_dbConnectionLocker)
                {
                    if (null != _dbConnection)
                        _dbConnection.ChangePassword(string.Empty);
                }
                lock (_connectionCollectionsLock)
                {
                    foreach (var item in _connectionByUser)
                    {
                        if (null != item.Value)
                            item.Value.ChangePassword(string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Null means not forced, and ShouldUseNewGlobalDb then returns false.
        /// </summary>
        public static bool? FORCE_NEW_GLOBAL_DB { get; set; } = null;
        public bool HasV2Common
        {
            get
            {
                // Checks the disk once; the setter can overwrite the cached result.
                if (!_hasV2Common.HasValue)
                {
                    try
                    {
                        _hasV2Common = File.Exists(GetFileFullUserPath(Database.V2_COMMON_USER_NAME));
                        _logger.LogOnce(LogLevel.Warn, "The check for '2common' database support returns: {0}", true == _hasV2Common);
                    }
                    catch (Exception e)
                    {
                        // When the check throws, the file is treated as missing.
                        _logger.LogOnce(LogLevel.Warn, e, "Failed to test existence of {0} assumed file does not exist", Database.V2_COMMON_USER_NAME);
                        _hasV2Common = false;
                    }
                }
                return true == _hasV2Common;
            }
            set { _hasV2Common = value; }
        }
        /// <summary>
        /// Only a forced value can select the new global database; otherwise this is false.
        /// </summary>
        public static bool ShouldUseNewGlobalDb()
        {
            if (FORCE_NEW_GLOBAL_DB.HasValue)
            {
                _logger.LogOnce(LogLevel.Warn, "FORCE_NEW_GLOBAL_DB is not null, value: {0}", FORCE_NEW_GLOBAL_DB.Value);
                return FORCE_NEW_GLOBAL_DB.Value;
            }
            return false;
        }

        public static string COMMON_USER_NAME
        {
            // Picks "2common" or "common", and that name becomes the default common file name in
            // the constructor.
            get { return ShouldUseNewGlobalDb() ? Database.V2_COMMON_USER_NAME : Database.OLD_BACKUP_COMMON_USER_NAME; }
        }

        #endregion

        #region Conflict Resolution
        /// <summary>
        /// Logs which email row conflicted, resolves every conflict and resubmits. Resolve() with
        /// no arguments keeps the context's current values and resets the originals. The resubmit
        /// uses FailOnFirstConflict, so a new conflict throws out to Submit's handlers. The result
        /// is true when at least one conflict was resolved.
        /// </summary>
        private bool ResolveConflictsAndResubmit(DataContext dc)
        {
            bool result = false;
            foreach (ObjectChangeConflict conflict in dc.ChangeConflicts)
            {
                {
                    EmailRow email = conflict.Object as EmailRow;
                    if (null != email)
                    {
                        _logger.BaseLogger.Info("Submit conflict on EmailRow: {0}", email.uid);
                    }
                    else
                    {
                        JwsMessageData jwsEmail = conflict.Object as JwsMessageData;
                        if (null != jwsEmail)
                        {
                            _logger.BaseLogger.Info("Submit conflict on JwsMessageData: {0}", jwsEmail.id);
                        }
                    }
                }
                conflict.Resolve();
                result = true;
            }
            dc.SubmitChanges(ConflictMode.FailOnFirstConflict);
            return result;
        }
        #endregion

        #region Shared and Optimization
        /// <summary>
        /// 60000 ms, so 60 seconds. It is both the submit lock's wait and the deadline for retried
        /// file deletes.
        /// </summary>
        public const int MaxDbSpinlockWait = 60000;
        /// <summary>
        /// One lock shared by all contexts, so submits from different contexts never overlap.
        /// </summary>
        public static QuavaVex.Util.TransactionLocker SingleTranscationLock { get; private set; } = new QuavaVex.Util.TransactionLocker(MaxDbSpinlockWait);

        /// <summary>
        /// -1 means the test pref has not been read yet.
        /// </summary>
        private static int _shouldUnlockMax = -1;
        /// <summary>
        /// Decides whether Submit releases the lock. The pref defaults to 0, which always returns
        /// true. With a value N, Random.Next(N) is 0 about once in N calls, and then the lock is
        /// kept. Example: N = 10 keeps it on about 10% of submits.
        /// </summary>
        private static bool ShouldUnlock()
        {
            if (-1 == _shouldUnlockMax)
            {
                _shouldUnlockMax = (int)PrefCache.Instance.GetPref("TestConfig.UnlockFailureChance", 0L, true);
            }
            int test = 1;
            if (0 != _shouldUnlockMax)
            {
                // A new Random is seeded from the current millisecond on each call.
                test = (new Random(DateTime.Now.Millisecond)).Next(_shouldUnlockMax);
            }
            return (0 != test);
        }

        /// <summary>
        /// Commits the context's pending changes under the shared lock. Nothing is sent when the
        /// change set is empty. Conflicts are resolved and resubmitted. A null reference is logged
        /// without a rollback, and any other error is logged and rolled back unless ignoreException
        /// is set. Returns this for chaining.
        /// </summary>
        public Database Submit(DataContext dc, bool ignoreNullReferenceFromDelete = false, bool ignoreException = false,
            bool submitChanges = true, bool alsoSubmitChangeSet = true, bool flagSync = true, bool isShuttingDown = false, bool wait = true)
        {
            // Without a context, or with either submit flag false, nothing is locked or sent.
            if (null != dc && submitChanges && alsoSubmitChangeSet)
            {
                SingleTranscationLock.AcquireLock(dc);
                try
                {
                    PrefCache.Instance.ExtendFlushTimer();
                    bool conflictsResolved = false;
                    try
                    {
                        ChangeSet changes = dc.GetChangeSet();
                        if ((changes.Deletes.Count != 0) || (changes.Inserts.Count != 0) || (changes.Updates.Count != 0))
                        {
                            try
                            {
                                dc.SubmitChanges(ConflictMode.ContinueOnConflict);
                            }
                            catch (ChangeConflictException)
                            {
                                // ChangeConflictException is thrown after ContinueOnConflict has
                                // gathered all conflicts, so the resolver sees every one of them.
                                conflictsResolved = ResolveConflictsAndResubmit(dc);
                            }
                            catch (SQLiteException ex)
                            {
                                // A SQLite error counts as a conflict only when conflicts were
                                // recorded; otherwise it is rethrown into the general handler
                                // below, which rolls back.
                                if (0 < dc.ChangeConflicts.Count)
                                    conflictsResolved = ResolveConflictsAndResubmit(dc);
                                else
                                    throw ex;
                            }
                        }
                    }
                    catch (NullReferenceException ex)
                    {
                        // This branch logs the error but does not roll back.
                        if (!ignoreNullReferenceFromDelete)
                        {
                            if (OnDbException != null)
                                OnDbException(ex);
                            _logger.LogOnce(LogLevel.Warn, ex, "Submit Error");
                            Metrics.Instance.TrackDiagnostic("DbSubmit_failure", new Dictionary<string, string> { { "c_str1", conflictsResolved ? "null reference after conflict resolution applied" : "null reference" }, { "c_str2", ex.Message } });
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!ignoreException)
                        {
                            if (OnDbException != null)
                                OnDbException(ex);
                            _logger.LogOnce(LogLevel.Warn, ex, "Submit Error");
                            Metrics.Instance.TrackDiagnostic("DbSubmit_failure", new Dictionary<string, string> { { "c_str1", conflictsResolved ? "after conflict resolution applied - doing a rollback" : "doing a rollback" }, { "c_str2", ex.Message } });
                            // Rollback runs only when the error is not ignored.
                            dc.Rollback();
                        }
                    }
                }
                finally
                {
                    // The lock is released in finally so that a thrown submit does not leave it
                    // held, subject to the ShouldUnlock test hook.
                    if (ShouldUnlock())
                        SingleTranscationLock.Release(dc);
                }
            }
            return this;
        }

        /// <summary>
        /// Closes a context. Listeners hear about the user context closing before it is disposed.
        /// The matching pref cache is unloaded. The context is disposed; for the global context
        /// this also closes the shared connection. The field that held the context is cleared, and
        /// closing the user context ends the running backup.
        /// </summary>
        public Database Close(DataContext aContext)
        {
            if (null != aContext)
            {
                // Matches by reference, so only the long-lived user context triggers the listener
                // and the backup shutdown.
                if ((OnUserOpenOrClose != null) && (aContext == _userDc))
                    OnUserOpenOrClose(false, _userDc);
                if ((aContext == _dc) && (null != _dc))
                    PrefCache.UnloadIfInitialized(false, true);
                if ((aContext == _userDc) && (null != _userDc))
                    PrefCache.UnloadIfInitialized(true, false);
                aContext.Dispose();
                if (aContext == _userDc)
                {
                    DatabaseBackup.Instance.EndBackup(null);
                    _userDc = null;
                    _logger.LogOnce(LogLevel.Warn, "Database.Close(...) - UserContext closed.");
                }
                if (aContext == _dc)
                    _dc = null;
            }
            return this;
        }

        /// <summary>
        /// Closes the user context and, unless onlyCloseUser is set, the global context and the
        /// global connection. waitForFileRelease forces a garbage collection and runs pending
        /// finalizers, so file handles held by unreferenced SQLite objects are released before
        /// files are moved or deleted.
        /// </summary>
        public Database CloseDatabase(bool waitForFileRelease = false, bool onlyCloseUser = false)
        {
            try
            {
                if (OnUserOpenOrClose != null)
                    OnUserOpenOrClose(false, _userDc);
            }
            catch (Exception) { }
            try
            {
                _logger.BaseLogger.Info("Database - CloseDatabase - closing _userDc:  {0}", _userDc?.UserName ?? "");
                Close(_userDc);
                if (!onlyCloseUser)
                    Close(_dc);
                lock (_dbConnectionLocker)
                {
                    if (!onlyCloseUser && (null != _dbConnection))
                    {
                        _dbConnection.Dispose();
                        _dbConnection = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, "Problem closing the database.");
                // Rethrows after logging; the finally block still runs the GC wait.
                throw;
            }
            finally
            {
                if (waitForFileRelease)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    _logger.BaseLogger.Info("Database - CloseDatabase - Finalizers complete.");
                }
            }
            return this;
        }

        /// <summary>
        /// Also empties both connection maps without disposing what is left in them, and nulls
        /// every field, so tests start from a clean state.
        /// </summary>
        public Database CloseDatabaseForTesting(bool waitForFileRelease = false, bool onlyCloseUser = false)
        {
            CloseDatabase(waitForFileRelease, onlyCloseUser);
            lock (_connectionCollectionsLock)
            {
                _connectionByUser.Clear();
                _connectionByOwner.Clear();
                _userDc = null;
                _dc = null;
            }
            lock (_dbConnectionLocker)
            {
                _dbConnection = null;
            }
            return this;
        }

        public Database SubmitAndClose(DataContext aContext)
        {
            if (null != aContext)
            {
                // Locks on the context object, so another caller that locks the same context
                // cannot run between the submit and the close.
                lock (aContext)
                {
                    Instance.Submit(aContext);
                    Close(aContext);
                }
            }
            return this;
        }

        /// <summary>
        /// Closes the given context and runs the GC so the file handle is released. It then retries
        /// deleting the "-journal" file and the database for up to 60 seconds, yielding the thread
        /// between attempts. File.Delete does not throw for a missing file, so a missing journal
        /// does not block. Returns this whether or not the delete succeeded.
        /// </summary>
        public Database DeleteDatabaseFile(string filePath, DataContext dc = null)
        {
            try
            {
                if (null != dc) Close(dc);
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Warn, ex, (string)null);
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            bool fileExists = File.Exists(filePath);
            DateTime deadline = DateTime.Now.AddMilliseconds(MaxDbSpinlockWait);
            while (fileExists && (DateTime.Now < deadline))
            {
                try
                {
                    File.Delete(filePath + "-journal");
                    File.Delete(filePath);
                    fileExists = false;
                }
                catch (Exception)
                {
                    fileExists = File.Exists(filePath);
                    Thread.Yield();
                }
            }
            return this;
        }

        /// <summary>
        /// Retries the copy for up to 5 seconds. File.Copy without overwrite throws when the
        /// destination exists; the catch then sees the file and stops, so an existing destination
        /// counts as copied. A missing source returns false.
        /// </summary>
        public bool CopyDatabaseFile(string sourceFilePath, string destFilePath, DataContext dc = null)
        {
            if (null != dc) Close(dc);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            bool notCopied = true;
            if (File.Exists(sourceFilePath))
            {
                DateTime deadline = DateTime.Now.AddSeconds(5);
                do
                {
                    try
                    {
                        File.Copy(sourceFilePath, destFilePath);
                        return File.Exists(destFilePath);
                    }
                    catch (Exception)
                    {
                        notCopied = !File.Exists(destFilePath);
                        Thread.Yield();
                    }
                } while (notCopied && (DateTime.Now < deadline));
            }
            return !notCopied;
        }

        /// <summary>
        /// Closes the user context, or everything for the global file, before deleting.
        /// CloseDatabase has already cleared the fields, so the delete usually receives a null
        /// context and only removes files.
        /// </summary>
        public Database DeleteDatabaseFile(bool userFile = false)
        {
            string filePath = userFile ? GetFileFullUserPath(_userFileName) : Instance.FileFullPath;
            CloseDatabase(true, userFile);
            return DeleteDatabaseFile(filePath, userFile ? (DataContext)_userDc : _dc);
        }

        #endregion

        #region Static and public variables and properties

        public static bool MemoryTestDatabaseIsOn { get; private set; } = false;

        /// <summary>
        /// Screennames queued by AddUserForOptimization for the next Optimize run.
        /// </summary>
        static HashSet<string> _toOptomioze = new HashSet<string>();

        public static readonly int REOPTIMIZE_DAYS = 60;
        /// <summary>
        /// Int64.MinValue means the configured number of days between optimizations has not been
        /// read yet.
        /// </summary>
        private static long _reoptomize_days = Int64.MinValue;

        /// <summary>
        /// On by default only when a WPF Application exists.
        /// </summary>
        public static bool AllowOptomizeUser { get; set; } = (null != Application.Current);

        /// <summary>
        /// The AppShouldUseFileDatabase indicates whether we should use a file system database or a :memory: database.
        /// </summary>
        public static bool AppShouldUseFileDatabase
        {
            // A memory test database wins. Without a UI dispatcher, files are always used. In the
            // UI, files are used only when the process holds the app mutex, so another instance
            // gets in-memory databases. The setter stores the mutex flag.
            get { return (MemoryTestDatabaseIsOn ? false : ((null == Application.Current?.Dispatcher) || _appHasMutex)); }
            set { _appHasMutex = value; }
        }
        /// <summary>
        /// Evaluated once: Windows 10.0 with build 19041 or later, and a UI dispatcher present.
        /// </summary>
        public static bool ProblematicWindowsVersion { get; set; } = (Environment.OSVersion.Version.Major == 10) && (Environment.OSVersion.Version.Minor == 0) && (Environment.OSVersion.Version.Build >= 19041) && (null != Application.Current?.Dispatcher);

        /// <summary>
        /// This shared variable changes the connection that CreateDbConnection creates.  Use SetTestMemoryDatabase/ClearTestMemoryDatabase<see cref="MemoryTestDatabaseIsOn"/>.
        /// </summary>
        public static string OverrideConnectionTemplate { get; set; }

        /// <summary>
        /// This method sets the OverrideConnectionTemplate to a ":memory:" database which redirects the CreateDbConnection method.
        /// </summary>
        public static void SetTestMemoryDatabase()
        {
            // Each connection built from ":memory:" gets its own separate in-memory database, so
            // data is not shared between connections.
            OverrideConnectionTemplate = String.Format("Data Source={0};Version=3;", ":memory:") + "New=True;";
            MemoryTestDatabaseIsOn = true;
        }

        public static void ClearTestMemoryDatabase(bool wipeCurrentUser = true)
        {
            // Switching to the fake user and clearing its token keeps later opens away from the
            // last real user's file.
            if (wipeCurrentUser)
            {
                UserAccount.ActiveScreenname = MEMORY_DB_CLEARED_FAKE_USER;
                if (null != UserAccount.Active) UserAccount.Active.EncodedToken = null;
            }
            OverrideConnectionTemplate = null;
            MemoryTestDatabaseIsOn = false;
        }

        /// <summary>
        /// Use this method to create all database connections to insure that if the string format changes or 
        /// the SetTestMemoryDatabase is used, that only one place has to be modified.<see cref="SetTestMemoryDatabase"/>
        /// <param name="connectionFormat">Initialized as .. = new SQLiteConnection(string.Format("Data Source ...", fileName));</param>
        /// <param name="fileName">The file path to be used to create the connection</param>
        /// </summary>
        /// <returns></returns>
        public static SQLiteConnection CreateDbConnection(string connectionFormat, string fileName)
        {
            // The override ignores fileName, so every database becomes an in-memory test database.
            // The connection is returned unopened.
            if (OverrideConnectionTemplate != null) return new SQLiteConnection(OverrideConnectionTemplate);
            if (AppShouldUseFileDatabase) return new SQLiteConnection(string.Format(connectionFormat, fileName));
            // A second UI instance without the mutex ends up here and works on a throwaway
            // database.
            _logger.LogOnce(LogLevel.Warn, "CreateDbConnection -> Opening a temporary memory database.");
            return new SQLiteConnection(String.Format(connectionFormat, ":memory:") + "New=True;");
        }
        /// <summary>
        /// Memory databases are never encrypted. The setter changes the shared static flag, so it
        /// affects every instance and later opens.
        /// </summary>
        public bool PasswordProtected { get { return ((_paswordProtected) && AppShouldUseFileDatabase); } set { _paswordProtected = value; } }
        public ExceptionHandlingDelegate OnDbException { get; set; }
        public UserContextChangingCallback OnUserOpenOrClose { get; set; }
        public const string DataSourceTemplate = "Data Source={0};Version=3;";
        public const string BackupDataSourceTemplate = "Data Source={0};Version=3;";
        const string _DataSourceOldTemplate = "Data Source={0};Version=3;PRAGMA journal_mode=WAL;";
        /// <summary>
        /// Appended after ".sqlite", for example "user1.sqlite.backup".
        /// </summary>
        public const string _backupExtension = ".backup";
        public const string _sqliteExtension = ".sqlite";
        /// <summary>
        /// Key used by DBIntegrityTest for its test mail, action and pref rows.
        /// </summary>
        public const string INSERT_TEST_UID = "--INSERT-TEST--";

        /// <summary>
        /// Empties the cache of DPAPI-protected V1 password bytes, for one name or all, so the next
        /// GeneratePassword reads the .dat file again.
        /// </summary>
        public void FlushEncryptedPwByUser(string name = null)
        {
            if (null == name)
                _encryptedPwdByUser.Clear();
            else
                _encryptedPwdByUser.Remove(name);
        }
        public string FileFullPath
        {
            // Joins with a backslash, for example "<db>\common.sqlite".
            get { return _dbPath + "\\" + _commonFileName; }
            set
            {
                // Goes through the Folder and CommonFileName setters, which submit and close open
                // contexts when the value changes.
                Folder = System.IO.Path.GetDirectoryName(value);
                CommonFileName = System.IO.Path.GetFileName(value);
            }
        }

        public string GetFileFullUserPath(string userName = null)
        {
            if (string.IsNullOrWhiteSpace(userName))
                userName = _commonFileName;
            if (!userName.EndsWith(_sqliteExtension))
                userName += _sqliteExtension;
            return _dbPath + "\\" + userName;
        }

        public string Folder
        {
            get { return _dbPath; }
            set
            {
                // Any change first submits and closes both contexts, because their connections
                // point at files in the old folder; Init reopens under the new path.
                if (_dbPath == null || _dbPath != value)
                {
                    if (null != _userDc) Submit(_userDc);
                    if (null != _dc) Submit(_dc);
                    CloseDatabase();
                    _dbPath = value;
                }
            }
        }

        public string CommonFileName
        {
            get { return _commonFileName; }
            set
            {
                // The extension is added before comparing, so "common" and "common.sqlite" count
                // as the same value.
                if (!value.EndsWith(_sqliteExtension))
                {
                    value += _sqliteExtension;
                }
                if (_commonFileName == null || _commonFileName != value)
                {
                    // Closes the global context so it is reopened on the new file.
                    if (null != _dc) SubmitAndClose(_dc);
                    _commonFileName = value;
                }
            }
        }

        public string CommonNameWithoutExtension
        {
            get
            {
                // Text before the first dot, for example "2common.sqlite" gives "2common".
                return _commonFileName?.Split(new char[] { '.' })?.FirstOrDefault();
            }
        }

        string UserFileName
        {
            get { return _userFileName; }
            set
            {
                // Null is stored without closing anything.
                if (null == value) _userFileName = value;
                else
                {
                    // Only names without a dot get ".sqlite".
                    if (!value.Contains(".")) value += _sqliteExtension;
                    if (_userFileName == null || _userFileName != value)
                    {
                        if (null != _userDc) SubmitAndClose(_userDc);
                        _userFileName = value;
                    }
                }
            }
        }

        public static Database Instance
        {
            get
            {
                // Created on first access; the constructor sets the paths and subscribes to user
                // changes.
                if (null == _instance)
                {
                    _instance = new Database();
                }
                return _instance;
            }
        }

        public DataContext GlobalContext
        {
            get
            {
                // Init opens the global database and also the active user's database.
                if (_dc == null)
                    Init();
                return _dc;
            }
        }

        public bool IsGlobalContextOpen() { return null != _dc; }

        public DataContext UserContext
        {
            get
            {
                // Can still be null after Init when no user with a token is signed in.
                if (_userDc == null)
                    Init();
                return _userDc;
            }
        }
        #endregion

        #region Cache Directory
        /// <summary>
        /// Returns "&lt;product&gt;\Cache" and puts "&lt;product&gt;&lt;otherFolder&gt;" in the out
        /// parameter, creating both folders. If an old product folder exists and the new one does
        /// not, it is migrated first. An existing "&lt;Cache&gt;&lt;otherFolder&gt;" is moved up
        /// beside Cache. On any create failure both results are null.
        /// </summary>
        public string AdjustCachePath(
            string otherFolder,
            out string otherFolderPath,
            string productFolder = null,
            string oldProductFolder = null)
        {
            string cacheProductFolder;
            if (productFolder == null)
            {
                cacheProductFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    Properties.Resources.ProductFolder;
            }
            else
            {
                cacheProductFolder = productFolder;
            }
            string cachePath = cacheProductFolder + "\\Cache";
            // otherFolder is concatenated directly, so it must start with a backslash, for example
            // "\db".
            otherFolderPath = cacheProductFolder + otherFolder;

            string oldCacheProductFolder = oldProductFolder;
            if (oldProductFolder == null && !String.IsNullOrEmpty(Properties.Resources.OldProductFolder))
            {
                oldCacheProductFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                    Properties.Resources.OldProductFolder;
            }
            if (!String.IsNullOrEmpty(oldCacheProductFolder)
                 && Directory.Exists(oldCacheProductFolder)
                 && !Directory.Exists(cacheProductFolder))
            {
                // An old folder that already has a Cache subfolder is moved whole; otherwise its
                // contents become the new Cache folder.
                if (Directory.Exists(oldCacheProductFolder + "\\Cache"))
                {
                    try
                    {
                        Directory.Move(oldCacheProductFolder, cacheProductFolder);
                    }
                    catch (Exception e)
                    {
                        _logger.BaseLogger.Info(e, "Unable to copy from {0} to {1}", oldCacheProductFolder, cacheProductFolder);
                    }
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(cacheProductFolder);
                        Directory.Move(oldCacheProductFolder, cachePath);
                    }
                    catch (Exception e)
                    {
                        _logger.BaseLogger.Info(e, "Unable to copy from {0} to {1}", oldCacheProductFolder, cachePath);
                    }
                }
            }
            try
            {
                if (Directory.Exists(cachePath + otherFolder) && !Directory.Exists(otherFolderPath))
                {
                    Directory.Move(cachePath + otherFolder, otherFolderPath);
                }
            }
            catch (Exception e)
            {
                _logger.BaseLogger.Info(e, "Unable to copy from {0} to {1}", cachePath + otherFolder, otherFolderPath);
            }
            try
            {
                if (!Directory.Exists(cachePath))
                {
                    Directory.CreateDirectory(cachePath);
                }
                _logger.BaseLogger.Info("Cache path: " + cachePath);
                if (!Directory.Exists(otherFolderPath))
                {
                    Directory.CreateDirectory(otherFolderPath);
                }
            }
            catch (Exception e)
            {
                cachePath = null;
                otherFolderPath = null;
                _logger.LogOnce(LogLevel.Error, e, "AdjustCachePath Error.  CachePath=" + cachePath);
            }
            return cachePath;
        }
        /// <summary>
        /// FailedDatFileDecryption writes to the literal name "DecryptionError" while the restore
        /// code reads this property, so both need to stay the same.
        /// </summary>
        public string ERROR_BACKUP_FOLDER { get; set; } = "DecryptionError";

        string _tempPath = null;

        public string GetCyvinixTempPath()
        {
            // Computed once; if AdjustCachePath fails the path stays null and is tried again on
            // the next call.
            if (string.IsNullOrEmpty(_tempPath))
            {
                AdjustCachePath("\\Temp", out _tempPath);
            }
            return (_tempPath);
        }

        /// <summary>
        /// This method removes any temporary export database files in the database folder.
        /// These files can be huge and if left around, the user could see unreasonably full drives.
        /// </summary>
        public void WipeOldExportTempFiles()
        {
            // Directory.GetFiles is outside the try, so a missing folder throws to the caller;
            // only failed deletes are logged.
            foreach (string file in Directory.GetFiles(Folder, "*.export"))
            {
                try { File.Delete(file); }
                catch (Exception e)
                {
                    _logger.LogOnce(LogLevel.Error, e, "Unable to delete the old temporary export file: {0}", file);
                }
            }
        }
        #endregion

        private Database()
        {
            // Property names ShallowCopyProperties skips in InsertOrReplace, so an existing row
            // keeps its own context and attachments.
            _IDataRowShallowCopyExclusions = new List<string> { "DbContext", "Attachments" };
            AdjustCachePath("\\db", out string db);
            if (db != null)
            {
                // The default common file name follows COMMON_USER_NAME, for example
                // "<cache>\db\common.sqlite".
                FileFullPath = db + "\\" + COMMON_USER_NAME + _sqliteExtension;
                UserAccount.ActiveUserChanged += OnUserStateChange;
            }
            WipeOldExportTempFiles();
            // Backups saved after a decryption error are restored only in the UI process.
            if (null != Application.Current?.Dispatcher) RestoreFromDecryptionErrors();
        }

        /// <summary>
        /// When sign-in completes, a user is renamed or a user is reassigned, the open user context
        /// is replaced if it belongs to another name. It is reopened only when the global context
        /// is open, because opening a user depends on the global users table.
        /// </summary>
        private void OnUserStateChange(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            switch (e.Change)
            {
                case UserAccount.UserChange.name:
                case UserAccount.UserChange.signedInComplete:
                case UserAccount.UserChange.reassigned:
                    if ((null == this._userDc) || (this._userDc.UserName != UserAccount.ActiveScreenname))
                    {
                        CloseUser();
                        if (null != _dc) OpenUser();
                    }
                    break;
            }
        }
        /// <summary>
        /// Turns a CREATE TABLE text into a comma-separated column list without types. Example:
        /// "CREATE TABLE prefs (name TEXT UNIQUE, value, PRIMARY KEY(name))" becomes "name TEXT
        /// UNIQUE, value", then "name,value". Any xbackuptimestamp column is then removed.
        /// </summary>
        public string TableDefinitionToColumns(string tableDefinition)
        {
            return _findBackupTimestampInColumns.Replace(_stripTypes.Replace(_findColumns.Replace(tableDefinition, "$1"), "$1$2"), "");
        }

        public string TableNameToColumns(string tableName, DataContext context)
        {
            // ExecuteQuery turns {0} into a query parameter, so the table name is not spliced into
            // the SQL text.
            string tableDefinition = context.ExecuteQuery<string>(SelectTableFromDbSchema, tableName).SingleOrDefault();
            return TableDefinitionToColumns(tableDefinition);
        }
        /// <summary>
        /// Returns the first token of the text: the first run of characters that are neither space
        /// nor comma. For a bare column list such as "name TEXT UNIQUE, value" that is "name".
        /// </summary>
        public string TableDefinitionToKeyColumns(string tableDefinition)
        {
            string result = null;
            Match match = _stripTypes.Match(tableDefinition);
            if (match.Success && (2 <= match.Groups.Count))
            {
                result = match.Groups[1].Value;
                if (string.IsNullOrEmpty(result)) result = match.Groups[2].Value;
            }
            return result;
        }
        public string TableNameToKeyColumns(string tableName, DataContext context)
        {
            string tableDefinition = context.ExecuteQuery<string>(SelectTableFromDbSchema, tableName).SingleOrDefault();
            return TableDefinitionToKeyColumns(tableDefinition);
        }

        /// <summary>
        /// Collects diagnostics when a .dat file cannot be decrypted. It dumps all bytes as hex
        /// with the file times into statusMessage and the log, then builds a short head…tail dump
        /// for the metric. It also copies the user's .backup and .dat into the DecryptionError
        /// folder, where RestoreFromDecryptionErrors later looks for them. The metric is sent only
        /// when the log call reports a first occurrence.
        /// </summary>
        private void FailedDatFileDecryption(Exception ex, string username, string datPath, long fileLength, byte[] fileData, ref string statusMessage)
        {
            if (Util.UpdateHandler.ReleaseChannel == "alpha")
            {
                // For the alpha channels, we will pop up the tasks warning
                CommandHandler.Instance.HandleCommand("showHpS4UTasksWarning", null);
            }

            DateTime creationStamp = DateTime.MinValue;
            DateTime writeStamp = DateTime.MinValue;
            string hexDump = string.Empty;
            StringBuilder allBytes = new StringBuilder();
            bool isFirstException = false;
            try
            {
                creationStamp = File.GetCreationTimeUtc(datPath);
                writeStamp = File.GetLastWriteTimeUtc(datPath);
                char[] hexValues = "0123456789ABCDEF".ToCharArray();
                foreach (byte byt in fileData)
                {
                    allBytes.Append(" ");
                    // Each byte becomes two hex digits, high nibble first, for example 0xA7 gives
                    // "A7".
                    allBytes.Append(hexValues[(byt >> 4) & 0x0f]);
                    allBytes.Append(hexValues[byt & 0x0f]);
                }
                hexDump = String.Format("Creation Time: {0} {1}  Write Time: {2} {3}  file length:{4}  Hex Dump:",
                    creationStamp.ToShortDateString(), creationStamp.ToShortTimeString(), writeStamp.ToShortDateString(), writeStamp.ToShortTimeString(), fileLength);
                statusMessage += hexDump + allBytes.ToString();
                isFirstException = _logger.LogOnce(LogLevel.Error, ex, "FailedDatFileDecryption - Error decrypting the password in: {0}.  {1}{2}", datPath, hexDump, allBytes.ToString());
                allBytes.Clear();
                for (int i = 0; i < fileData.Length && i < 5; ++i)
                {
                    allBytes.Append(" ");
                    allBytes.Append(hexValues[(fileData[i] >> 4) & 0x0f]);
                    allBytes.Append(hexValues[fileData[i] & 0x0f]);
                }
                allBytes.Append(" …");
                // The tail is added only past 10 bytes, so head and tail never overlap. Example: a
                // 12-byte file shows bytes 0–4, then "…", then bytes 7–11.
                if (10 < fileData.Length)
                    for (int i = fileData.Length - 5; i < fileData.Length; ++i)
                    {
                        allBytes.Append(" ");
                        allBytes.Append(hexValues[(fileData[i] >> 4) & 0x0f]);
                        allBytes.Append(hexValues[fileData[i] & 0x0f]);
                    }
                hexDump = "Hex Dump:" + allBytes.ToString();
            }
            catch (Exception cmdEx)
            {
                isFirstException = _logger.LogOnce(LogLevel.Error, cmdEx, "FailedDatFileDecryption - unable to read the creation and write time for: {0}  file length:{1}", datPath, fileLength);
            }
            try
            {
                string srcPath = GetFileFullUserPath(username) + _backupExtension;
                // For the common user the name already ends in ".sqlite", so this produces
                // "common.sqlite.sqlite.backup"; CheckAndRestoreDecryptionErrorBackup looks for
                // that form.
                string destPath = Path.Combine(Folder, "DecryptionError", username + ".sqlite.backup");
                if (File.Exists(srcPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    File.Copy(srcPath, destPath, true);
                    _logger.LogOnce(LogLevel.Warn, "FailedDatFileDecryption - backup file: {0}", destPath);
                }
                else
                    _logger.LogOnce(LogLevel.Warn, "FailedDatFileDecryption - backup file does not exist: {0}", srcPath);
                srcPath = datPath;
                destPath = Path.Combine(Folder, "DecryptionError", "." + username + ".dat");
                if (File.Exists(srcPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                    File.Copy(srcPath, destPath, true);
                    _logger.LogOnce(LogLevel.Warn, "FailedDatFileDecryption - encrypted password file: {0}", destPath);
                }
                else
                    _logger.LogOnce(LogLevel.Warn, "FailedDatFileDecryption - encrypted password file does not exist: {0}", srcPath);
            }
            catch (Exception cmdEx)
            {
                _logger.LogOnce(LogLevel.Error, cmdEx, "FailedDatFileDecryption - error trying to access the .dat or .backup file.");
            }
            if (isFirstException)
            {
                Metrics.Instance.TrackEvent("Db_FailedDatFileDecryption",
                    new Dictionary<string, string> { { "c_str1", hexDump },
                    { "c_str2", String.Format("Creation Time: {0} {1}", creationStamp.ToShortDateString(), creationStamp.ToShortTimeString()) },
                    { "c_str3", String.Format("Write Time: {0} {1}", writeStamp.ToShortDateString(), writeStamp.ToShortTimeString()) } });
            }
        }

        /// <summary>
        /// Reads the whole .dat file and unprotects it with DPAPI in CurrentUser scope. On success
        /// it caches the protected bytes, not the plain password, and returns the plain password. A
        /// CryptographicException triggers the diagnostics and returns null.
        /// </summary>
        private byte[] TryPasswordFromExistingDatFile(string username, string path, ref string statusMessage)
        {
            byte[] encryptedPW = null;
            byte[] password = null;
            if (File.Exists(path))
            {
                long fileLength = 0;
                using (FileStream inputFile = File.OpenRead(path))
                {
                    encryptedPW = new byte[inputFile.Length];

                    inputFile.Read(encryptedPW, 0, (int)inputFile.Length);
                    _logger.LogOnce(username, LogLevel.Warn, "GeneratePassword - user: {0}  Encrypted password read from file.  File length: {1}", username, inputFile.Length);
                    statusMessage = String.Format(".DAT file password.  File length: {0}", inputFile.Length);
                    fileLength = inputFile.Length;
                }
                try
                {
                    password = ProtectedData.Unprotect(encryptedPW, null, DataProtectionScope.CurrentUser);
                    _encryptedPwdByUser[username] = encryptedPW;
                }
                catch (CryptographicException cex)
                {
                    statusMessage += " - Failed to decrypt.";
                    FailedDatFileDecryption(cex, username, path, fileLength, encryptedPW, ref statusMessage);
                }
            }
            return password;
        }
        /// <summary>
        /// This method generates a password and creates a file by that name if it does not already exist.
        /// Only the same user, the same computer and this same program can get the password to open the file.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public byte[] GeneratePassword(string name, out string statusMessage, bool oldPassword = false)
        {
            // The old-style password is PBKDF2 over the name plus the Windows account name, with a
            // fixed salt, 1000 iterations and 128 bytes. It is never cached, and
            // ChangePasswordWithOldPasswordCheck uses it to open files keyed the old way.
            byte[] password = null;
            if (oldPassword)
            {
                byte[] buffer1 = Encoding.UTF8.GetBytes("<OLD_PASSWORD_SALT>");
                Rfc2898DeriveBytes k1 = new Rfc2898DeriveBytes(name + WindowsIdentity.GetCurrent().Name, buffer1, 1000);
                statusMessage = "\"oldPassword\"";
                return k1.GetBytes(128);
            }
            byte[] encryptedPW = null;
            // The cache holds DPAPI-protected bytes, so the plain password is unprotected again on
            // each call.
            if (!_encryptedPwdByUser.TryGetValue(name, out encryptedPW))
            {
                string datPath = Folder + "\\." + name + ".dat";
                string statusAccumulator = string.Empty;
                if (File.Exists(datPath)) // If it doesn't exist we generate a password and then write a file
                {
                    // An existing .dat file decides the password; null comes back when it cannot
                    // be decrypted, and no new password is made in that case.
                    password = TryPasswordFromExistingDatFile(name, datPath, ref statusAccumulator);
                    statusMessage = statusAccumulator;
                    return password;
                }
                else
                {
                    // A new password is 128 random bytes. Only the protected form is written to
                    // disk and cached.
                    byte[] plainPW = new byte[128];
                    using (var rng = new RNGCryptoServiceProvider())
                    {
                        rng.GetBytes(plainPW);
                    }
                    encryptedPW = ProtectedData.Protect(plainPW, null, DataProtectionScope.CurrentUser);
                    //Save 'encrypted secret' in a file.Next time program starts, we read it from the file and decrypt it in memory.
                    using (FileStream outputFile = File.OpenWrite(datPath))
                    {
                        // The file was just found missing, so OpenWrite creates it.
                        outputFile.Write(encryptedPW, 0, encryptedPW.Length);
                        _logger.LogOnce(datPath, LogLevel.Warn, "GeneratePassword - user: {0}  File not found.  Password generated and saved to file: {1}.  Encrypted password length: {2}", name, datPath, encryptedPW.Length);
                        statusMessage = String.Format("New .DAT generated  PW  length: {0}", encryptedPW.Length);
                    }
                    _encryptedPwdByUser[name] = encryptedPW;
                }
            }
            else
            {
                _logger.LogOnce(name, LogLevel.Warn, "GeneratePassword - user: {0}  found in memory store _encryptedPwdByUser.   Encrypted password length: {1}", name, encryptedPW.Length);
                statusMessage = String.Format("Cached encrypted pw found length: {0}", encryptedPW.Length);
            }
            // Reached on the generate and cache paths, where password is still null, so the cached
            // bytes are unprotected here.
            return password ?? ProtectedData.Unprotect(encryptedPW, null, DataProtectionScope.CurrentUser);
        }

        private byte[] GeneratePassword(string name, bool oldPassword = false)
        {
            // Drops the status text for callers that don't need it.
            return GeneratePassword(name, out string statusMessage, oldPassword);
        }


        public bool GlobalDbClientEncryption
        {
            // The setter only logs; the property keeps returning the field.
            get { return _globalDbClientEncryption; }
            set { _logger.LogOnce(LogLevel.Warn, "GlobalDbClientEncryption remains {0} in this build.  Attempting to set GlobalDbClientEncryption to: {1}", _globalDbClientEncryption, value); }
        }

        /// <summary>
        /// Wraps the connection in a GlobalDbContext and runs every global CREATE TABLE IF NOT
        /// EXISTS, so a new file gets its tables.
        /// </summary>
        private GlobalDbContext OpenGlobalContextForConnection(SQLiteConnection globalConnection)
        {
            GlobalDbContext result = null;
            if (null != globalConnection)
            {
                result = new GlobalDbContext(globalConnection);
                if (null != result)
                {
                    foreach (string sql in globalTablesSql)
                    {
                        result.ExecuteCommand(sql);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a new plain DataContext on the shared global connection, or null when the
        /// connection could not be opened. It is not entered in _connectionByOwner. Unlike
        /// GlobalDbContext it has no Dispose override, so disposing it does not clear the shared
        /// connection field.
        /// </summary>
        public DataContext OpenGlobalContext()
        {
            DataContext result = null;
            if (null == _dbConnection) Init();
            lock (_dbConnectionLocker)
            {
                if (null != _dbConnection)
                    result = new DataContext(_dbConnection);
            }
            return result;
        }

        /// <summary>
        /// Reports whether the schema can be read, and upgrades it when it can. A database with
        /// several tables makes SingleOrDefault throw, so the general catch checks just the prefs
        /// row. SQLite error code 26 is taken as a wrong password and sets pwIsGood false. The
        /// upgrade in finally runs with tableMustExist false.
        /// </summary>
        private bool CheckAndUpgradeSchema(DataContext context, out bool pwIsGood)
        {
            bool result = false;
            pwIsGood = true;
            try
            {
                result = !string.IsNullOrWhiteSpace(context.ExecuteQuery<string>("select sql from sqlite_master;").SingleOrDefault());
            }
            catch (SQLiteException ex)
            {
                if (26 == ex.ErrorCode)
                {
                    result = false;
                    pwIsGood = false;
                }
                else
                {
                    _logger.LogOnce(LogLevel.Warn, ex, (string)null);
                }
            }
            catch (Exception)
            {
                try
                {
                    result = !string.IsNullOrWhiteSpace(context.ExecuteQuery<string>("select sql from sqlite_master where name = 'prefs';").SingleOrDefault());
                }
                catch (Exception ex)
                {
                    _logger.LogOnce(LogLevel.Warn, ex, (string)null);
                }
            }
            finally
            {
                if (result) UpgradeSchema(context, false);
            }
            return result;
        }

        /// <summary>
        /// Opens an import file with the given password and checks and upgrades it as a user or
        /// global database. The pref cache is unloaded first. Any exception is logged and the
        /// method still returns true; only a failed schema read returns false.
        /// </summary>
        public bool UpgrageDbForImport(bool isUser, string userExportName, string fileName, string password, out bool pwIsGood)
        {
            PrefCache.Instance.Unload(true, true);
            bool result = true;
            pwIsGood = true;
            try
            {
                using (SQLiteConnection connection = CreateDbConnection("Data Source={0};Version=3;", fileName))
                {
                    connection.SetPassword(password);
                    connection.Open();
                    if (isUser)
                    {
                        using (UserDbContext context = new UserDbContext(connection, userExportName))
                        {
                            result = CheckAndUpgradeSchema(context, out pwIsGood);
                        }
                    }
                    else
                    {
                        using (GlobalDbContext context = new GlobalDbContext(connection))
                        {
                            result = CheckAndUpgradeSchema(context, out pwIsGood);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Warn, ex, "UpgrageDbForImport - unable to do database upgrade - trying without.");
            }
            return result;
        }

        /// <summary>
        /// Opens the global file, or the user's file, plus the extension. A "2"-prefixed common
        /// name under the forced new global database opens without a password; otherwise the V1
        /// .dat-based password is used when requested.
        /// </summary>
        public SQLiteConnection OpenDbConnection(bool usePassword, string userName, string fileNameExtension)
        {
            SQLiteConnection connection = CreateDbConnection("Data Source={0};Version=3;", (string.IsNullOrEmpty(userName)) ? Instance.FileFullPath + fileNameExtension : Instance.GetFileFullUserPath(userName) + fileNameExtension);
            if (IsNewCommonName(userName)) usePassword = false;
            if (usePassword) connection.SetPassword((string.IsNullOrEmpty(userName)) ? Instance.GeneratePassword(Instance.CommonFileName, false) : Instance.GeneratePassword(userName, false));
            connection.Open();
            return connection;
        }
        /// <summary>
        /// Disposes and forgets the cached connection of a user other than the active one, or of
        /// any user when force is set. Contexts that still list it in _connectionByOwner keep a
        /// disposed connection.
        /// </summary>
        public void CloseSharedConnection(string userName, bool force = false)
        {
            if (null == _dbConnection) Init();
            if (!string.IsNullOrEmpty(userName) && (force || (userName != UserAccount.ActiveScreenname)))
            {
                SQLiteConnection connection;
                lock (_connectionCollectionsLock)
                {
                    if (_connectionByUser.TryGetValue(userName, out connection))
                    {
                        connection.Dispose();
                        _connectionByUser.Remove(userName);
                    }
                }
            }
        }

        private DataContext OpenContextAndCheckConnection(SQLiteConnection connection)
        {
            var result = new DataContext(connection);
            // Test that the password was correct and we can select
            result.ExecuteQuery<string>(SelectTableFromDbSchema, "prefs");
            return result;
        }

        /// <summary>
        /// True only while the new global database is forced and the name, after removing ".backup"
        /// and then ".sqlite", equals a "2"-prefixed common base name. A blank name counts as the
        /// common name. Example: "2common.sqlite.backup" becomes "2common", which matches
        /// "2common.sqlite".
        /// </summary>
        bool IsNewCommonName(string userName, bool blankIsCommon = true)
        {
            if (ShouldUseNewGlobalDb())
            {
                if (true == userName?.EndsWith(_backupExtension))
                    userName = userName.Substring(0, userName.Length - _backupExtension.Length);
                if (true == userName?.EndsWith(_sqliteExtension))
                    userName = userName.Substring(0, userName.Length - _sqliteExtension.Length);
                if (blankIsCommon && string.IsNullOrEmpty(userName))
                {
                    return (CommonNameWithoutExtension.StartsWith("2"));
                }
                else if (this.CommonNameWithoutExtension == userName)
                {
                    return true == userName?.StartsWith("2");
                }
                else
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Re-keys to the V1 password of the common file or of the user. The new common database is
        /// left without one.
        /// </summary>
        public void SetStandardPassword(SQLiteConnection connection, string userName = null)
        {
            if (IsNewCommonName(userName))
                return;
            connection.ChangePassword(string.IsNullOrEmpty(userName) ? Instance.GeneratePassword(Instance.CommonFileName, false) : Instance.GeneratePassword(userName, false));
        }

        /// <summary>
        /// Re-keys the open connection to the standard password or to none, then checks that the
        /// prefs query works.
        /// </summary>
        DataContext DbConnectionSetPwAndCheckConnection(SQLiteConnection connection, string userName, bool wantPw)
        {
            if (null == connection) return null;
            if (wantPw) SetStandardPassword(connection, userName);
            else connection.ChangePassword(string.Empty);
            return OpenContextAndCheckConnection(connection);
        }

        /// <summary>
        /// Opens a file, usually a backup, with or without the V1 password. On one of the three
        /// encryption errors it reopens with the opposite setting and re-keys to the wanted one. If
        /// that also fails while a 2common file exists and the new global database is not forced,
        /// it opens the V2 copy and re-keys it to V1. Other SQLite errors return the connection
        /// with a null context.
        /// </summary>
        private SQLiteConnection DbConnectIonAndContext(out DataContext context, bool noPwForBackup, string userName, string fileNameExtension)
        {
            SQLiteConnection connection = null;
            DataContext result = null;
            bool usePassword = Instance.PasswordProtected && !noPwForBackup;
            try
            {
                connection = OpenDbConnection(usePassword, userName, fileNameExtension);
                result = OpenContextAndCheckConnection(connection);
            }
            catch (SQLiteException ex)
            {
                if ((_EncryptedOrNotValidFile == ex.HResult) || (_NotADatabase == ex.HResult) || (_DiskImageIsMalformed == ex.HResult))
                {
                    try
                    {
                        if (null != connection) connection.Close();
                        try
                        {
                            // Opening with the opposite setting reaches a file whose current
                            // keying differs from the one wanted, and the re-key then converts it.
                            connection = OpenDbConnection(!usePassword, userName, fileNameExtension);
                            result = DbConnectionSetPwAndCheckConnection(connection, userName, usePassword);
                        }
                        catch (SQLiteException exi)
                        {
                            if (HasV2Common && !ShouldUseNewGlobalDb())
                            {
                                // newPasswordOnly true with no new password means only an existing
                                // V2-keyed backup is opened.
                                connection = OpenBackupConnectionFromNewDb(out result, !usePassword, userName, fileNameExtension, true, false);
                                result = DbConnectionSetPwAndCheckConnection(connection, userName, usePassword);
                            }
                            else
                            {
                                _logger.LogOnce(LogLevel.Warn, exi, "In builds from 11.0.2709 until this build, the following \"DbConnectIonAndContext the 'NAME' database did not open for the backup\" message would have been bypassed.");
                                throw exi;
                            }
                        }
                    }
                    catch (Exception exo)
                    {
                        _logger.LogOnce(LogLevel.Warn, exo, "DbConnectIonAndContext the '{0}' database did not open for the backup.", fileNameExtension);
                    }
                }
            }
            context = result;
            return connection;
        }

        public SQLiteConnection OpenBackupConnectionV1(out DataContext context, bool noPwForBackup = false, string userName = null, string extension = null)
        {
            // A blank extension means the ".backup" file.
            if (string.IsNullOrWhiteSpace(extension)) extension = _backupExtension;
            return DbConnectIonAndContext(out context, noPwForBackup, userName, extension);
        }

        public SQLiteConnection OpenErroredDatabase(out DataContext context, string userName = null)
        {
            context = null;
            // Opens the ".bad" copy that DbArchiveFile leaves when there was no backup to restore;
            // it returns null when that file does not exist.
            if (File.Exists(string.IsNullOrEmpty(userName) ? FileFullPath + ".bad" : GetFileFullUserPath(userName) + ".bad"))
            {
                return DbConnectIonAndContext(out context, false, userName, ".bad");
            }
            return null;
        }

        /// <summary>
        /// SQLite errors are rethrown so the caller can try another password. Any other error is
        /// logged and tracked, and the connection is left without a password.
        /// </summary>
        private void SaferSetPassword(SQLiteConnection connection, string fileName)
        {
            byte[] password = null;
            string statusMessage = "";
            try
            {
                password = GeneratePassword(fileName, out statusMessage, false);
                _logger.LogOnce(LogLevel.Warn, "Trying SetPassword  Password Len: {0}", password?.Length.ToString() ?? "[null]");
                connection.SetPassword(password);
            }
            catch (SQLiteException ex)
            {
                _logger.LogOnce(LogLevel.Warn, ex, "On SQLiteException (This probably means the wrong pw was used.  A retry may happen.) Password Len: {0}", password?.Length.ToString() ?? "[null]");
                throw ex;
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, "On exception Password Len: {0}", password?.Length.ToString() ?? "[null]");
                Metrics.Instance.TrackEvent("Db_SaferSetPassword_failure", new Dictionary<string, string> { { "c_str1", ex.Message }, { "c_str2", statusMessage } });
            }
        }

        #region Backup Decryption Error handling
        /// <summary>
        /// Lists the ".&lt;name&gt;.dat" files saved by FailedDatFileDecryption, or returns null
        /// when the folder is missing or cannot be read.
        /// </summary>
        private IEnumerable<string> GetListOfBackupFiles()
        {
            IEnumerable<string> result = null;
            if (!string.IsNullOrWhiteSpace(Folder))
            {
                string backupFolder = Path.Combine(Folder, ERROR_BACKUP_FOLDER);
                if (Directory.Exists(backupFolder))
                {
                    try
                    {
                        result = Directory.EnumerateFiles(Path.Combine(Folder, ERROR_BACKUP_FOLDER), ".*.dat");
                    }
                    catch (Exception)
                    {
                        _logger.LogOnce(LogLevel.Warn, "Unable to access path {0}.", backupFolder);
                        result = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the plain password from a saved .dat file, or null when it cannot be decrypted.
        /// </summary>
        private byte[] ReadAndDecrypt(string datFile)
        {
            byte[] result = null;
            using (FileStream inputFile = File.OpenRead(datFile))
            {
                try
                {
                    byte[] protectedPW = new byte[inputFile.Length];
                    inputFile.Read(protectedPW, 0, (int)inputFile.Length);
                    result = ProtectedData.Unprotect(protectedPW, null, DataProtectionScope.CurrentUser);
                }
                catch (Exception)
                {
                    _logger.LogOnce(LogLevel.Warn, "Unable to decrypt {0}.", datFile);
                }
            }
            return result;
        }
        /// <summary>
        /// Succeeds only when the file opens with the password and has a prefs table, so an empty
        /// or foreign file is rejected.
        /// </summary>
        private bool OpenAndCheckDB(string dbPath, string userName, byte[] pw)
        {
            bool success = false;
            try
            {
                using (SQLiteConnection connection = Database.CreateDbConnection("Data Source={0};Version=3;", dbPath))
                {
                    connection.SetPassword(pw);
                    connection.Open(); // This is when the password must be valid
                    using (var context = new UserDbContext(connection, userName))
                    {
                        string tableName = context?.ExecuteQuery<string>("select name from sqlite_master WHERE type = 'table' AND name = 'prefs' LIMIT 1;").SingleOrDefault();
                        success = "prefs" == tableName;
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                _logger.LogOnce(LogLevel.Warn, ex, "Unable to open and read: {0}  as a database.", dbPath);
            }
            return success;
        }

        private void MoveFileToTemp(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    File.SetAttributes(filePath, File.GetAttributes(filePath) & ~FileAttributes.ReadOnly);
                }
                catch (Exception)
                {
                    _logger.LogOnce(LogLevel.Warn, "MoveFileToTemp - Unable to set file: {0} to non-readonly.", filePath);
                }
                File.Move(filePath, filePath + "_tmp");
            }
        }
        private void ReplaceFileSavingTemp(string sourceFile, string destFile, bool moveSource)
        {
            MoveFileToTemp(destFile);
            if (moveSource) File.Move(sourceFile, destFile);
            else File.Copy(sourceFile, destFile);
        }
        /// <summary>
        /// If a "_tmp" copy exists, the current file is deleted, or moved to oldBackupName when one
        /// is given, and the "_tmp" copy is renamed back.
        /// </summary>
        private void RestoreFromTmp(string filePath, string oldBackupName = null)
        {
            if (File.Exists(filePath + "_tmp"))
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        if (String.IsNullOrEmpty(oldBackupName))
                        {
                            File.Delete($"{filePath}");
                        }
                        else
                        {
                            if (File.Exists(oldBackupName))
                            {
                                File.Delete(oldBackupName);
                            }
                            File.Move(filePath, oldBackupName);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Error, ex, "Unable to restore from temp file: {0}", filePath + "_tmp");
                    }
                }
                File.Move(filePath + "_tmp", filePath);
            }
        }
        /// <summary>
        /// Removes leftover "_tmp" copies; after a failed restore RestoreFromTmp has already
        /// renamed them back.
        /// </summary>
        private void ClearTmpFiles(params string[] filePaths)
        {
            foreach (var filePath in filePaths)
            {
                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath + "_tmp"))
                {
                    try
                    {
                        File.Delete(filePath + "_tmp");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Error, ex, "Unable to cleanup file: {0}", filePath + "_tmp");
                    }
                }
            }
        }
        /// <summary>
        /// Restores a saved backup and .dat pair. The saved backup must open with the decrypted
        /// password. The live backup and .dat are set aside as "_tmp", the saved pair is moved into
        /// place, and on failure the "_tmp" files are renamed back. The "_tmp" copies are always
        /// removed at the end.
        /// </summary>
        private bool CheckAndRestoreDecryptionErrorBackup(string backedupDatFileName, string userName, byte[] pw)
        {
            bool success = false;
            string backupPathAndFile = Path.Combine(Folder, ERROR_BACKUP_FOLDER, userName + ".sqlite.backup");
            if ((0 == String.Compare(userName, OLD_BACKUP_COMMON_USER_NAME, StringComparison.OrdinalIgnoreCase)) && !File.Exists(backupPathAndFile))
            {
                // The saved copy for the common user carries the doubled ".sqlite.sqlite.backup"
                // extension that FailedDatFileDecryption produces.
                backupPathAndFile = Path.Combine(Folder, ERROR_BACKUP_FOLDER, userName + ".sqlite.sqlite.backup");
            }
            if (File.Exists(backupPathAndFile))
            {
                success = OpenAndCheckDB(backupPathAndFile, userName, pw);
                if (success) // If the backup file is not necessary it will be left in the backup.
                {
                    // Lets finalizers release the handle that OpenAndCheckDB held on the file
                    // before it is moved.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    string datFullPath = null;
                    string backupFullPath = GetFileFullUserPath(userName) + _backupExtension;
                    try
                    {
                        MoveFileToTemp(backupFullPath);
                        // Removes the folder part to get the live path, for example
                        // "<db>\DecryptionError\.user1.dat" becomes "<db>\.user1.dat".
                        datFullPath = backedupDatFileName.Replace("\\" + ERROR_BACKUP_FOLDER, "");
                        MoveFileToTemp(datFullPath);
                        File.Move(backupPathAndFile, backupFullPath);
                        File.Move(backedupDatFileName, datFullPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Warn, ex, "Failure while moving the ..\\DecryptionError file: {0}", backupPathAndFile);
                        success = false;
                        RestoreFromTmp(backupFullPath);
                        RestoreFromTmp(datFullPath);
                    }
                    finally
                    {
                        ClearTmpFiles(backupFullPath, datFullPath);
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Tries every saved .dat file and returns OR-ed RestoreFromDecryptionStatus flags.
        /// Example: two files, both restored, give 16|32 = 48. A first file that cannot be
        /// decrypted stops the loop with 64|2 = 66. When the previous file was restored, an
        /// undecryptable one is skipped instead of stopping the loop.
        /// </summary>
        public int TestableRestoreFromDecryptionErrors()
        {
            int result = (int)RestoreFromDecryptionStatus.unknown;
            var backupsToRestore = GetListOfBackupFiles();
            if (true == backupsToRestore?.Any())
            {
                bool userRestored = false;
                bool atLeastOneRestored = false;
                bool allResored = true;
                foreach (string datFile in backupsToRestore)
                {
                    byte[] protectedPW = ReadAndDecrypt(datFile);
                    // ".user1.dat" gives ".user1", then "user1"; ".common.sqlite.dat" becomes
                    // "common" after the next line strips ".sqlite".
                    string username = Path.GetFileNameWithoutExtension(datFile)?.Substring(1);
                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        if (username.EndsWith(_sqliteExtension)) username = username.Substring(0, username.Length - _sqliteExtension.Length);
                        if (0 < protectedPW?.Length)
                        {
                            try
                            {
                                File.SetAttributes(datFile, File.GetAttributes(datFile) & ~FileAttributes.ReadOnly);
                            }
                            catch (Exception)
                            {
                                _logger.LogOnce(LogLevel.Warn, "TestableRestoreFromDecryptionErrors - Unable to set file: {0} to non-readonly.", datFile);
                            }
                            userRestored = CheckAndRestoreDecryptionErrorBackup(datFile, username, protectedPW);
                            atLeastOneRestored |= userRestored;
                            allResored &= userRestored;
                        }
                        else if (!userRestored)
                        {
                            result |= (int)RestoreFromDecryptionStatus.stoppedByError;
                            allResored = false;
                            break;
                        }
                    }
                }
                if (!atLeastOneRestored) result |= (int)RestoreFromDecryptionStatus.nothingRestorred;
                else
                {
                    if (atLeastOneRestored) result |= (int)RestoreFromDecryptionStatus.backedUpRetored;
                    if (allResored) result |= (int)RestoreFromDecryptionStatus.everyDatRestored;
                }
            }
            else
            {
                _logger.LogOnce(LogLevel.Warn, "No files backed up to ...\\DecryptionError");
                result = (int)RestoreFromDecryptionStatus.noDatFilesFound;
            }
            return result;
        }

        public void RestoreFromDecryptionErrors()
        {
            // Restoring runs only on the Windows build range where decryption errors are expected.
            if (ProblematicWindowsVersion)
            {
                TestableRestoreFromDecryptionErrors();
            }
        }
        #endregion

        public SQLiteCommand GetCommandForContext(DataContext context) { return (context?.Connection as SQLiteConnection)?.CreateCommand(); }

        /// <summary>
        /// This method creates a command on the global connection or on the connection of the active user.
        /// </summary>
        /// <returns></returns>
        SQLiteCommand GetCommandForAppropriateContext(bool global = false)
        {
            // Returns null on any error after notifying OnDbException, so callers must check for
            // null.
            SQLiteCommand result = null;
            try
            {
                if (global)
                {
                    lock (_dbConnectionLocker)
                    {
                        if (_dbConnection == null)
                            Init();
                        if (_dbConnection != null)
                            result = _dbConnection.CreateCommand();
                    }
                }
                else if ((UserAccount.ActiveScreenname != null) && UserAccount.Active.IsSignedIn)
                {
                    // Init makes sure the active user's connection is in the per-user map before
                    // it is looked up by screenname.
                    Init();
                    if (_connectionByUser.TryGetValue(UserAccount.ActiveScreenname, out SQLiteConnection connection))
                    {
                        result = connection.CreateCommand();
                    }
                }
            }
            catch (Exception ex)
            {
                result = null;
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, string.Format("Unable to create command for: {0}", global ? "global" : "active user"));
            }
            return result;
        }
        DataContext GetPrefContext(bool global)
        {
            // A signed-out user gets a null user context; the log below reports only the cases
            // where a context was expected.
            DataContext context = (!global) ? ((UserAccount.Active.IsSignedIn) ? OpenUserContext(
                UserAccount.ActiveScreenname, true) : null) : OpenGlobalContext();
            if ((null == context) && (global || UserAccount.Active.IsSignedIn))
            {
                _logger.LogOnce(LogLevel.Error, string.Format("GetPrefContext returned null for {0} context when {1}authenticated"
                                , global ? "global" : "user", (UserAccount.Active.IsSignedIn) ? "" : "UN"));
            }
            return context;
        }
        string _dbPath;
        string _commonFileName;
        string _userFileName = null;
        private static Database _instance;

        /// <summary>
        /// The shared global connection, guarded by _dbConnectionLocker. GlobalDbContext.Dispose
        /// nulls it when that context closes it.
        /// </summary>
        SQLiteConnection _dbConnection;

        public SQLiteConnection GlobalConnection { get { return _dbConnection; } }

        /// <summary>
        /// The long-lived global context, opened by OpenGlobalConnection.
        /// </summary>
        GlobalDbContext _dc;

        /// <summary>
        /// Only its initializer assigns it in this class; the property setter only logs.
        /// </summary>
        bool _globalDbClientEncryption = false;

        /// <summary>
        /// The long-lived user context opened by OpenUser and closed by CloseUser or Close.
        /// </summary>
        UserDbContext _userDc;
        object _dbConnectionLocker = new object();
        /// <summary>
        /// Guards both static connection maps. OpenGlobalConnection and GlobalDbContext.Dispose
        /// take this lock before _dbConnectionLocker.
        /// </summary>
        internal static object _connectionCollectionsLock = new object();
        /// <summary>
        /// These table schema are maintained by the code.  New columns can be added by naming an additional 
        /// column in the Insert of Update statement.
        /// </summary>

        public static List<string> globalTablesSql
        {
            // UpgradeTable parses each entry with the table-upgrade regexes, so every entry must
            // keep the "CREATE TABLE IF NOT EXISTS name (columns, PRIMARY KEY(...))" shape.
            get; set;
        } = new List<string> {
            "CREATE TABLE IF NOT EXISTS users (screenname TEXT UNIQUE, longtermtoken TEXT, autosignon INTEGER, lastused INTEGER, legacyPassword TEXT, idp TEXT, guid TEXT, generatedId TEXT DEFAULT '', PRIMARY KEY(screenname))",
            "CREATE TABLE IF NOT EXISTS prefs (name TEXT UNIQUE, value, PRIMARY KEY(name))",
            "CREATE TABLE IF NOT EXISTS history (urlindex INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, url TEXT UNIQUE, title TEXT)",

            // If we want to preload the toolbarItems with records from an xm file, then we need MissingPrimaryKeyStrategy.Create -> [DatabaseGenerated(DatabaseGeneratedOption.Identity)]

            "CREATE TABLE IF NOT EXISTS toolbarItems (uid INTEGER UNIQUE, label TEXT, targetURL TEXT, IconURL TEXT, description TEXT, source INTEGER, priority INTEGER, xaml , options, favIconUrl TEXT, alternateIconUrl TEXT, trackUrl INTEGER DEFAULT 0, publishedId TEXT, PRIMARY KEY(uid))",
        };

        #region Per User Structures
        /// <summary>
        /// Runs on every new user connection before the schema upgrade. combinedDownloads must be
        /// in this list, because the old downloads table is copied into it afterwards.
        /// </summary>
        public static List<string> userTablesSql
        {
            get; private set;
        } = new List<string> {
            "CREATE TABLE IF NOT EXISTS mailMessages (uid TEXT UNIQUE, messageSize INTEGER DEFAULT 0, sentStatusString TEXT, sentStatusCount INTEGER DEFAULT 0,\r\nspame TEXT DEFAULT 'Y', captcha TEXT, csid TEXT DEFAULT '', folderId TEXT, flags TEXT, \r\nisRead INTEGER DEFAULT 0, isFlagged INTEGER DEFAULT 0, isRecent INTEGER DEFAULT 0, isAnswered INTEGER DEFAULT 0, \r\nisSpam INTEGER DEFAULT 0, isTrustedSender INTEGER DEFAULT 0,\r\nsnippet TEXT, headers TEXT, subject TEXT, fromEmail TEXT, fromName TEXT,  toEmail TEXT, toName TEXT, headersDate INTEGER DEFAULT 0, \r\nconversationId TEXT, decos TEXT, schemaOrg TEXT, messageAttachments TEXT, hasAttachedImages INTEGER DEFAULT 0, hasAttachedNonImages INTEGER DEFAULT 0, attachmentCount INTEGER DEFAULT 0, \r\ndownloadAllUrl TEXT, classification TEXT, verifiedDomains TEXT, modSeq INTEGER DEFAULT 0, changedTime INTEGER DEFAULT 0, isIncomplete INTEGER DEFAULT 0, rowCacheId TEXT, PRIMARY KEY(uid))",
            "CREATE TABLE IF NOT EXISTS emailMessageBody(uid TEXT, compressedBody BLOB, htmlAnnotations TEXT, PRIMARY KEY(uid))",

            "CREATE TABLE IF NOT EXISTS emailList (uid TEXT UNIQUE, isOathUid INTEGER DEFAULT 0, type TEXT, senderEmail TEXT, senderName TEXT, subject TEXT, timestamp INTEGER, emailCategory INTEGER DEFAULT 0, attachmentType INTEGER DEFAULT 0, isKnown INTEGER DEFAULT 1, IsFromMe INTEGER DEFAULT 0, IsDraft INTEGER DEFAULT 0, isRead INTEGER DEFAULT 0, isBrandNew INTEGER DEFAULT 0, isDeleted INTEGER DEFAULT 0, folder TEXT, folderId TEXT DEFAULT '', location TEXT, spamReason TEXT, rowCacheId TEXT, toAddress TEXT, summary TEXT, PRIMARY KEY(uid))",
            "CREATE TABLE IF NOT EXISTS emailActions (uid TEXT, isOathUid INTEGER DEFAULT 0, folder TEXT, folderId TEXT DEFAULT '', action TEXT, isRead INTEGER DEFAULT 0, PRIMARY KEY(uid, folder))",
            "CREATE TABLE IF NOT EXISTS emailData (uid TEXT UNIQUE, isOathUid INTEGER DEFAULT 0, subject TEXT, timeReceived INTEGER, sender TEXT, recipient TEXT, body TEXT, messageId TEXT, rawMessageBody TEXT, ccRecipient TEXT, bccRecipient TEXT, inReplyTo TEXT, HasLinksAndImages INTEGER DEFAULT 0, KnownSender INTEGER DEFAULT 0, StripImagesKey TEXT, StripLinksKey TEXT, DistroListId TEXT, attachmentJson TEXT DEFAULT '[]', IsSavedLocal INTEGER DEFAULT 0, HasAttachments INTEGER DEFAULT 0, replyToAddrs TEXT, compressedBody BLOB, adjustmentCode INTEGER DEFAULT 0, archivePath TEXT, IsFromMe INTEGER DEFAULT 0, IsDraft INTEGER DEFAULT 0,PRIMARY KEY(uid))",

            "CREATE TABLE IF NOT EXISTS prefs (name TEXT UNIQUE, value, PRIMARY KEY(name))",
            "CREATE TABLE IF NOT EXISTS history (urlindex INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, url TEXT UNIQUE, title TEXT)",

            "CREATE TABLE IF NOT EXISTS combinedDownloads(id TEXT, hash TEXT, origionalNameOrDownloadPath TEXT, totalSize INTEGER, sourceUrl TEXT, trimmedSourceUrl TEXT, downloadTime INTEGER, sizeDownloaded INTEGER, status INTEGER DEFAULT 1, error INTEGER , retryable INTEGER DEFAULT 1, isAttachment INTEGER DEFAULT 1, originalFileName TEXT, PRIMARY KEY(id, origionalNameOrDownloadPath, sourceUrl, downloadTime))",

            "CREATE TABLE IF NOT EXISTS filebyhash(hash TEXT NOT NULL, origionalName TEXT, baseType TEXT, subType TEXT, content BLOB, PRIMARY KEY(hash, origionalName))",

            // NOTE: The options field is saved as xml.
            "CREATE TABLE IF NOT EXISTS toolbarEntries (uid TEXT UNIQUE, item_id INTEGER, position INTEGER, options TEXT, PRIMARY KEY(uid))",
            "CREATE TABLE IF NOT EXISTS toolbarItems (uid INTEGER UNIQUE, label TEXT, targetURL TEXT, IconURL TEXT, description TEXT, source INTEGER, priority INTEGER, xaml , options, favIconUrl TEXT, alternateIconUrl TEXT, trackUrl INTEGER DEFAULT 0, publishedId TEXT, PRIMARY KEY(uid))",
            "CREATE TABLE IF NOT EXISTS localStoreFolders(folder TEXT UNIQUE, isOutgoing INTEGER DEFAULT 0, PRIMARY KEY(folder))",

            "CREATE TABLE IF NOT EXISTS emailLocalFolders(uid TEXT, isOathUid INTEGER DEFAULT 0, folder TEXT, PRIMARY KEY(uid, folder))",
            "CREATE TABLE IF NOT EXISTS uidTranslation(lanravexUid TEXT, senderEmail TEXT, subject TEXT, timestamp INTEGER, oathUid TEXT DEFAULT '', PRIMARY KEY(senderEmail, subject, timestamp))",
            "CREATE TABLE IF NOT EXISTS uidsNewlyConvertedToOath(lanravexUid TEXT, oathUid TEXT, PRIMARY KEY(lanravexUid))",
            "CREATE TABLE IF NOT EXISTS uidsConvertedToOath(lanravexUid TEXT, oathUid TEXT, PRIMARY KEY(lanravexUid))",
            "CREATE TABLE IF NOT EXISTS openFavoriteFolder(id TEXT UNIQUE, PRIMARY KEY(id))",
            "CREATE TABLE IF NOT EXISTS favoritesFolders(name TEXT, folderIndex INTEGER DEFAULT 2000000, PRIMARY KEY(name))",
            "CREATE TABLE IF NOT EXISTS favoritesCache(folder TEXT, displayName TEXT, url TEXT, onServer INTEGER DEFAULT 0, favoriteIndex INTEGER DEFAULT 2000000, jsTimestamp INTEGER DEFAULT 0, PRIMARY KEY(folder, displayName))",
            "CREATE TABLE IF NOT EXISTS openedTabs(browserIndex INTEGER, tabIndex INTEGER, url TEXT, title TEXT, PRIMARY KEY(browserIndex, tabIndex))",
            "CREATE TABLE IF NOT EXISTS webIdAndPassword(domain TEXT, id TEXT, webPassword TEXT, lastUsed INTEGER, PRIMARY KEY(domain, id))",
            "CREATE TABLE IF NOT EXISTS excludedDomain(domain TEXT, PRIMARY KEY(domain))",
            "CREATE TABLE IF NOT EXISTS allowedPopupDomain(domain TEXT, PRIMARY KEY(domain))",
            "CREATE TABLE IF NOT EXISTS favorites(etag TEXT, jsonData TEXT, PRIMARY KEY(etag))",
            "CREATE TABLE IF NOT EXISTS savedDrafts(id TEXT, messageId TEXT, timestamp INTEGER, jsonData TEXT, PRIMARY KEY(id))",
            "CREATE TABLE IF NOT EXISTS themeImages(addedOrder INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, hash TEXT, origionalName TEXT, sourceId TEXT, selectedOrder INTEGER DEFAULT 0, externalImageQuery TEXT DEFAULT '', expirationTimestamp INTEGER DEFAULT 0, externalImageAttributionUrl TEXT DEFAULT '', externalImageCreator TEXT DEFAULT '', externalPhotoId TEXT DEFAULT '')",
            "CREATE TABLE IF NOT EXISTS toDownload(mailUid TEXT, partName TEXT DEFAULT '',  PRIMARY KEY(mailUid, partName))"
        };

        #endregion
        #region Connection Management
        /// <summary>
        /// Conditional("DEBUG") removes calls to it from release builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void DebugBreak()
        {
            if (Debugger.IsAttached && (null == Instance.OnDbException))
            {
                PrefCache.Instance.GetPref("EnableDatabaseDebugBreak", true, true);
            }
        }

        /// <summary>
        /// Doubles single quotes for SQL literals, for example "it's" becomes "it''s". A null
        /// argument throws.
        /// </summary>
        public static string EncodeForSql(string src) { return src.Replace("'", "''"); }

        /// <summary>
        /// This method creates a new user context from a SQLite connection, creates and upgrades the user tables unless the connection is reused 
        /// and records the connection as used by the new context.
        /// </summary>
        /// <param name="userConnection"></param>
        /// <returns></returns>
        private UserDbContext OpenUserContextForConnection(SQLiteConnection userConnection, string userName, bool reusedConnection = false)
        {
            // With a reused connection, table creation, the schema upgrade and the downloads
            // migration are all skipped.
            UserDbContext result = null;
            if (null != userConnection)
            {
                result = new UserDbContext(userConnection, userName);
                if ((null != result) && !reusedConnection)
                {
                    _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext - checking the tables and updating if needed.");
                    foreach (string sql in userTablesSql)
                    {
                        result.ExecuteCommand(sql);
                    }
                    UpgradeSchema(result);
                    string tableName = "downloads";
                    // The downloads migration runs once. After the copy the old table is dropped,
                    // so this query finds nothing next time.
                    string tableSQL = result.ExecuteQuery<string>(SelectTableFromDbSchema, tableName).SingleOrDefault();
                    if (String.IsNullOrWhiteSpace(tableSQL))
                    {
                        // The table name for the downloads table changed at some point
                        tableName = "allDownloads";
                        tableSQL = result.ExecuteQuery<string>(SelectTableFromDbSchema, tableName).SingleOrDefault();
                    }
                    if (tableSQL != null)
                    {
                        try
                        {
                            string columns = TableDefinitionToColumns(tableSQL);
                            // The column list comes from the old table, so only columns it has are
                            // copied into combinedDownloads.
                            result.ExecuteCommand(string.Format("INSERT INTO combinedDownloads ({0}) SELECT {0} FROM {1};", columns, tableName));
                        }
                        catch (Exception ex)
                        {
                            if (OnDbException != null)
                                OnDbException(ex);
                            _logger.LogOnce(LogLevel.Warn, ex, "OpenUserContextForConnection - unable to ExecuteCommand(\"INSERT INTO combinedDownloads SELECT * FROM {0};\")", tableName);
                        }
                        try
                        {
                            result.ExecuteCommand(string.Format("DROP TABLE {0}", tableName));
                        }
                        catch (Exception ex)
                        {
                            if (OnDbException != null)
                                OnDbException(ex);
                            _logger.LogOnce(LogLevel.Error, ex, "OpenUserContextForConnection - unable to ExecuteCommand(\"DROP TABLE {0}\")", tableName);
                        }
                    }
                }
            }
            if (null != result)
            {
                _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext - table update done.");

                lock (_connectionCollectionsLock)
                {
                    // Counts the new context as an owner; UserDbContext.Dispose drops that use.
                    _connectionByOwner[result] = userConnection;
                }
            }
            return result;
        }

        /// <summary>
        /// Re-keys the file. On one of the three encryption errors it reopens with the old-style
        /// password and re-keys again, and a second failure propagates.
        /// </summary>
        private void ChangePasswordWithOldPasswordCheck(SQLiteConnection connection, byte[] newPassword, string name)
        {
            try
            {
                connection.ChangePassword(newPassword);
            }
            catch (SQLiteException ex)
            {
                if ((_EncryptedOrNotValidFile == ex.HResult) || (_NotADatabase == ex.HResult) || (_DiskImageIsMalformed == ex.HResult))
                {
                    connection.Close();
                    connection.SetPassword(GeneratePassword(name, true));
                    connection.Open();
                    connection.ChangePassword(newPassword); // On a second exception throw it up... (return final result)
                    _logger.BaseLogger.Info("Successfully upgraded from old password style.");
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// This method opens the user DataContext.
        /// </summary>
        private UserDbContext InternalOpenUserContext(string userName)
        {
            UserDbContext result = null;
            // Test runs without UI must not open the placeholder user left by
            // ClearTestMemoryDatabase.
            if ((null == Application.Current?.Dispatcher) && (true == userName?.StartsWith(MEMORY_DB_CLEARED_FAKE_USER))) throw (new Exception("Cannot use xtestmemorydbcleared"));
            _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext.");
            result = null;
            if (string.IsNullOrEmpty(userName))
            {
                // A blank name opens the active user only when it has a token; the UserFileName
                // setter closes any user context for a different name.
                if (!string.IsNullOrEmpty(UserAccount.Active.EncodedToken))
                {
                    userName = UserAccount.ActiveScreenname;
                    UserFileName = UserAccount.ActiveScreenname;
                }
            }
            if (!string.IsNullOrEmpty(userName))
            {
                userName = userName.NormalizeScreenname();
                if (String.IsNullOrWhiteSpace(userName)) throw new Exception("Attempt to open a user database with a blank screen name.");
                string filePath = GetFileFullUserPath(userName);
                // Windows file names are case-insensitive, so the on-disk spelling is found and
                // used as the key. Example: "User1" with "user1.sqlite" on disk opens as "user1".
                string foundInList = Directory.GetFiles(Path.GetDirectoryName(filePath), Path.GetFileName(filePath)).FirstOrDefault();
                if (foundInList != null)
                {
                    var foundName = Path.GetFileNameWithoutExtension(foundInList);
                    if (userName != foundName)
                    {
                        userName = foundName;
                        _logger.LogOnce(LogLevel.Error, "InternalOpenUserContext - DbMixedFileNameCase mixed case in the Db file name.");
                    }
                }
                SQLiteConnection connection = null;
                if (!string.IsNullOrEmpty(userName))
                {
                    // The whole open runs under the collections lock, so two callers cannot both
                    // create a connection for the same user.
                    lock (_connectionCollectionsLock)
                    {
                        _connectionByUser.TryGetValue(userName, out connection);
                        if (connection == null)
                        {
                            try
                            {
                                // When a 2common file exists but the new global database is not
                                // forced, the user's V2-keyed file is opened and re-keyed back to
                                // the V1 password, or to none.
                                if (!ShouldUseNewGlobalDb())
                                {
                                    if (HasV2Common)
                                    {
                                        result = OpenUserContextFromNewDb(userName, true, false);
                                        var userConnection = result?.Connection as SQLiteConnection;
                                        if (PasswordProtected)
                                        {
                                            userConnection?.ChangePassword(GeneratePassword(userName));
                                        }
                                        else
                                        {
                                            userConnection?.ChangePassword(string.Empty);
                                        }
                                    }
                                    else
                                        _logger.LogOnce(LogLevel.Warn, "In builds from 11.0.2709 until this build, the code would have tried to open this user: {0} database with the new encryption.", userName);
                                }

                                if (null == result)
                                {
                                    // A missing database with a backup is rebuilt from the backup
                                    // before opening.
                                    if (!File.Exists(filePath) && File.Exists(filePath + Database._backupExtension))
                                    {
                                        CopyDatabaseFile(filePath + Database._backupExtension, filePath);
                                    }
                                    _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext - trying the normal password.");
                                    connection = CreateDbConnection("Data Source={0};Version=3;", filePath);
                                    if (PasswordProtected)
                                    {
                                        connection.SetPassword(GeneratePassword(userName));
                                    }
                                    connection.Open();
                                    // Stored before the context is made, so the catch removes it
                                    // again if creating the context throws.
                                    _connectionByUser[userName] = connection;
                                    result = OpenUserContextForConnection(connection, userName);
                                }
                            }
                            catch (SQLiteException ex)
                            {
                                if (result != null)
                                    result.Dispose();
                                else
                                {
                                    if (null != connection) connection.Dispose();
                                    _connectionByUser.Remove(userName);
                                }
                                // One of the three encryption errors: the file is keyed
                                // differently from what PasswordProtected wants, so it is opened
                                // the other way and re-keyed.
                                if ((_EncryptedOrNotValidFile == ex.HResult) || (_NotADatabase == ex.HResult) || (_DiskImageIsMalformed == ex.HResult))
                                {
                                    try
                                    {
                                        connection = CreateDbConnection("Data Source={0};Version=3;", filePath);
                                        if (PasswordProtected)
                                        {
                                            _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext - encrypting the DB.");
                                            connection.Open();
                                            // Opened without a password, so a plain file can be
                                            // encrypted; the helper falls back to the old-style
                                            // password if it was keyed that way.
                                            ChangePasswordWithOldPasswordCheck(connection, GeneratePassword(userName), userName);
                                        }
                                        else
                                        {
                                            _logger.LogOnce(LogLevel.Warn, "Opening a user DataContext - un-encrypting the DB.");
                                            connection.SetPassword(GeneratePassword(userName));
                                            connection.Open();
                                            ChangePasswordWithOldPasswordCheck(connection, new byte[] { }, userName);
                                        }
                                        _connectionByUser[userName] = connection;
                                        result = OpenUserContextForConnection(connection, userName);
                                    }
                                    catch (SQLiteException exi)
                                    {
                                        if (result != null)
                                            result.Dispose();
                                        else
                                        {
                                            if (null != connection) connection.Close();
                                            _connectionByUser.Remove(userName);
                                        }
                                        // Only the three encryption errors allow recovery.
                                        // isPreTestFailed false gives a FileFailedToOpenException,
                                        // so the caller tries the header repair before archiving.
                                        throw MakeFileRecoveryException(exi.Message, exi, filePath, userName, true, false, ((_EncryptedOrNotValidFile == exi.HResult) || (_NotADatabase == exi.HResult) || (_DiskImageIsMalformed == exi.HResult)));
                                    }
                                }
                                else throw ex;
                            }
                        }
                        // A cached connection gets a new context, and the table setup runs on it
                        // again because the reused flag is left false.
                        if (result == null)
                            result = OpenUserContextForConnection(connection, userName);
                    }
                }
                // Does its writes once per user per session; CloseUser clears the record so the
                // next open tests again.
                DBIntegrityTest(userName, result, connection);
            }
            if (null != result)
                _logger.BaseLogger.Info("Database - InternalOpenUserContext - opened: {0}", userName ?? "");

            return result;
        }

        public UserDbContext OpenUserContextV1(string userName = null, bool backupBadFiles = true)
        {
            UserDbContext result = null;
            bool nestedInit = false;
            try
            {
                // When the long-lived user context already belongs to the requested user, a new
                // context shares its cached connection and skips all opening work.
                if (_userDc != null)
                {
                    // Does this context get reused or not?
                    if (!String.IsNullOrEmpty(_userDc?.UserName))
                    {
                        if (String.IsNullOrEmpty(userName) || (_userDc?.UserName == userName))
                        {
                            SQLiteConnection connection = null;
                            lock (_connectionCollectionsLock)
                            {
                                if (_connectionByUser.TryGetValue(_userDc.UserName, out connection))
                                {
                                    nestedInit = true;
                                    result = new UserDbContext(connection, userName);
                                    if (result != null)
                                    {
                                        _connectionByOwner[result] = connection;
                                    }
                                }
                            }
                            if (null != connection)
                            {
                                return result;
                            }
                        }
                    }
                }
                try
                {
                    result = InternalOpenUserContext(userName);
                }
                catch (FileFailedToOpenException ex)
                {
                    // With repair disabled the original error is rethrown unchanged.
                    if (SkipDbRepair()) throw ex.InnerException;
                    // A failed delete means a file handle is still held, so the user is closed
                    // with a GC wait and the open is tried once more.
                    bool unlocked = ((ex.InnerException as SQLiteException)?.ResultCode == SQLiteErrorCode.IoErr_Delete);
                    if (unlocked)
                    {
                        CloseDatabase(true, true);
                        result = InternalOpenUserContext(userName);
                    }
                    if (null == result)
                    {
                        bool archived = false;
                        if (ex is FailedPreTestException)
                        {
                            // A failed write test restores only from backup and never moves the
                            // file to ".bad".
                            archived = DbArchiveFile(ex.FilePath, true);
                        }
                        else
                        {
                            bool mayArchiveDb = false;
                            // DbCleanup returns true when the header was repaired. mayArchiveDb is
                            // true when the header was readable, and archiving then decides the
                            // outcome. Example: a header that matches exactly leaves mayArchiveDb
                            // true, so the file is archived when backupBadFiles allows it.
                            archived = DbCleanup(ex, out mayArchiveDb);
                            if (mayArchiveDb && backupBadFiles)
                            {
                                archived = DbArchiveFile(ex.FilePath);
                            }
                        }
                        if (archived)
                        {
                            // Retried after archiving; a second failure falls to the outer catch.
                            result = InternalOpenUserContext(userName);
                        }
                        else
                        {
                            throw ex.InnerException;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, so callers get null and never an exception.
                Metrics.Instance.TrackDiagnostic(nestedInit ? "Db_SecondaryInit_failure" : "Db_Init_failure",
                    new Dictionary<string, string> { { "c_str1", Metrics.Instance.User_ID }, { "c_int1", ex.HResult.ToString() }, { "c_str2", ex.Message } });
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, "Init Error");
            }
            return result;
        }

        public UserDbContext OpenUserContext(string inUserName = null, bool backupBadFiles = true, bool readOnly = false, bool updateOnlyIfConnectionIsNull = false, bool loadSyncRow = false)
        {
            // Cleared so the status describes only this open.
            LastUserEncryptionStatus = "";
            if (!GlobalDbClientEncryption)
            {
                LastUserEncryptionStatus = "V1";
                return OpenUserContextV1(inUserName, backupBadFiles);
            }
            return OpenUserContextV2(inUserName, backupBadFiles);
        }
        /// <summary>
        /// This method opens a user context if none is given and calls the given callback function with the context.
        /// A context that was opened here is disposed when the callback returns.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="inContext"></param>
        /// <param name="userName"></param>
        public void WithUserContext(Action<DataContext> callback, DataContext inContext = null, string userName = null)
        {
            // Opens with backupBadFiles false, so a callback-driven open never archives files.
            // Callback exceptions are logged, not rethrown.
            DataContext context = inContext ?? OpenUserContext(userName, false);
            if (null != context)
            {
                try
                {
                    callback(context);
                }
                catch (Exception ex)
                {
                    _logger.LogOnce(LogLevel.Error, ex, "WithUserContext - running callback code.");
                }
                finally
                {
                    // Only a context opened here is disposed; a passed-in context stays open.
                    if (inContext != context)
                        context.Dispose();
                }
            }
            else
            {
                _logger.LogOnce(LogLevel.Warn, "WithUserContext - OpenUserContext failed.");
            }
        }

        /// <summary>
        /// This method is an ASYNC version <see cref="WithUserContext"/>
        /// </summary>
        public async Task WithUserContextAsync(Func<DataContext, Task> callback, DataContext inContext = null, string userName = null)
        {
            DataContext context = inContext ?? OpenUserContext(userName, false);
            if (null != context)
            {
                try
                {
                    // The context stays open until the awaited task finishes.
                    await callback(context);
                }
                catch (Exception ex)
                {
                    _logger.LogOnce(LogLevel.Error, ex, "WithUserContext - running callback code.");
                }
                finally
                {
                    if (inContext != context)
                        context.Dispose();
                }
            }
            else
            {
                _logger.LogOnce(LogLevel.Warn, "WithUserContext - OpenUserContext failed.");
            }
        }
        public void WithUserContext(Action<DataContext> callback, string userName)
        { WithUserContext(callback, null, userName); }
        /// <summary>
        /// This method creates a transaction wrapper if none is given and calls the given callback function with the wrapper.
        /// A wrapper that was created here is committed and disposed when the callback returns.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="inWrapper"></param>
        /// <param name="userName"></param>
        public void WithUserWrapper(Action<SqlTransactionWrapper> callback, SqlTransactionWrapper inWrapper = null, string userName = null)
        {
            // The wrapper is committed and disposed in finally, even when the callback threw.
            SqlTransactionWrapper wrapper = inWrapper ?? new SqlTransactionWrapper(userName, true, null);
            try
            {
                callback(wrapper);
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, "WithUserContext - running callback code.");
            }
            finally
            {
                if (inWrapper != wrapper)
                {
                    wrapper.Commit(false);
                    wrapper.Dispose();
                }
            }
        }

        public void WithContext(Action<DataContext> block, DataContext inContext = null, bool isGlobal = false, bool defaultToolbar = false, bool contextOnError = false)
        {
            // Any of the three flags selects the global context; otherwise the active user's
            // context is used.
            DataContext context = inContext ?? ((isGlobal || defaultToolbar || contextOnError ? Instance.OpenGlobalContext() : Instance.OpenUserContext()));
            if (null != context)
            {
                try
                {
                    block(context);
                }
                catch (Exception ex)
                {
                    _logger.LogOnce(LogLevel.Error, ex, "WithUserContext - running callback code.");
                }
                finally
                {
                    if (inContext != context)
                        context.Dispose();
                }
            }
            else
            {
                _logger.LogOnce(LogLevel.Warn, "WithUserContext - OpenUserContext failed.");
            }
        }

        public void OpenUser()
        {
            // Opens only when no user context exists and the active user has a screenname and a
            // token; a failure is logged.
            if ((null == _userDc) && !string.IsNullOrEmpty(UserAccount.ActiveScreenname) && !string.IsNullOrEmpty(UserAccount.Active.EncodedToken))
            {
                _userDc = OpenUserContext(null, true);
                if ((null != _userDc) && (OnUserOpenOrClose != null))
                    OnUserOpenOrClose(true, _userDc);
                if (null != _userDc)
                    _logger.LogOnce(LogLevel.Warn, "Database.OpenUser() - UserContext successfully opened.");
                else
                    _logger.LogOnce(LogLevel.Warn, "Database.OpenUser() - UserContext failed to open.");
            }
        }

        /// <summary>
        /// This method deletes only the unsent mail for the current user.
        /// </summary>
        public void RemovePendingActions()
        {
            // Opens the user context if needed; the delete removes every row of emailActions and
            // does nothing without a user context.
            OpenUser();
            _userDc?.ExecuteCommand("DELETE FROM emailActions;");
        }

        /// <summary>
        /// Number of leading file bytes that DbCleanup compares and rewrites.
        /// </summary>
        const int _SQLiteHeaderLength = 92;

        List<string> _IDataRowShallowCopyExclusions = null;

        /// <summary>
        /// Results of MostlyMatches, ordered from worst to best.
        /// </summary>
        private enum MatchStates
        {
            badMatch,
            tooManyChanges,
            someChanges,
            exactMatch
        }

        /// <summary>
        /// Lower and upper ends of the .NET base-library HResult range; MakeFileRecoveryException
        /// gives no file recovery to errors inside it.
        /// </summary>
        const int _COR_E_EXCEPTION = unchecked((int)0x80131500);
        const int _COR_E_HIGHEST_BCL = unchecked((int)0x801315FF);

        /// <summary>
        /// The three HResults that every open path treats as "keyed differently or damaged",
        /// triggering re-keying or recovery.
        /// </summary>
        const int _EncryptedOrNotValidFile = unchecked((int)0x80004005);
        const int _NotADatabase = unchecked((int)0x800007FF);
        const int _DiskImageIsMalformed = unchecked((int)0x800007EF);
        /// <summary>
        /// Static: each file path gets one cleanup per process, unless ClearCleanupList runs or a
        /// header repair removes it again.
        /// </summary>
        static HashSet<string> _dbCleanupAttempted = new HashSet<string>();
        /// <summary>
        /// This method compares the header of a DB file with the header of a newly created DB and replaces the header when it is mostly matching.
        /// </summary>
        /// <param name="fileEx"></param>
        /// <param name="mayArchiveDb"></param>
        /// <param name="testHeader"></param>
        /// <returns></returns>
        bool DbCleanup(FileFailedToOpenException fileEx, out bool mayArchiveDb, bool testHeader = true)
        {
            // Nothing is tried without a path or when repair is disabled; both outputs are false.
            if ((null == fileEx) || (null == fileEx.FilePath) || SkipDbRepair())
            {
                mayArchiveDb = false;
                return false;
            }
            mayArchiveDb = false;
            // Paths containing "common." count as the global database for logging.
            bool isUsersDb = fileEx.FilePath.ToLower()?.Contains("common.") != true;
            if (_dbCleanupAttempted.Contains(fileEx.FilePath))
            {
                bool fileExists = File.Exists(fileEx.FilePath + ".bad");
                if (_logger.LogOnce(isUsersDb, LogLevel.Warn, "DBCleanup already attempted for the DB file."))
                {
                    Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", fileExists ? "archiveFileExists" : "cleanupAlreadyAttempted" } });
                    _logger.BaseLogger.Debug<string, string>("DBCleanup already attempted for the DB file: {0}{1}", fileEx?.FilePath ?? "[unknown]", fileExists ? " backup file already exists" : "");
                }
                return false;
            }
            bool success = false;
            byte[] header = new byte[_SQLiteHeaderLength];
            System.IO.FileStream inputFile = null;
            try
            {
                // Recorded before reading, so even a failed read counts as the one attempt.
                _dbCleanupAttempted.Add(fileEx.FilePath);
                inputFile = System.IO.File.Open(fileEx.FilePath, FileMode.Open);
                inputFile.Read(header, 0, _SQLiteHeaderLength);
                inputFile.Close();
                inputFile = null;
                File.Delete(fileEx.FilePath + ".tmp");
                // Archiving is allowed only once the damaged header was read.
                mayArchiveDb = true;
            }
            catch (Exception exi)
            {
                if (_logger.LogOnce(isUsersDb, LogLevel.Error, exi, "DBCleanup exception reading the DB file header: {0}", fileEx?.FilePath))
                {
                    Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", "unableToReadHeader" } });
                }
                if (null != inputFile) inputFile.Close();
            }
            if (!testHeader) return true;
            // Without a UI dispatcher no reference file is built, and the cleanup reports success.
            if (null == Application.Current?.Dispatcher) return true;
            try
            {
                try
                {
                    SQLiteConnection connection = null;
                    try
                    {
                        // Builds a new database next to the damaged one, with the same password
                        // and tables, so its header can serve as the reference.
                        connection = CreateDbConnection("Data Source={0};Version=3;", fileEx.FilePath + ".tmp");
                        if (PasswordProtected && !IsNewCommonName(fileEx.Id))
                        {
                            connection.SetPassword(GeneratePassword(fileEx.Id));
                        }
                        connection.Open();
                        DataContext context;
                        if (fileEx.IsUser)
                            context = OpenUserContextForConnection(connection, fileEx.Id);
                        else
                            context = OpenGlobalContextForConnection(connection);
                        // Only disposes, since the new context is neither _dc nor _userDc.
                        Close(context);
                        // Let the finalizers release the file before reading it.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    catch (Exception exi)
                    {
                        connection?.Dispose();
                        if (_logger.LogOnce(isUsersDb, LogLevel.Error, exi, "DBCleanup - Unable to access - File {0}", fileEx?.FilePath))
                        {
                            Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", "file inaccessible" } });
                        }
                        return false;
                    }
                    System.IO.FileStream inFile = System.IO.File.Open(fileEx.FilePath + ".tmp", FileMode.Open);
                    byte[] tmpHeader = new byte[_SQLiteHeaderLength];
                    inFile.Read(tmpHeader, 0, _SQLiteHeaderLength);
                    inFile.Close();
                    switch (MostlyMatches(header, tmpHeader))
                    {
                        // The header is not the problem; success is reported but mayArchiveDb
                        // stays true.
                        case MatchStates.exactMatch:
                            if (_logger.LogOnce(isUsersDb, LogLevel.Error, "DBCleanup - MatchStates.exactMatch - File {0} had the correct header", fileEx?.FilePath))
                            {
                                Metrics.Instance.TrackDiagnostic("DbCleanup_header", new Dictionary<string, string> { { "c_str1", fileEx?.FilePath ?? "[unknown]" }, { "c_str2", "exactMatch" } });
                            }
                            success = true;
                            break;
                        case MatchStates.someChanges:
                            // Removed from the attempted set so the same file can be cleaned
                            // again. mayArchiveDb false makes the caller retry the open instead of
                            // archiving.
                            _dbCleanupAttempted.Remove(fileEx.FilePath);
                            mayArchiveDb = false;
                            System.IO.FileStream outFile = System.IO.File.Open(fileEx.FilePath, FileMode.Open);
                            // Overwrites only the first 92 bytes of the damaged file with the
                            // reference header.
                            outFile.Write(tmpHeader, 0, _SQLiteHeaderLength);
                            outFile.Close();
                            success = true;
                            if (_logger.LogOnce(isUsersDb, LogLevel.Error, "DBCleanup - MatchStates.someChanges - Errors found in the header of file {0}.  Corrected.", fileEx?.FilePath))
                            {
                                Metrics.Instance.TrackDiagnostic("DbCleanup_header", new Dictionary<string, string> { { "c_str1", fileEx?.FilePath ?? "[unknown]" }, { "c_str2", "replaced" } });
                            }
                            break;
                        case MatchStates.tooManyChanges:
                            if (_logger.LogOnce(isUsersDb, LogLevel.Error, "DBCleanup - MatchStates.tooManyChanges - The header for file {0} is too different to correct.", fileEx?.FilePath))
                            {
                                Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", "tooManyChanges" } });
                            }
                            break;
                        case MatchStates.badMatch:
                            if (_logger.LogOnce(isUsersDb, LogLevel.Error, "DBCleanup - MatchStates.badMatch - The header for file {0} is not a match.", fileEx?.FilePath))
                            {
                                Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", "badHEaderMatch" } });
                            }
                            break;
                    }
                }
                finally
                {
                    // The reference file is always removed, whatever the comparison found.
                    System.IO.File.Delete(fileEx.FilePath + ".tmp");
                }
            }
            catch (Exception exi)
            {
                if (_logger.LogOnce(isUsersDb, LogLevel.Error, exi, "DBCleanup unexpected exception cleaning up file: {0}", fileEx?.FilePath))
                {
                    Metrics.Instance.TrackDiagnostic("DbCleanup_failure", new Dictionary<string, string> { { "c_str1", isUsersDb ? "[user db]" : "[global db]" }, { "c_str2", "unknownException" } });
                }
            }
            return success;
        }

        /// <summary>
        /// Moves a bad file aside and copies its .backup in. With a backup the file goes to
        /// ".cleanup", which is deleted once the copy works. Without one it goes to ".bad", unless
        /// fromBackupOnly is set, which returns false. Returns whether the original path is now
        /// free: with no backup the file moves away, the copy fails and the result is true, so the
        /// next open creates an empty database.
        /// </summary>
        bool DbArchiveFile(string fileName, bool fromBackupOnly = false)
        {
            if (SkipDbRepair()) return false;
            bool isUsersDb = fileName?.ToLower()?.Contains("common.") != true;
            try
            {
                string tempFile;
                if (File.Exists(fileName + _backupExtension))
                {
                    tempFile = fileName + ".cleanup";
                    try
                    {
                        if (File.Exists(tempFile))
                            File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Warn, ex, "Unable to delete file: {0}", tempFile);
                    }
                }
                else if (fromBackupOnly)
                {
                    return false;
                }
                else
                {
                    tempFile = fileName + ".bad";
                }
                // An existing ".bad" or ".cleanup" from an earlier attempt blocks the move, and
                // the file stays in place.
                if (!File.Exists(tempFile))
                {
                    File.Move(fileName, tempFile);
                    // Any running backup is ended before the .backup file is copied over the live
                    // path.
                    DatabaseBackup.Instance.EndBackup(null);
                    if (CopyDatabaseFile(fileName + _backupExtension, fileName))
                    {
                        File.Delete(tempFile);
                        return true;
                    }
                }
                else if (_logger.LogOnce(isUsersDb, LogLevel.Error, "DbArchiveFile the backup already exists: {0}", fileName))
                {
                    Metrics.Instance.TrackDiagnostic("DbArchiveFile_failure", new Dictionary<string, string> { { "c_str1", fileName }, { "c_str2", "backupAlreadyExists" } });
                }
            }
            catch (Exception ex)
            {
                if (_logger.LogOnce(isUsersDb, LogLevel.Error, ex, "DbArchiveFile exception reading the DB file header: {0}", fileName))
                {
                    Metrics.Instance.TrackDiagnostic("DbArchiveFile_failure", new Dictionary<string, string> { { "c_str1", fileName }, { "c_str2", "unknownException" } });
                }
            }
            return !File.Exists(fileName);
        }
        /// <summary>
        /// Compares the two headers byte by byte, skipping bytes 24–27. Example: 92 bytes give 88
        /// compared. All 88 matching is exactMatch, at least 22 is someChanges (×4 ≥ 88), at least
        /// 11 is tooManyChanges (×8 ≥ 88), and fewer is badMatch.
        /// </summary>
        MatchStates MostlyMatches(byte[] header1, byte[] header2)
        {
            MatchStates match = MatchStates.badMatch;
            int mMatches = 0;
            int mChanges = 0;
            int mTotal = 0;
            for (int i = 0; (i < header1.Length) && (i < header2.Length); ++i)
            {
                if ((i < 24) || (i > 27)) // These bytes count modifications bytes that always change under "normal" situations.
                {
                    if (header1[i] == header2[i])
                        ++mMatches;
                    else
                        ++mChanges;
                    ++mTotal;
                }
            }
            if (mMatches == mTotal)
                match = MatchStates.exactMatch;
            else if (mMatches * 4 >= mTotal)
                match = MatchStates.someChanges;
            else if (mMatches * 8 >= mTotal)
                match = MatchStates.tooManyChanges;

            return match;
        }
        /// <summary>
        /// This method is available to clean up the same DB file again after changing the file
        /// </summary>
        public void ClearCleanupList()
        {
            _dbCleanupAttempted.Clear();
        }

        /// <summary>
        /// This method returns whether there is a user context open.
        /// </summary> 
        public bool IsUserOpen()
        {
            return _userDc != null;
        }

        public void CloseUser(string userName = null)
        {
            // Acts only when no name is given or the name matches the open user context.
            if ((null == userName) || ((null != _userDc) && _userDc.UserName == userName))
            {
                if ((null == userName) && (null != _userDc)) userName = _userDc.UserName;
                // Clearing the record makes the next open run the integrity test again.
                _userDBIntegrityTested.Clear();
                if (OnUserOpenOrClose != null)
                    OnUserOpenOrClose(false, _userDc);
                if (!string.IsNullOrEmpty(userName))
                {
                    PrefCache.Instance.UnloadUsers(new string[] { userName });
                }
                if (null != _userDc)
                    SubmitAndClose(_userDc);
            }
        }
        /// <summary>
        /// One-shot: the next DBIntegrityTest clears it and fails on purpose.
        /// </summary>
        public bool DBIntegrityTest_ForceTestFailure { get; set; } = false;
        bool _globalDBIntegrityTested = false;
        HashSet<string> _userDBIntegrityTested = new HashSet<string>();
        object _dbIntegrityLock = new object();
        /// <summary>
        /// In-progress flags, one for the global database and one for users, that stop nested or
        /// concurrent test runs.
        /// </summary>
        bool _globalDbTestInProgress = false;
        bool _userDbTestInProgress = false;
        object _dbTestInProgressLock = new object();

        /// <summary>
        /// Closes the context and connection, runs the GC so the file is released, clears the
        /// in-progress flag and throws a recovery exception. With the default isPreTestFailed it is
        /// a FailedPreTestException, so recovery restores from backup.
        /// </summary>
        private void DBIntegrityTestExceptionHandler(Exception ex, bool isUser, string userName, DataContext context, SQLiteConnection connection)
        {
            Close(context);
            if (null != connection) connection.Dispose();
            // Let the finalizers release the file.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            lock (_dbTestInProgressLock)
            {
                if (isUser)
                    _userDbTestInProgress = false;
                else
                    _globalDbTestInProgress = false;
            }
            throw MakeFileRecoveryException(ex.Message, ex, isUser ? GetFileFullUserPath(userName) : FileFullPath, isUser ? userName : CommonFileName, isUser);
        }
        /// <summary>
        /// Checks writability once per user, or once for the global database, per session. It
        /// upserts test rows keyed by INSERT_TEST_UID: a mail and an action in a GUID-suffixed
        /// folder for users, and a pref for both. A SQLite or LINQ error is then turned into a
        /// recovery exception. A call made while a test of the same kind runs returns at once.
        /// </summary>
        public void DBIntegrityTest(string userName, DataContext context, SQLiteConnection connection)
        {
            bool isUser = !string.IsNullOrWhiteSpace(userName);
            bool dbIntegrityAlreadyTested = false;
            lock (_dbTestInProgressLock)
            {
                if (isUser)
                {
                    if (_userDbTestInProgress) return;
                    _userDbTestInProgress = true;
                }
                else
                {
                    if (_globalDbTestInProgress) return;
                    _globalDbTestInProgress = true;
                }
            }
            lock (_dbIntegrityLock)
            {
                if (isUser)
                {
                    dbIntegrityAlreadyTested = _userDBIntegrityTested.Contains(userName);
                }
                else
                {
                    dbIntegrityAlreadyTested = _globalDBIntegrityTested;
                }
                // The fresh GUID suffix changes the stored value every time, so the submit always
                // writes.
                string testPostfix = Guid.NewGuid().ToString();
                if (!dbIntegrityAlreadyTested)
                {
                    try
                    {
                        Table<Pref> prefTable;
                        Pref testPref;
                        string prefTableName;
                        if (isUser)
                        {
                            // Marked before writing, so a failing file is not tested again in the
                            // same session.
                            _userDBIntegrityTested.Add(userName);
                            Table<EmailRow> emailTable = context.GetTable<EmailRow>();
                            EmailRow existing = emailTable.Where(row => row.uid == INSERT_TEST_UID).SingleOrDefault();
                            if (null != existing)
                            {
                                existing.Folder = EmailModel.EMAIL_TEST_FOLDER + testPostfix;
                            }
                            else
                            {
                                existing = new EmailRow
                                {
                                    uid = INSERT_TEST_UID,
                                    subject = "Test Email in Orphaned Folder",
                                    senderEmail = "test@fake.com",
                                    To = "test@fake.com",
                                    Folder = EmailModel.EMAIL_TEST_FOLDER + testPostfix
                                };
                                emailTable.InsertOnSubmit(existing);
                            }
                            Table<EmailAction> emailActionTable = context.GetTable<EmailAction>();
                            EmailAction existingAction = emailActionTable.Where(row => row.uid == INSERT_TEST_UID).SingleOrDefault();
                            if (null != existingAction)
                            {
                                existingAction.Folder = EmailModel.EMAIL_TEST_FOLDER + testPostfix;
                            }
                            else
                            {
                                existingAction = new EmailAction
                                {
                                    uid = INSERT_TEST_UID,
                                    Folder = EmailModel.EMAIL_TEST_FOLDER + testPostfix
                                };
                                emailActionTable.InsertOnSubmit(existingAction);
                            }
                        }
                        else
                        {
                            _globalDBIntegrityTested = true;
                        }
                        prefTable = context.GetTable<Pref>();
                        testPref = prefTable.Where(row => row.Name == INSERT_TEST_UID).SingleOrDefault();
                        if (null != testPref)
                        {
                            testPref.Value = testPostfix;
                        }
                        else
                        {
                            testPref = new Pref(INSERT_TEST_UID, Guid.NewGuid().ToString());
                            prefTable.InsertOnSubmit(testPref);
                        }
                        _logger.LogOnce(LogLevel.Warn, "DBIntegrityTest - Committing the database test writes.");
                        // Submits directly, outside Submit's lock and conflict handling, so write
                        // errors reach the catches below.
                        context.SubmitChanges();

                        prefTableName = string.Empty;
                        try
                        {
                            if (typeof(Pref).GetCustomAttribute(typeof(TableAttribute)) is TableAttribute tableAttribute)
                                prefTableName = tableAttribute.Name;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogOnce(isUser, LogLevel.Error, ex, "Error getting table attribute from prefs table.");
                        }
                        if (string.IsNullOrWhiteSpace(prefTableName))
                        {
                            prefTableName = "prefs";
                            _logger.LogOnce(isUser, LogLevel.Warn, "Failed to get pref table name from attribute. Fall back on hard coded value.");
                        }

                        _logger.LogOnce(LogLevel.Warn, "{0} DB integrity test passed", isUser ? "User" : "Common");
                    }
                    catch (SQLiteException ex)
                    {
                        Metrics.Instance.TrackDiagnostic("Db_Init_write_pre_test_failure", new Dictionary<string, string> { { "c_int1", ex.HResult.ToString() }, { "c_str1", "SQLiteException" }, { "c_str2", ex.Message } });
                        DBIntegrityTestExceptionHandler(ex, isUser, userName, context, connection);
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions from the LINQ to SQL namespace count as database
                        // failures; others are logged and the test is treated as passed.
                        if ("System.Data.Linq" == ex.GetType().Namespace)
                        {
                            Metrics.Instance.TrackDiagnostic("Db_Init_write_pre_test_failure", new Dictionary<string, string> { { "c_int1", ex.HResult.ToString() }, { "c_str1", ex.GetType().Name }, { "c_str2", ex.Message } });
                            DBIntegrityTestExceptionHandler(ex, isUser, userName, context, connection);
                        }
                        else
                        {
                            _logger.LogOnce(isUser, LogLevel.Warn, ex, "DBIntegrityTest - a non DB exception should not happen here.");
                        }
                    }
                }
            }
            if (DBIntegrityTest_ForceTestFailure)
            {
                DBIntegrityTest_ForceTestFailure = false;
                // The forced error carries the 0x80004005 HResult, which lies outside the
                // base-library range, so it produces a FailedPreTestException like a real failure.
                DBIntegrityTestExceptionHandler(new ExternalException("Exception forced for testing.", _EncryptedOrNotValidFile), isUser, userName, context, connection);
            }
            lock (_dbTestInProgressLock)
            {
                if (isUser)
                {
                    _userDbTestInProgress = false;
                }
                else
                {
                    _globalDbTestInProgress = false;
                }
            }
        }
        #endregion
        #region Optimize
        /// <summary>
        /// Queues the user when the current optimization key is missing from the registry list; a
        /// disabled key (empty) never queues.
        /// </summary>
        public static void AddUserForOptimization(string screenname)
        {
            if (!string.IsNullOrEmpty(screenname))
            {
                string optimized = ExtensionMethods.ExtensionMethods.GetRegistryString(OptimizedUsersRegistryID, "");
                string key = GetOptimizationKey(screenname);
                if (!string.IsNullOrEmpty(key) && !optimized.Contains(key))
                    if (!_toOptomioze.Contains(screenname))
                        _toOptomioze.Add(screenname);
            }
        }
        public static bool HasUsersToOptomize() { return _toOptomioze.Any(); }

        /// <summary>
        /// Finds the optimization dialog through the window manager, hands it the action, and shows
        /// it modally on the UI thread. Returns null when no dialog is found.
        /// </summary>
        public static OptimizationInProgress ShowOptimizationUi(Action optimization = null, bool mustBlock = false)
        {
            CommandData cmdData = new CommandData("QuavaVex.Views.OptimizationInProgress");
            OptimizationInProgress dialog = WindowManager.Instance.FormByName(cmdData) as OptimizationInProgress;
            if (null != dialog)
            {
                dialog.Owner = Application.Current.MainWindow;
                if (null != optimization)
                    dialog.OptimizationAction = optimization;
                dialog.MustBlock = mustBlock;
                ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
                {
                    dialog.SetTitle(QuavaVex.Properties.Resources.OptimizationInProgressTitle);
                    dialog.SetMessage(QuavaVex.Properties.Resources.OptimizationInProgressMessage);
                    dialog.Owner = Application.Current.MainWindow;
                    dialog.ShowDialog();
                }, true);
            }
            return dialog;
        }
        /// <summary>
        /// Builds "&lt;days&gt;:&lt;name&gt;," where days since the fixed base date are rounded
        /// down to a multiple of the configured interval. Example: 1000 days with an interval of 7
        /// gives 1000 − 6 = 994, so "994:user1,". An interval of 0 or less returns empty, which
        /// disables optimization. noTimeStamp gives ":user1,".
        /// </summary>
        public static string GetOptimizationKey(string userName, bool noTimeStamp = false)
        {
            if (noTimeStamp)
                return string.Format("{0}:{1},", string.Empty, userName);
            TimeSpan diff = DateTime.Now.Subtract(new DateTime(2020, 01, 01));
            long days = diff.Days;
            if (Int64.MinValue == _reoptomize_days)
                _reoptomize_days = CyvinixConfig.Instance.GetConfigValue("daysBetweenDbOpt", 1, 0, 60);
            if (0 >= _reoptomize_days)
                return string.Empty;
            days -= days % _reoptomize_days;
            return string.Format("{0}:{1},", days, userName);
        }
        /// <summary>
        /// Removes every dated entry of the user. Example: "994:user1,1001:user2,987:user1,"
        /// becomes "1001:user2,".
        /// </summary>
        public static string RemoveOldOptimizationEntries(string entries, string userName)
        {
            Regex regex = new Regex(@"\d+:" + Regex.Escape(userName) + ",");
            return regex.Replace(entries, "");
        }
        /// <summary>
        /// Removes all emailList and emailData rows and then runs VACUUM. With showUi, a key
        /// already recorded for this period skips the run; without it, it always runs. The key is
        /// saved before the action runs. The result is true only if the action has already run
        /// successfully when the method returns.
        /// </summary>
        public static bool OptimizeUser(string userName, bool showUi = false, bool checkJwsMailMigrated = false, UserDbContext userContext = null)
        {
            bool optimized = false;
            if (AllowOptomizeUser)
            {
                string key = null;
                string optimizedUsers = ExtensionMethods.ExtensionMethods.GetRegistryString(OptimizedUsersRegistryID, "");
                key = GetOptimizationKey(userName);

                bool skipOptimize = string.IsNullOrEmpty(key) ||
                    (showUi && optimizedUsers.Contains(key));

                if (!skipOptimize)
                {
                    optimizedUsers = ExtensionMethods.ExtensionMethods.GetRegistryString(OptimizedUsersRegistryID, "");
                    optimizedUsers = RemoveOldOptimizationEntries(optimizedUsers, userName);
                    ExtensionMethods.ExtensionMethods.SetRegistryString(OptimizedUsersRegistryID, optimizedUsers + key);
                }
                if (!skipOptimize)
                {
                    Action optimization = () =>
                    {
                        Instance.WithUserContext(context =>
                        {
                            bool performOptimization = true;
                            if (checkJwsMailMigrated)
                            {
                                // A missing pref gives null, which is not 0, so the optimization
                                // is skipped.
                                long? value = context.GetTable<Pref>().SingleOrDefault(pref => pref.Name == "ConvertToJwsNeeded")?.Value as long?;
                                performOptimization = (value == 0);
                            }

                            if (performOptimization)
                            {
                                // Rows are deleted and submitted before VACUUM, so VACUUM reclaims
                                // their space.
                                Instance.Execute("DELETE FROM emailList;", context);
                                Instance.Execute("DELETE FROM emailData;", context);
                                Instance.Submit(context);
                                try
                                {
                                    context.ExecuteCommand("VACUUM;");
                                    optimized = true;
                                    _logger.LogOnce(LogLevel.Warn, "Database:OptimizeUser - VACUUM succeeded for user {0}", userName);
                                    Metrics.Instance.TrackDiagnostic("Db_OptimizeSuccess", new Dictionary<string, string> { { "c_str1", userName } });
                                }
                                catch (Exception e)
                                {
                                    _logger.LogOnce(LogLevel.Error, e, "Database:OptimizeUser - VACUUM failed for user {0}", userName);
                                    Metrics.Instance.TrackDiagnostic("Db_OptimizeFailure", new Dictionary<string, string> { { "c_str1", userName } });
                                }
                            }
                        }, userContext, userName);
                    };
                    if (showUi && null != Application.Current)
                    {
                        ShowOptimizationUi(optimization, false);
                    }
                    else
                    {
                        optimization();
                    }
                }
            }
            return optimized;
        }
        public static void Optimize(bool showUi = true, Action callback = null)
        {
            if (HasUsersToOptomize())
            {
                Action doit = () =>
                {
                    // Each queued user is optimized in turn; the callback runs after the loop, or
                    // right away when nothing is queued.
                    foreach (var user in _toOptomioze)
                    {
                        OptimizeUser(user);
                    }
                    callback?.Invoke();
                };
                if (showUi)
                {
                    ShowOptimizationUi(doit, true);
                }
                else
                {
                    doit();
                }
            }
            else
            {
                callback?.Invoke();
            }
        }

        #endregion
        #region Setup
        /// <summary>
        /// Runs against the given context or the global one. Sets the page cache, switches to
        /// TRUNCATE journaling and adds any columns missing from each table. For users, when
        /// trimmedSourceUrl is newly added, every download row is recomputed. For the global
        /// database, idp values stored in the xbackuptimestamp column are swapped back.
        /// </summary>
        public void UpgradeSchema(DataContext context = null, bool tableMustExist = true)
        {
            if (null == context) context = _dc;
            bool isUserContext = context is UserDbContext;
            if (null != context)
            {
                // A negative cache_size is in KiB, so about 16,000 × 1024 bytes, roughly 15.6 MiB.
                context.ExecuteCommand("PRAGMA cache_size = -16000;");
                ConvertToJournaling(context);
                // These tables contain data that needs upgraded when the table definition is changed.
                foreach (var sql in (isUserContext ? userTablesSql : globalTablesSql))
                {
                    var updated = UpgradeTable(sql, context, tableMustExist);
                    if (isUserContext && updated.Contains("trimmedSourceUrl"))
                    {
                        foreach (var item in context.GetTable<Models.FileDownloads.CombinedDownload>())
                        {
                            item.UpdateTrimmedSourceUrl();
                        }
                        Submit(context);
                    }
                }
                if (!isUserContext)
                {
                    try
                    {
                        // Only a users table that still has the xbackuptimestamp column gets the
                        // swap.
                        if (context.ExecuteQuery<string>(SelectTableFromDbSchema, "users").SingleOrDefault().ToLower().Contains("xbackuptimestamp"))
                        {
                            Instance.Execute("UPDATE users SET xbackuptimestamp = idp, idp = xbackuptimestamp WHERE (idp <> 'Lanravex' AND idp <> 'Oath' AND idp <> 'Yahoo' AND idp IS NOT null) AND (xbackuptimestamp = 'Lanravex' OR xbackuptimestamp = 'Oath' OR xbackuptimestamp = 'Yahoo' OR xbackuptimestamp IS null);", context); // Swap back the identity provider values that were stored in the wrong column.
                            context.SubmitChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(isUserContext, LogLevel.Error, ex, (string)null);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the global database with recovery, then the user. A second thread that arrives
        /// while initialization runs returns at once without waiting; IsInitLocked lets callers
        /// detect that. Only the first open creates the global connection; OpenUser runs on every
        /// call.
        /// </summary>
        public void Init(bool backupBadFiles = true)
        {
            if (!_isDbInitializing) // This handles the case that an error message displays while handling an database open error.
            {
                lock (_dbInitThreadLock)
                {
                    _isDbInitializing = true;
                    if (null == _dbConnection)
                    {
                        Directory.CreateDirectory(Folder);
                        try
                        {
                            try
                            {
                                OpenGlobalConnection();
                            }
                            catch (FileFailedToOpenException e)
                            {
                                // Same recovery as the user path: backup-only restore after a
                                // failed write test, otherwise header repair, then archiving.
                                if (SkipDbRepair()) throw e.InnerException;
                                bool archived = false;
                                if (e is FailedPreTestException)
                                {
                                    archived = DbArchiveFile(e.FilePath, true);
                                }
                                else
                                {
                                    bool mayArchiveDb = false;
                                    archived = DbCleanup(e, out mayArchiveDb);
                                    if (mayArchiveDb && backupBadFiles)
                                    {
                                        archived = DbArchiveFile(e.FilePath);
                                    }

                                }
                                if (archived)
                                {
                                    OpenGlobalConnection();
                                }
                                else
                                {
                                    throw e.InnerException;
                                }
                            }
                            catch (System.Security.Cryptography.CryptographicException cex)
                            {
                                // On the flagged Windows builds the process helper is asked to
                                // shut down multiple running processes, and is told whether repair
                                // is allowed.
                                if (ProblematicWindowsVersion) ProcessSupport.ShutdownMultipleCyvinixProcesses(!SkipDbRepair());
                                lock (_dbConnectionLocker)
                                {
                                    if (null != _dbConnection)
                                    {
                                        _dbConnection.Close();
                                        _dbConnection = null;
                                    }
                                }
                                // The cached protected password is dropped so the next open reads
                                // the .dat file again.
                                FlushEncryptedPwByUser(this.CommonFileName);
                                if (OnDbException != null)
                                    OnDbException(cex);
                                if (_logger.LogOnce(LogLevel.Error, cex, "Global DB Init Error - CryptographicException in the .dat file"))
                                    Metrics.Instance.TrackDiagnostic("Db_Init_failure_in_dat", new Dictionary<string, string> { { "c_int1", cex.HResult.ToString() }, { "c_str2", cex.Message } });
                                _logger.LogOnce(LogLevel.Warn, "Database.Init - The restart of a bad backup file should be skipped if ProblematicWindowsVersion: {0}  is true.", ProblematicWindowsVersion);
                                if (!ProblematicWindowsVersion)
                                {
                                    // This moves the .dat file aside as .dat.bad, moves the backup file to the .sqlite name
                                    // and opens the global DB again.
                                    string filePath = System.IO.Path.Combine(Folder, "." + CommonFileName + ".dat");
                                    string oldPath = filePath + ".bad";
                                    File.Delete(oldPath);
                                    File.Move(filePath, oldPath);

                                    filePath = System.IO.Path.Combine(Folder, CommonFileName);
                                    oldPath = filePath + _backupExtension;
                                    if (File.Exists(oldPath))
                                    {
                                        File.Delete(filePath);
                                        File.Move(oldPath, filePath);
                                    }
                                    // Opens the database restored from the backup with a new
                                    // .dat-generated password; a failure here goes to the general
                                    // catch below.
                                    OpenGlobalConnection();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Metrics.Instance.TrackDiagnostic("Db_Init_failure", new Dictionary<string, string> { { "c_int1", e.HResult.ToString() }, { "c_str2", e.Message } });
                            if (OnDbException != null)
                                OnDbException(e);
                            _logger.LogOnce(LogLevel.Error, e, "Global DB Init Error");
                        }
                        // Runs even after a failed open; it does nothing while _dc is null.
                        UpgradeSchema();
                    }
                    OpenUser();
                    _isDbInitializing = false;
                }
            }
        }

        /// <summary>
        /// True while an Init is running on any thread.
        /// </summary>
        public bool IsInitLocked() { return _isDbInitializing || Monitor.IsEntered(_dbInitThreadLock); }

        bool _isDbInitializing = false;
        object _dbInitThreadLock = new object();
        #endregion
        /// <summary>
        /// {0} becomes a query parameter in ExecuteQuery, so the table name is never spliced into
        /// the SQL.
        /// </summary>
        public const string SelectTableFromDbSchema =
            @"select sql from sqlite_master where name = {0};";

        #region Local Formats

        /// <summary>
        /// Maps a row of the prefs table. Value is declared as SQL_VARIANT and typed object, so its
        /// CLR type depends on what was stored; integers come back as long.
        /// </summary>
        [Table(Name = "prefs")]
        public class Pref
        {
            [Column(IsPrimaryKey = true, Name = "name")]
            public string Name { get; set; }
            [Column(Name = "value", DbType = "SQL_VARIANT")]
            public object Value { get; set; }
            public Pref() { Value = null; }
            public Pref(string name, object value = null)
            {
                Name = name;
                Value = value;
            }
        }

        public delegate void ExceptionHandlingDelegate(Exception e);

        /// <summary>
        /// opened is true after a user context opens and false just before it closes.
        /// </summary>
        public delegate void UserContextChangingCallback(bool opened, DataContext context);

        /// <summary>
        /// Rows that know how to find their stored copy. InsertOrReplace uses FindRowToUpdate and
        /// records the owning context in DbContext.
        /// </summary>
        public interface IDataRow : IDisposable
        {
            DataContext DbContext { get; set; }
            IDataRow FindRowToUpdate(ITable lookupTable);
        }

        /// <summary>
        /// Bit flags that TestableRestoreFromDecryptionErrors combines with OR.
        /// </summary>
        public enum RestoreFromDecryptionStatus
        {
            unknown = 0,
            noDatFilesFound = 1,
            nothingRestorred = 2,
            badFilesResored = 8,
            backedUpRetored = 16,
            everyDatRestored = 32,
            stoppedByError = 64,
        }
        #endregion

        #region Connection Tracking
        /// <summary>
        /// Context over the global connection. Disposing it closes that connection and clears
        /// Database._dbConnection when it is the shared one, so the next Init opens a new one. It
        /// takes the collections lock before _dbConnectionLocker.
        /// </summary>
        public class GlobalDbContext : DataContext
        {
            bool _disposed = false;
            SQLiteConnection _connection = null;

            public GlobalDbContext(SQLiteConnection connection) :
                base(connection)
            {
                lock (Database._connectionCollectionsLock)
                {
                    _connection = connection;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    try
                    {
                        _disposed = true;
                        if (disposing && (null != _connection))
                        {
                            lock (Database._connectionCollectionsLock)
                            {
                                lock (Database.Instance._dbConnectionLocker)
                                {
                                    try
                                    {
                                        _connection.Close();
                                    }
                                    catch (ObjectDisposedException ex)
                                    {
                                        _logger.LogOnce(LogLevel.Warn, ex, "GlobalDbContext:Dispose - trying to close a _connection that has been disposed.");
                                    }
                                    if (_connection == Database.Instance._dbConnection) Database.Instance._dbConnection = null;
                                    _connection = null;
                                }
                            }
                        }
                    }
                    finally { base.Dispose(disposing); }
                }
            }
        }
        /// <summary>
        /// Context over a user connection. A null or empty name means the active user. Disposing it
        /// drops its use of the connection, so the last owner to dispose closes it.
        /// </summary>
        public class UserDbContext : DataContext
        {
            bool _disposed = false;

            public UserDbContext(SQLiteConnection connection, string userName) :
                base(connection)
            {
                UserName = userName;
                if (String.IsNullOrEmpty(userName)) UserName = UserAccount.ActiveScreenname;
            }
            public string UserName { get; set; }
            protected override void Dispose(bool disposing)
            {
                try
                {
                    if (!_disposed)
                    {
                        _disposed = true;
                        if (disposing)
                        {
                            Database.DropAUseOfAConnection(this);
                        }
                    }
                }
                finally { base.Dispose(disposing); }
            }
        }


        /// <summary>
        /// This method opens the global database connection and context.
        /// </summary>
        /// <returns></returns>
        DataContext OpenGlobalConnection()
        {
            // Handles three file cases. If the common file is missing, it is copied from the
            // un-prefixed V1 file, from its own backup, or from the V1 backup. It then opens with
            // the V1 password when protected, creates the tables, runs the schema upgrade and
            // integrity test on first open, and converts a V1 copy to unencrypted. On one of the
            // three encryption errors it re-keys and retries; anything else removes a copy it made
            // and rethrows.
            bool didArchiveDBinFileSystemUserFolder = false;
            bool isFirstOpen = _dc == null;
            try
            {
                if (_dbConnection == null)
                {
                    // Removes one leading "2", for example "2common.sqlite" becomes
                    // "common.sqlite"; an unprefixed name stays the same.
                    string normalizedCommonFileName = System.Text.RegularExpressions.Regex.Replace(CommonFileName, @"^2", "");
                    string filePathWithoutNewExtension = GetFileFullUserPath(normalizedCommonFileName);
                    // The assignment goes through the setter, which only logs; later reads return
                    // the field.
                    GlobalDbClientEncryption = CommonFileName != normalizedCommonFileName;
                    if (!System.IO.File.Exists(FileFullPath))
                    {
                        if (GlobalDbClientEncryption && File.Exists(filePathWithoutNewExtension))
                        {
                            CopyDatabaseFile(filePathWithoutNewExtension, FileFullPath);
                            // The flag marks a file copied from the V1 name, which is decrypted
                            // and converted after opening.
                            didArchiveDBinFileSystemUserFolder = true;
                        }
                        else if (File.Exists(FileFullPath + _backupExtension))
                        {
                            CopyDatabaseFile(FileFullPath + _backupExtension, FileFullPath);
                        }
                        else if (GlobalDbClientEncryption && File.Exists(filePathWithoutNewExtension + _backupExtension))
                        {
                            CopyDatabaseFile(filePathWithoutNewExtension + _backupExtension, FileFullPath);
                            didArchiveDBinFileSystemUserFolder = true;
                        }
                    }
                    var connection = CreateDbConnection("Data Source={0};Version=3;", FileFullPath);

                    if (PasswordProtected)
                    {
                        // The V1 password is set only for V1 files; a V2 common file opens without
                        // one here.
                        if (didArchiveDBinFileSystemUserFolder || !GlobalDbClientEncryption)
                        {
                            SaferSetPassword(connection, normalizedCommonFileName);
                        }
                    }
                    connection.Open();
                    // Checks the state instead of assuming Open succeeded; an unopened connection
                    // becomes a recovery exception.
                    if (connection.State == ConnectionState.Open)
                    {
                        lock (_dbConnectionLocker)
                        {
                            _dbConnection = connection;
                        }
                    }
                    else
                    {
                        _logger.LogOnce(LogLevel.Warn, "Unable to open connection to DB: {0}", FileFullPath);
                        throw MakeFileRecoveryException("Unable to open connection to DB", null, FileFullPath, CommonFileName, false, false);
                    }
                }
                if (_dc == null)
                {
                    lock (_connectionCollectionsLock)
                    lock (_dbConnectionLocker)
                    {
                        _dc = OpenGlobalContextForConnection(_dbConnection);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                // A V2 file that was not just copied is rethrown without trying the re-key paths.
                if (GlobalDbClientEncryption && !didArchiveDBinFileSystemUserFolder)
                {
                    _logger.LogOnce(LogLevel.Warn, ex, "Unable to open unencrypted DB: {0}", FileFullPath);
                    throw ex;
                }
                if ((_EncryptedOrNotValidFile == ex.HResult) || (_NotADatabase == ex.HResult) || (_DiskImageIsMalformed == ex.HResult))
                {
                    try
                    {
                        lock (_connectionCollectionsLock)
                        lock (_dbConnectionLocker)
                        {
                            if (null != _dbConnection)
                            {
                                try { _dbConnection.Close(); }
                                catch (Exception) { }
                                _dbConnection = null;
                            }
                            _dbConnection = CreateDbConnection("Data Source={0};Version=3;", FileFullPath);
                            if (PasswordProtected)
                            {
                                _dbConnection.Open();
                                // Opened without a password first; a copied V1 file is then
                                // re-keyed to its V1 password, falling back to the old-style
                                // password.
                                if (didArchiveDBinFileSystemUserFolder && !IsNewCommonName(CommonFileName))
                                {
                                    ChangePasswordWithOldPasswordCheck(_dbConnection, GeneratePassword(CommonFileName, false), CommonFileName);
                                }
                            }
                            else
                            {
                                // Opened with the V1 password and re-keyed to none, matching
                                // protection being off.
                                SaferSetPassword(_dbConnection, CommonFileName);
                                _dbConnection.Open();
                                ChangePasswordWithOldPasswordCheck(_dbConnection, new byte[] { }, CommonFileName);
                            }
                            _dc = OpenGlobalContextForConnection(_dbConnection);
                        }
                    }
                    catch (SQLiteException exi)
                    {
                        if (didArchiveDBinFileSystemUserFolder)
                        {
                            // The copied file is removed so the next start copies it again instead
                            // of using a broken copy.
                            try
                            {
                                File.Delete(FileFullPath);
                            }
                            catch (Exception exd)
                            {
                                _logger.LogOnce(LogLevel.Error, exi, (string)null);
                                _logger.LogOnce(LogLevel.Error, exd, "Unable to delete newly created file: {0}", FileFullPath);
                            }
                        }
                        if ((_EncryptedOrNotValidFile == exi.HResult) || (_NotADatabase == exi.HResult) || (_DiskImageIsMalformed == exi.HResult))
                        {
                            lock (_dbConnectionLocker)
                            {
                                if (null != _dbConnection)
                                {
                                    _dbConnection.Close();
                                    _dbConnection = null;
                                }
                            }
                            throw MakeFileRecoveryException(exi.Message, exi, FileFullPath, CommonFileName, false, false, true);
                        }
                        else throw exi;
                    }
                }
                else
                {
                    // Cleanup this database file after the normal recovery methods were attempted.
                    if (didArchiveDBinFileSystemUserFolder)
                    {
                        try
                        {
                            File.Delete(FileFullPath);
                        }
                        catch (Exception exi)
                        {
                            _logger.LogOnce(LogLevel.Error, ex, (string)null);
                            _logger.LogOnce(LogLevel.Error, exi, "Unable to delete newly created file: {0}", FileFullPath);
                        }
                    }
                    throw ex;
                }
            }
            // Only the first open upgrades the schema and runs the write test.
            if (isFirstOpen)
            {
                UpgradeSchema(tableMustExist: true);
                lock (_dbConnectionLocker)
                {
                    DBIntegrityTest(null, _dc, _dbConnection);
                }
            }
            if (didArchiveDBinFileSystemUserFolder)
            {
                lock (_dbConnectionLocker)
                {
                    // A database copied from V1 is stored unencrypted from now on; each users row
                    // is passed through Encrypt and the URL history is cleared.
                    _dbConnection.ChangePassword(string.Empty);
                }
                foreach (var user in _dc.GetTable<UserAccount>())
                {
                    user.Encrypt();
                }
                _dc.ExecuteCommand("DELETE FROM history;");

                Submit(_dc, false, false);
            }
            return _dc;
        }

        /// <summary>
        /// Protection is on unless the "-UNENCRYPTED-" feature flag is present, read once at type
        /// initialization.
        /// </summary>
        static bool _paswordProtected = !FeatureFlags.Instance.HasFeatureFlag("-UNENCRYPTED-");
        /// <summary>
        /// Read once at type initialization; AppShouldUseFileDatabase uses it to choose file or
        /// memory databases.
        /// </summary>
        static bool _appHasMutex = App.CheckMutex();

        /// <summary>
        /// One connection per user key, plus "name_backup" keys for backups.
        /// </summary>
        static private Dictionary<string, SQLiteConnection> _connectionByUser = new Dictionary<string, SQLiteConnection>();
        /// <summary>
        /// Maps each context or holder to its connection; the number of owners per connection
        /// decides when DropAUseOfAConnection disposes it.
        /// </summary>
        static private Dictionary<IDisposable, SQLiteConnection> _connectionByOwner = new Dictionary<IDisposable, SQLiteConnection>();

        private static LimitedLogger _logger = new LimitedLogger("Database");
        /// <summary>
        /// V1 cache of DPAPI-protected password bytes by name; FlushEncryptedPwByUser clears it.
        /// </summary>
        private static Dictionary<string, byte[]> _encryptedPwdByUser = new Dictionary<string, byte[]>();
        #endregion
        #region Import/Export
        /// <summary>
        /// Opens an import file as a global database, with the password when protection is on, then
        /// upgrades it and runs the write test. The write test shares the global tested flag, so
        /// after the main database was tested the import is not written to. SQLite errors are
        /// logged and whatever context exists is returned.
        /// </summary>
        public DataContext OpenGlobalImportConnection(string importFileName, string password, out SQLiteConnection connection)
        {
            GlobalDbContext dc = null;
            connection = null;
            try
            {
                connection = CreateDbConnection("Data Source={0};Version=3;", importFileName);
                if (PasswordProtected)
                {
                    connection.SetPassword(password);
                }
                connection.Open();
                dc = OpenGlobalContextForConnection(connection);
                UpgradeSchema(dc);
                DBIntegrityTest(null, dc, connection);

            }
            catch (SQLiteException e) { _logger.LogOnce(LogLevel.Error, e, "OpenGlobalImportConnection failed."); }

            return dc;
        }
        #endregion
        #region Rows and Queries
        /// <summary>
        /// IDataRow objects are upserted and their own context is returned; others are queued with
        /// InsertOnSubmit on the table of their runtime type. Nothing is saved until Submit.
        /// </summary>
        public DataContext InsertNew(object obj, DataContext context)
        {
            Init();
            if (obj is IDataRow)
            {
                InsertOrReplace(obj as IDataRow, context);
                return (obj as IDataRow).DbContext;
            }
            try
            {
                Type type = obj.GetType();
                context.GetTable(type).InsertOnSubmit(obj);
                _logger.BaseLogger.Info(string.Format("InsertNew successful for type: {0}", type.Name));
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, "InsertNew Error");
            }
            return context;
        }

        private IDataRow FindRowInDatabase(IDataRow row, ref DataContext context, out ITable table)
        {
            Init();
            table = null;
            try
            {
                Type type = row.GetType();
                // The row's own context wins over the one passed in, and the ref parameter hands
                // that choice back to the caller.
                if (null != row.DbContext) context = row.DbContext;
                table = context.GetTable(type);
                return row.FindRowToUpdate(table);
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Warn, ex, "Database.FindRowInDatabase Error");
            }
            return null;
        }

        /// <summary>
        /// If a different stored instance exists, its properties are overwritten from the row,
        /// except DbContext and Attachments, and that instance is returned. Callers must use the
        /// return value. An absent row is queued for insert. If the table lookup failed, the row is
        /// returned unchanged.
        /// </summary>
        public IDataRow InsertOrReplace(IDataRow row, DataContext context)
        {
            ITable table;
            IDataRow existing = FindRowInDatabase(row, ref context, out table);
            if (null != table)
            {
                if (null != existing)
                {
                    if (existing != row)
                    {
                        existing.ShallowCopyProperties(row, _IDataRowShallowCopyExclusions);
                        existing.DbContext = context;
                        return existing;
                    }
                }
                else
                {
                    try
                    {
                        table.InsertOnSubmit(row);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogOnce(LogLevel.Warn, ex, (string)null);
                    }
                }
                row.DbContext = context;
            }
            return row;
        }

        public IDataRow InsertOrReplace<T>(T row, DataContext context) where T : IDataRow => InsertOrReplace((IDataRow)row, context);

        public IDataRow GetRowToModify(IDataRow row, DataContext context, bool mayBeNew = true)
        {
            ITable table;
            IDataRow existing = FindRowInDatabase(row, ref context, out table);
            // A found instance other than the row itself is the one to edit; with mayBeNew false
            // and nothing found, the result is null.
            if ((null != existing) && (existing != row))
            {
                existing.DbContext = context;
                return existing;
            }
            if (mayBeNew)
            {
                row.DbContext = context;
                return row;
            }
            return null;
        }

        public List<JwsMessageData> GetAllEmailDataCopy()
        {
            using (var context = OpenUserContext())
            {
                // ToList loads the rows before the context is disposed; a failed table lookup
                // yields an empty list.
                return GetTable<JwsMessageData>(context)?.ToList() ?? new List<JwsMessageData>();
            }
        }

        public Table<TEntity> GetTable<TEntity>(DataContext context) where TEntity : class
        {
            Init();
            try
            {
                return context.GetTable<TEntity>();
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, "GetTable Error");
            }
            // Null tells the caller the table could not be reached.
            return null;
        }

        public IEnumerable<TResult> Query<TResult>(string query, DataContext context)
        {
            Init();
            try
            {
                return context.ExecuteQuery<TResult>(query);
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Warn, ex, "Query Error");
                Metrics.Instance.TrackDiagnostic("DbQuery_failure");
            }
            // An empty list on failure lets callers enumerate without a null check.
            return new List<TResult>();
        }

        /// <summary>
        /// An iterator: nothing runs until it is enumerated, and the command and reader stay open
        /// until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<object[]> Query(string query, DataContext context)
        {
            using (DbCommand cmd = context.Connection.CreateCommand())
            {
                cmd.CommandText = query;
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        object[] values = new object[rdr.FieldCount];
                        rdr.GetValues(values);
                        yield return values;
                    }
                }
            }
        }

        public IEnumerable<object[]> Query(string paramateriedStatement, DataContext context, string nameBase, params object[] values)
        {
            using (DbCommand cmd = context.Connection.CreateCommand())
            {
                cmd.CommandText = paramateriedStatement;
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named nameBase plus the index, for example "@p0" and "@p1",
                    // so the statement must use those names.
                    cmd.Parameters.Add(new SQLiteParameter(nameBase + i.ToString(), values[i]));
                }
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        object[] row = new object[rdr.FieldCount];
                        rdr.GetValues(row);
                        yield return row;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there are no rows and also when there is more than one, because
        /// SingleOrDefault throws and the catch returns the default.
        /// </summary>
        public TResult QuerySingleValue<TResult>(string query, DataContext context) where TResult : class
        {
            try
            {
                IEnumerable<TResult> results = this.Query<TResult>(query, context);
                return results?.SingleOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, "QuerySingleValue Error");
                Metrics.Instance.TrackDiagnostic("DbQuerySingleValue_failure");
            }
            return default(TResult);
        }

        public object QuerySingleValue(SQLiteCommand cmd, string paramateriedStatement, string nameBase, params object[] values)
        {
            object result = null;
            try
            {
                // Locking the connection keeps two callers from sharing a reused command at once.
                lock (cmd.Connection)
                {
                    FillInCommand(cmd, paramateriedStatement, nameBase, values);
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            object[] row = new object[rdr.FieldCount];
                            rdr.GetValues(row);
                            if (1 <= rdr.FieldCount)
                            {
                                // Only the first column of the first row is returned.
                                result = row[0];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, "QuerySingleValue Error");
                Metrics.Instance.TrackDiagnostic("DbQuerySingleValue_failure");
            }
            return result;
        }

        public object QuerySingleValue(bool IsGlobal, string paramateriedStatement, string nameBase, params object[] values)
        {
            // The command comes from the global or the active user's connection. A null command
            // ends in the inner method's catch and gives null.
            lock (_connectionCollectionsLock)
            {
                using (SQLiteCommand cmd = GetCommandForAppropriateContext(IsGlobal))
                    return QuerySingleValue(cmd, paramateriedStatement, nameBase, values);
            }
        }

        public object QuerySingleValue(SqlTransactionWrapper sqlWrapper, string paramateriedStatement, string nameBase = null, params object[] values)
        {
            return QuerySingleValue(sqlWrapper.Command, paramateriedStatement, nameBase, values);
        }

        public IEnumerable<TResult> QueryTable<TResult>(string query, DataContext context) where TResult : class
        {
            Init();
            try
            {
                return context.ExecuteQuery<TResult>(query);
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, "QueryTable Error");
                Metrics.Instance.TrackDiagnostic("DbQueryTable_failure");
            }
            // An empty list on failure; callers cannot tell it from an empty result.
            return new List<TResult>();
        }

        public IEnumerable<TResult> QueryTable<TResult>(Expression<Func<TResult, bool>> predicate, DataContext context) where TResult : class
        {
            Init();
            try
            {
                // The Where is deferred, so errors raised during later enumeration are not caught
                // here.
                return context.GetTable<TResult>().Where(predicate);
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, "QueryTable Error");
                Metrics.Instance.TrackDiagnostic("DbQueryTable_failure");
            }
            return new List<TResult>();
        }

        public static bool IsShort(object obj)
        {
            // int counts as short here, so 5 gives true; uint goes to IsBigInt.
            return obj is sbyte || obj is byte || obj is short || obj is ushort || obj is int;
        }

        public static bool IsBigInt(object obj)
        {
            return obj is uint || obj is long || obj is ulong;
        }

        public static bool IsFloat(object obj)
        {
            return obj is float || obj is double;
        }

        public static bool IsDecimal(object obj)
        {
            return obj is decimal;
        }

        public static bool IsByteArray(object obj)
        {
            return obj is byte[];
        }

        /// <summary>
        /// Runs the command only on a connected context; every error is logged and tracked, never
        /// rethrown.
        /// </summary>
        private void ExecuteNonQueryCmd(DataContext context, DbCommand cmd)
        {
            try
            {
                if ((null != context) && context.DataContextConnected())
                    cmd.ExecuteNonQuery();
                else
                    throw new Exception("ExecuteNonQueryCmd - context is not connected to execute.");
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, (string)null);
                Metrics.Instance.TrackDiagnostic("DbExecuteNonQueryCmd_failure", new Dictionary<string, string> { { "c_str1", ex.Message } });
            }
        }

        public Database Execute(string paramateriedStatement, string[] parameterNames, object[] values, DataContext context)
        {
            using (DbCommand cmd = context.Connection.CreateCommand())
            {
                cmd.CommandText = paramateriedStatement;
                // parameterNames and values are read by the same index, so values must be at least
                // as long.
                for (int i = 0; i < parameterNames.Length; i++)
                {
                    object value = values[i];
                    string parameterName = parameterNames[i];
                    if (!parameterName.StartsWith("@"))
                    {
                        _logger.BaseLogger.Info("Execute: parameterName: {0}  Adding the missing '@' prefix.", parameterName);
                        parameterName = "@" + parameterName;
                    }
                    cmd.Parameters.Add(new SQLiteParameter(parameterName, value));
                }
                ExecuteNonQueryCmd(context, cmd);
            }
            return this;
        }

        public Database Execute(string paramateriedStatement, object mapped, string[] parameterKeys, List<PropertyInfo> mappedProperties, DataContext context)
        {
            object[] values = new object[parameterKeys.Length];
            _logger.BaseLogger.Info("Execute: paramateriedStatement: {0}", paramateriedStatement);
            for (int i = 0; i < parameterKeys.Length; i++)
            {
                // Property values are read by reflection in the order of parameterKeys, so the two
                // lists must line up.
                values[i] = mappedProperties[i].GetValue(mapped);
            }
            return Execute(paramateriedStatement, parameterKeys, values, context);
        }

        private void FillInCommand(DbCommand cmd, string paramateriedStatement, string nameBase, params object[] values)
        {
            cmd.CommandText = paramateriedStatement;
            // Clearing makes a reused command carry only this call's parameters.
            cmd.Parameters.Clear();
            _logger.BaseLogger.Info("FillInCommand: paramateriedStatement: {0}", paramateriedStatement);
            for (int i = 0; i < values.Length; i++)
            {
                string parameterName = (nameBase.StartsWith("@") ? "" : "@") + nameBase + i.ToString();
                // LINQ Binary values are passed as byte arrays typed as binary.
                if (values[i] is Binary)
                {
                    _logger.BaseLogger.Info<string, string>("FillInCommand: BaseName: {0}  ParameterName: {1}  [Binary Value]", nameBase, parameterName);
                    SQLiteParameter parameter = new SQLiteParameter(parameterName, DbType.Binary);
                    parameter.Value = (values[i] as Binary).ToArray();
                    cmd.Parameters.Add(parameter);
                }
                else
                {
                    _logger.BaseLogger.Info<string, string>("FillInCommand: BaseName: {0}  ParameterName: {1}", nameBase, parameterName);
                    cmd.Parameters.Add(new SQLiteParameter(parameterName, values[i]));
                }
            }
        }

        public Database ExecuteWithReusedCommand(DbCommand inCmd, string paramateriedStatement, DataContext context, string nameBase, params object[] values)
        {
            DbCommand cmd = inCmd;
            // A command created here is disposed after use; a passed-in one is left to its owner.
            if (null == inCmd)
                cmd = context.Connection.CreateCommand();
            FillInCommand(cmd, paramateriedStatement, nameBase, values);
            ExecuteNonQueryCmd(context, cmd);
            if (null == inCmd)
                cmd.Dispose();
            return this;
        }

        public Database ExecuteWithTransactionWrapper(SqlTransactionWrapper wrapper, string paramateriedStatement, params object[] values)
        {
            try
            {
                // ExecuteCommand turns {0}, {1} and so on into parameters taken from values.
                if (null != wrapper.Context)
                    wrapper.Context.ExecuteCommand(paramateriedStatement, values);
                else
                    throw new Exception("ExecuteWithReusedCommand - The SqlTransactionWrapper has no command object.");
            }
            catch (Exception ex)
            {
                _logger.LogOnce(LogLevel.Error, ex, (string)null);
                Metrics.Instance.TrackDiagnostic("DbExecuteWithReusedCommand_failure");
            }
            return this;
        }

        public Database Execute(string paramateriedStatement, DataContext context, string nameBase, params object[] values)
        {
            using (DbCommand cmd = context.Connection.CreateCommand())
            {
                ExecuteWithReusedCommand(cmd, paramateriedStatement, context, nameBase, values);
            }
            return this;
        }

        public Database Execute(string exec, DataContext context)
        {
            Init();
            try
            {
                // Fails, with the error logged and reported, when the context is missing or not
                // connected.
                if ((null != context) && context.DataContextConnected())
                    context.ExecuteCommand(exec);
                else
                    throw new Exception("Database.Execute - There is no open context.");
            }
            catch (Exception ex)
            {
                if (OnDbException != null)
                    OnDbException(ex);
                _logger.LogOnce(LogLevel.Error, ex, string.Format("While executing: {0}", exec));
                Metrics.Instance.TrackDiagnostic("DbExecute_failure");
            }
            return this;
        }
        #endregion
        #region Utility
        public void ConvertToJournaling(DataContext context)
        {
            try
            {
                // If switching the journal mode fails, a VACUUM is run and the switch tried again;
                // a second failure propagates.
                context.ExecuteCommand("PRAGMA journal_mode=TRUNCATE;");
            }
            catch (Exception e)
            {
                Metrics.Instance.TrackDiagnostic("Db_ConvertToJournaling_failure", new Dictionary<string, string> { { "c_str1", "Unable to directly convert to journal_mode=TRUNCATE, trying a VACUUM first." }, { "c_str2", e.Message } });
                context.ExecuteCommand("VACUUM;");
                context.ExecuteCommand("PRAGMA journal_mode=TRUNCATE;");
            }
        }

        /// <summary>
        /// Adds the columns from a CREATE TABLE text that the stored table lacks, and returns their
        /// names. Example: a users table stored without generatedId gets "ALTER TABLE users ADD
        /// COLUMN generatedId TEXT DEFAULT ''" and returns ["generatedId"]. The presence check is a
        /// substring test on the stored CREATE text.
        /// </summary>
        public List<string> UpgradeTable(string tableSql, DataContext context, bool tablesMustExist = true)
        {
            List<string> added = new List<string>();
            Match tableMatch = _findTable.Match(tableSql);
            Match columnsMatch = _findColumns.Match(tableSql);
            if (tableMatch.Success && columnsMatch.Success)
            {
                string table = tableMatch.Groups[1].Value;
                string[] columns = columnsMatch.Groups[1].Value.Split(new char[] { ',' });
                try
                {
                    string created = context.ExecuteQuery<string>(SelectTableFromDbSchema, table).SingleOrDefault();
                    if (tablesMustExist || (created != null)) // only upgrade tables that were created older versions
                    {
                        foreach (var column in columns)
                        {
                            var columnDefinition = column.Trim();
                            // Stops at a PRIMARY KEY clause, which is not a column.
                            if (columnDefinition.StartsWith("PRIMARY"))
                                break;
                            // A definition without a space, such as "value", does not match the
                            // pattern and stays as it is.
                            var name = _beforeFirstSpace.Replace(columnDefinition, "$1");
                            if (!created.Contains(name))
                            {
                                context.ExecuteCommand(string.Format("ALTER TABLE {0} ADD COLUMN {1};", table, columnDefinition));
                                added.Add(name);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (OnDbException != null)
                        OnDbException(ex);
                    _logger.LogOnce(context.GetType().Name, LogLevel.Error, ex, string.Format("While upgrading table: {0}", table));
                }
            }
            return added;
        }
        #endregion
        #region Table Upgrade
        /// <summary>
        /// Finds the table name as the run of non-space characters just before "(", for example
        /// "users" or "emailMessageBody".
        /// </summary>
        Regex _findTable = new Regex(@"([\S]+)\s*\(", RegexOptions.Compiled);
        /// <summary>
        /// Keeps only the first word of a column definition, its name.
        /// </summary>
        Regex _beforeFirstSpace = new Regex(@"^(\S+)\s[\S\s]*", RegexOptions.Compiled);
        /// <summary>
        /// Captures the text inside the first "(" up to ", PRIMARY KEY(" or the first ")".
        /// </summary>
        Regex _findColumns = new Regex(@"^[^\(]*\(([\s\S]*?)(?:,\s*PRIMARY\s+KEY\(|\)).*", RegexOptions.Compiled);
        /// <summary>
        /// Each comma-separated item is reduced to its first word plus the comma, for example "name
        /// TEXT UNIQUE, value" becomes "name,value".
        /// </summary>
        Regex _stripTypes = new Regex(@"\s*([^\s,]+)[^,]*(,|$)", RegexOptions.Compiled);

        /// <summary>
        /// Removes the xbackuptimestamp column from a column list.
        /// </summary>
        Regex _findBackupTimestampInColumns = new Regex(@",\s*xbackuptimestamp");
        #endregion
    }
}
