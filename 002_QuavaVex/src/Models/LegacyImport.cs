/*
 * Moves data from a legacy client's on-disk stores into this application's databases: screen names
 * from each install's main index, toolbar carousel items, web passwords, and mail plus favorites
 * read from PFC files through PfcDb.ReadPfc callbacks. LockAndImport and LockAndImportAsync are
 * the usual entry points. They first get the legacy client out of the way and take four global
 * named mutexes, then run the chosen parts with screen names first; a using block releases the
 * mutexes on Dispose. Each part compares a stored version pref against a constant here and skips
 * its work once the pref has caught up. PFC reading visits objects in file order, and the
 * per-object callbacks share root-folder fields and one ImportInfo instance; database writes are
 * batched through SubmitToDb.
 */
using QuavaVex.Models;
using QuavaVex.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using NLog;
using Microsoft.Win32;
using System.Web;
using QuavaVex.Jws;
using QuavaVex.Util;
using QuavaVex.ExtensionMethods;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Models.PfcDb;
using QuavaVex.Events;
using QuavaVex.Models.Email;
using Formatting = Newtonsoft.Json.Formatting;
using System.Text;
using QuavaVex.Views;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.FileDownloads;

namespace QuavaVex.Models
{
   public class LegacyImport : IDisposable
   {
      private const Int64 Import_IgnoreVersion = 0;
      /// <summary>
      /// Version written to SNImportedVersion and CarouselImportedVersion, and compared against
      /// them by NeedsImport. A stored pref below this constant means the import is still due for
      /// that part.
      /// </summary>
      public const Int64 ImportVersion = 2;

      // IMPORTANT - This is just MAIL.PFC data.  FAVORITES.PFC does not use this version or this data!
      public const Int64 ImportVersionMail = 2;
      /// <summary>
      /// Favorites and web passwords compare against 3 while mail stays at 2, so each part can be
      /// made due again by raising only its own constant; for example, a stored favorites version
      /// of 2 against 3 makes favorites import again.
      /// </summary>
      public const Int64 ImportVersionFavorites = 3;
      public const Int64 ImportVersionWebPasswords = 3;
      /// <summary>
      /// Equals the largest of the import versions above; PfcImportVersion returns it.
      /// </summary>
      public const Int64 ImportVersionHighest = 3;

      /// <summary>
      /// dwCustomData values that mark the root folder of locally saved mail (300) and of saved
      /// favorites (200) inside a PFC. HandleMailPfcObject and the two favorites callbacks start
      /// handling a subtree when they meet a folder carrying these values.
      /// </summary>
      private const int LocalSavedEmail = 300;
      private const int LocalSavedFavorites = 200;

      /// <summary>
      /// List kinds passed to LegacyDatabase. The nicknames table is read as a flat list of
      /// name/nickname pairs, and the screen name list as plain names.
      /// </summary>
      const UInt32 NicknamesListKind = 0x14000032;
      const UInt32 ScreennameListKind = 0x14000010;

      static NLog.Logger _logger = NLog.LogManager.GetLogger("LegacyImport");
      /// <summary>
      /// Handles for the four global named mutexes taken by LockAllLANRAVEXMutexes. They stay in
      /// these fields for the life of this object and are released and cleared only by
      /// Dispose(true) through ReleaseAllMutexes.
      /// </summary>
      Mutex _lanravex_app_Mutex;
      Mutex _lanravex_inst_Mutex;
      Mutex _lanravex_uninst_Mutex;
      Mutex _lanravex_shutting_down_Mutex;

      /// <summary>
      /// Root folders found during the current PFC walk. The callbacks set them when the root is
      /// met and clear them once the walk passes the root's subtree, and the ImportXFromPFC methods
      /// reset them before each read. Because they are instance fields, one instance runs one read
      /// at a time.
      /// </summary>
      PfcDb.ReadPfc.PfcObj _localMailRoot;
      PfcDb.ReadPfc.PfcObj _localFavoitesRoot;

      /// <summary>
      /// Newline-separated reject lists from resources. Entries are matched as "\n" + text + "\r",
      /// so a URL or folder name is found only when the resource text has a '\n' right before it
      /// and a '\r' right after it; a partial name does not match.
      /// </summary>
      string _favoritesRejectedUrls = Properties.Resources.FavoritesRejectedUrls;
      string _favoritesRejectedFolders = Properties.Resources.FavoritesRejectedFolders;

      // Just to keep initial pref upgrades happy
     static string[] removeExteinsions = { ".abi", ".aby", ".arl", ".bag" };

     /// <summary>
     /// Static flag guarded by _syncObj and exposed as IsImporting. It is set for the whole run of
     /// LockAndImportAsync and cleared in that method's finally block, including when the run
     /// throws.
     /// </summary>
     static Boolean _isImporting = false;
     static Object _syncObj = new Object();

      public delegate void LogHook(string loggedString);

      /// <summary>
      /// Optional test callback that receives each message logged by LogErrorWithHook, already
      /// formatted.
      /// </summary>
      public LogHook TestingLogHook { get; set; }
      /// <summary>
      /// The message is a format string with user as {0} and memberName as {1}. Callers here pass
      /// memberName explicitly, so "{1} unable to open the user DataContext for {0}." with user bob
      /// becomes "ImportMailFromPFC unable to open the user DataContext for bob."
      /// </summary>
      void LogErrorWithHook(string message, string user, [CallerMemberName]string memberName = "")
      {
         _logger.Error(message, user, memberName);
         if (TestingLogHook != null)
         {
            TestingLogHook(string.Format(message, user, memberName));
         }
      }

      /// <summary>
      /// The finalizer runs Dispose(false), which touches no mutex. Held handles are therefore
      /// released only by an explicit Dispose, as done by the using block in LockAndImportAsync.
      /// </summary>
      ~LegacyImport() => Dispose(false);
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            ReleaseAllMutexes();
         }
      }
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      #region Classes
      /// <summary>
      /// Per-import state handed to PfcReadin as the context object and read back by the callbacks.
      /// It holds the open user database context, the lazily fetched tables, the collected
      /// favorites or archive paths, and the folder-root override used for manually chosen PFC
      /// files.
      /// </summary>
      class ImportInfo
      {
         public Database.UserDbContext UserContext { get; set; }
         public DateTime PfcTimeStamp { get; set; }
         /// <summary>
         /// Each table is fetched from UserContext the first time a save method needs it and is
         /// reused for the rest of the file.
         /// </summary>
         public Table<EmailRow> RowTable { get; set; }
         public Table<EmailData> EmailTable { get; set; }
         public Table<FavoriteCacheRow> FavoritesCacheTable { get; set; }
         public Table<FavoriteFolder> FavoritesFolderTable { get; set; }
         public Table<LocalStoreFolder> LocalFoldersTable { get; set; }
         public Table<EmailLocalFolders> EmailLocalTable { get; set; }
         public Boolean ImportPfcParent { get; set; }
         /// <summary>
         /// When non-empty, AdjustFolderRoot replaces the first path segment of every stored folder
         /// with this text.
         /// </summary>
         public string ForcedRootFolder { get; set; } = "";

         /// <summary>
         /// Maps an email uid (dwCustomData as text) to the full path of a downloaded archive.
         /// HandleMailPfcObject fills it during the walk, and ImportMailFromPFC applies it to the
         /// email rows afterwards.
         /// </summary>
         Dictionary<string, string> _attachedFiles = new Dictionary<string, string>();

         public Dictionary<string, string> AttachedFiles
         {
            get { return _attachedFiles; }
         }

         public SortedDictionary<Int64, FavoriteCacheRow> Favorites { get; set; }

         /// <summary>
         /// Parent id of the last object handled under the mail root. The starting value of -1
         /// makes the first such object trigger a forced submit.
         /// </summary>
         public int LastSavedParentId = -1;

         /// <summary>
         /// Folder paths are segments joined by '\n'. CRLF and lone CR are turned into '\n' first.
         /// With ForcedRootFolder "R", the path "A\nB\nC" keeps everything from the first newline
         /// and becomes "R\nB\nC", while a one-segment path "A" becomes just "R". An empty
         /// ForcedRootFolder returns the input unchanged, null included.
         /// </summary>
         public string AdjustFolderRoot(string folderPath)
         {
            string retVal = folderPath;
            if (!string.IsNullOrEmpty(ForcedRootFolder))
            {
               string path = folderPath?.Replace("\r\n", "\n")?.Replace('\r', '\n') ?? string.Empty;

               int cullIndex = path.IndexOf('\n');
               if (0 <= cullIndex)
               {
                  path = path.Substring(cullIndex);
               }
               else
               {
                  path = string.Empty;
               }

               retVal = ForcedRootFolder + path;
            }
            return retVal;
         }
      }
      #endregion

      #region Constructor
      /// <summary>
      /// Precomputes the 1980 offset added to legacy mail timestamps and compiles the regexes used
      /// for addresses and attachment names.
      /// </summary>
      public LegacyImport()
      {
         _Jan1_1980 = DateUtil.ToJavaTime(new DateTime(1980, 1, 1));
         _whitespace = new Regex(@"\s+", RegexOptions.Compiled);
         // Case-insensitive and anchored to the end of the string; the unescaped '.' matches any
         // character.
         _stripLanravexCom = new Regex(@"@lanravex.com$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
         // Captures the text after the last '/', e.g. "a/b/pic.jpg" gives "pic.jpg";
         // StoreAttachment uses it to name the attachment.
         _FileName = new Regex(@"/([^/]*)$", RegexOptions.Compiled);
      }
      Regex _whitespace;
      Regex _stripLanravexCom;
      Regex _FileName;
      Int32 _countSinceLastSubmit = 0;
      Int64 _Jan1_1980;
      #endregion

      #region Import screennames
      /// <summary>
      /// When onlyIfNeeded is set and no version pref lags, this only starts sign-on and publishes
      /// AutoImportCompleted with ToImport.None. Otherwise the import runs on a pool thread. The
      /// continuation publishes AutoImportCompleted with the requested options whether the task
      /// finished, faulted or returned false.
      /// </summary>
      public static void LockAndImport(Boolean onlyIfNeeded, ToImport options = ToImport.All)
      {
         // Make sure database is ready
         DatabaseBackup.Instance.IsReady();

         if (onlyIfNeeded && !NeedsImport())
         {
            LegacyImport.StartSignonAfterScreenNameImport();
            // Signal other views that the import finished (they may wait for signing in to continue initializing themselves)
            GlobalEventHandler.Instance.GetEvent<AutoImportCompleted>().Publish(ToImport.None);
         }
         else
         {
            Task.Run(() => LockAndImportAsync(onlyIfNeeded, options)).
               ContinueWith(t =>
               {
                  GlobalEventHandler.Instance.GetEvent<AutoImportCompleted>().Publish(options);
               });
         }
      }

      /// <summary>
      /// Reads and writes go through the same lock, so a reader on another thread sees the current
      /// value of the flag.
      /// </summary>
      public static Boolean IsImporting
      {
         get { lock (_syncObj) { return _isImporting; } }
         private set { lock (_syncObj) { _isImporting = value; } }
      }

      /// <summary>
      /// Opens the global database first; if its context is not open, the answer is false and
      /// nothing is imported. Otherwise a single one of the five global version prefs below its
      /// constant (0 when unset) is enough to return true, so a profile with no prefs yet always
      /// needs an import.
      /// </summary>
      static Boolean NeedsImport()
      {
         Database db = Database.Instance;
         db.Init(true);
         if (db.IsGlobalContextOpen())
         {
            Int64 importedVersion;

            importedVersion = PrefCache.Instance.GetPref("SNImportedVersion", 0L, true);
            if (ImportVersion > importedVersion)
               return true;

            importedVersion = PrefCache.Instance.GetPref("CarouselImportedVersion", 0L, true);
            if (ImportVersion > importedVersion)
               return true;

            importedVersion = PrefCache.Instance.GetPref("WebPasswordImportedVersion", 0L, true);
            if (ImportVersionWebPasswords > importedVersion)
               return true;

            importedVersion = PrefCache.Instance.GetPref("MailImportedVersion", 0L, true);
            if (ImportVersionMail > importedVersion)
               return true;

            importedVersion = PrefCache.Instance.GetPref("FavoritesImportedVersion", 0L, true);
            if (ImportVersionFavorites > importedVersion)
               return true;
         }
         return false;
      }

      /// <summary>
      /// Runs the import under the legacy lock-out. If LockOutLegacyClientsAsync fails, nothing is
      /// imported and false is returned. Each part runs only when all bits of its ToImport flag are
      /// present in options. Screen names go first because the other parts open per-user databases
      /// by name. The using block disposes importObj, releasing the mutexes, before IsImporting is
      /// cleared.
      /// </summary>
      public async static Task<bool> LockAndImportAsync(Boolean ifNeeded, ToImport options = ToImport.All, List<LegacyClientLocator.ClientInstall> installs = null)
      {
         bool retVal = false;
         IsImporting = true;
         try
         {

         using (LegacyImport importObj = new LegacyImport())
         {
            // Test pref. When set, message boxes report whether the lock-out worked.
            var showDlgs = PrefCache.Instance.GetPref("Pref.ShowImportMessageBoxes", false, true);
            if (await importObj.LockOutLegacyClientsAsync().ConfigureAwait(true))
            {
               _logger.Info("Successfully locked out legacy.");
               if (showDlgs)
               {
                  DialogHandler.ShowLanravexMessage("Success", @"Successfully locked out legacy.  Press OK to release.");
               }
               // If installs wern't calculated for the users before, calculate it again.  It is possible that new installs of legacy 
               // were found in step 1.
               if (installs == null)
               {
                  // A fresh list is read after the lock-out, since shutting the client down may
                  // have revealed installs the caller did not pass.
                  installs = LegacyClientLocator.GetInstalls();
               }
               // SN's are needed for importing mail, favorites, carousels, etc...  So do them first.
               if ((ToImport.OnlyScreenNames) == (options & ToImport.OnlyScreenNames))
               {
                  // ifNeeded doubles as mostRecentOnly. An automatic run stops after the first
                  // install that imports without an exception, while a manual run reads every
                  // install.
                  ImportScreennames(installs, ifNeeded, ifNeeded);
               }
               if ((ToImport.OnlyCarousels) == (options & ToImport.OnlyCarousels))
               {
                  // Carousel import runs synchronously on the UI dispatcher and blocks this worker
                  // until it returns; for the signed-in user it adds items to the live toolbar.
                  Application.Current.Dispatcher.Invoke(() =>
                  {
                     ImportAllCarousels(installs, ifNeeded);
                  });
               }
               if ((ToImport.OnlyWebPasswords) == (options & ToImport.OnlyWebPasswords))
               {
                  // Web passwords are handled by LegacyWebPwImport with the same install list and
                  // ifNeeded flag.
                  new LegacyWebPwImport().ImportAllWebPasswords(installs, ifNeeded);
               }
               if ((ToImport.OnlyMail) == (options & ToImport.OnlyMail))
               {
                  importObj.ImportMail(ifNeeded, installs);
               }

               // True reports only that the lock-out succeeded; the results of the individual
               // parts are not folded in.
               retVal = true;
            }
            else
            {
               _logger.Info("Failed to lock out legacy");
               if (showDlgs)
               {
                  DialogHandler.ShowLanravexMessage("Error", "Failed to lock out legacy");
               }
            }
         }
         }
         finally
         {
            IsImporting = false;
         }
         return retVal;
      }

      /// <summary>
      /// Queues sign-on at the back of the dispatcher queue and does nothing when there is no
      /// Application.Current. If no user is signed in, holding Shift and Ctrl together skips auto
      /// sign-on and shows the sign-on window. Without those keys auto sign-on is tried, and the
      /// window is shown only when it fails. The app state is set to Loaded in every case.
      /// </summary>
      public static void StartSignonAfterScreenNameImport()
      {
         if (Application.Current != null)
         {
            // Dispatcher to kick this off at the bottom of the dispatcher queue.
            // Doing so gives the import a chance to be completed.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
               if (!UserAccount.Active.IsSignedIn)
               {
                  // Try auto signon
                  if (((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) &&
                     (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) ||
                     !UserAccount.TryAutoSignon())
                  {
                     WindowManager.Instance.ShowFormByName("QuavaVex.Views.SignOn", "", true);
                  }
               }

               (Application.Current as App).AppState = App.ApplicationState.Loaded;
            }));
         }
      }

      /// <summary>
      /// Copies screen names and nicknames from each install's idb\main.idx into the global users
      /// table. When ifNeeded is false the pref is ignored and the import is forced. Sign-on is
      /// started at the end on every path, including when nothing was due.
      /// </summary>
      public static Boolean ImportScreennames(List<LegacyClientLocator.ClientInstall> installs, Boolean ifNeeded, Boolean mostRecentOnly = false)
      {
         Boolean retVal = false;
         Int64 importedVersion = (ifNeeded == true ? PrefCache.Instance.GetPref("SNImportedVersion", 0L, true) : 0L);
         if (ImportVersion > importedVersion)
         {
            // Open the global database
            using (var context = Database.Instance.OpenGlobalContext())
            {
               List<String> importedUsers = new List<String>();
               foreach (var install in installs)
               {
                  try
                  {
                     // Open the main.idx table
                     String mainDbPath = String.Format("{0}\\{1}", install.AppDataPath, @"idb\main.idx");
                     using (LegacyDatabase dbObj = new LegacyDatabase(mainDbPath))
                     {
                        dbObj.Open();

                        Boolean dbContextNeedsSubmit = false;

                        List<String> nicks = dbObj.GetTable(NicknamesListKind);
                        List<String> snList = dbObj.GetList(ScreennameListKind);

                        if (null != nicks && null != snList)
                        {
                           // nicks is a flat list of pairs, [name0, nick0, name1, nick1, ...],
                           // walked two at a time. A name is inserted with its nickname only if it
                           // also appears in the screen name list, and it is then removed from
                           // that list so the second pass does not add it again.
                           for (int i = 0; i < nicks.Count; i += 2)
                           {
                              if (snList.Contains(nicks[i]))
                              {
                                 // Attempt to insert into the global database
                                if (UserAccount.InsertIfNeeded(nicks[i], nicks[i + 1], context))
                                 {
                                    importedUsers.Add(nicks[i]);
                                    dbContextNeedsSubmit = true;
                                 }

                                 // We've imported this SN, we don't need it to be processed again
                                 snList.Remove(nicks[i]);
                              }
                           }
                        }

                        // The nickname pass is submitted before the pass for names that had no
                        // nickname pair; both passes use the same global context.
                        if (dbContextNeedsSubmit)
                        {
                           Database.Instance.Submit(context, false);
                           dbContextNeedsSubmit = false;
                        }

                        // This implies we had a problem parsing the nick data, so we must import blank nicknames
                        if (null != snList)
                        {
                           // Every name still in snList had no nickname pair and is inserted with
                           // a null nickname. When nicks was null, this covers every listed name.
                           // Names that InsertIfNeeded reports as existing are not counted as
                           // imported.
                           foreach (var name in snList)
                           {
                              // Attempt new insert into the database
                              if (UserAccount.InsertIfNeeded(name, null, context))
                              {
                                 importedUsers.Add(name);
                                 dbContextNeedsSubmit = true;
                              }
                           }
                        }

                        if (dbContextNeedsSubmit)
                           Database.Instance.Submit(context, false);
                     }
                     // retVal reflects the last install processed: a later install that throws
                     // sets it back to false, and a later success sets it to true.
                     retVal = true;
                     if (mostRecentOnly)
                     {
                        // Only want this installs info.
                        break;
                     }
                  }
                  catch (Exception ex)
                  {
                     _logger.Error(ex, "LegacyImport.ImportScreennames");
                     retVal = false;
                  }
               }

               // Only on success is the version recorded. When new names were added,
               // UsernamesImportedEvent is also published on the UI thread with the list.
               if (retVal)
               {
                  PrefCache.Instance.SetPref("SNImportedVersion", ImportVersion, true);
                  if (importedUsers.Count > 0)
                  {
                     Application.Current.Dispatcher.Invoke(() =>
                     {
                        GlobalEventHandler.Instance.GetEvent<UsernamesImportedEvent>().Publish(importedUsers);
                     });
                  }
               }
            }
         }
         else
         {
            // Already imported
            retVal = true;
         }

         StartSignonAfterScreenNameImport();
         return retVal;
      }
       #endregion

      #region Import carousels
      /// <summary>
      /// Imports carousel items for one screen name (the active one when userName is empty) from
      /// only the first install found. The name must equal a listed screen name exactly, without
      /// normalizing, and must not be ignored by UserAccount.IgnoreNameOnImport. Default items are
      /// skipped. No version pref is read or written, and any exception is logged and swallowed.
      /// </summary>
      public static void ImportCarousel(string userName = "")
      {
         try
         {
            string screenName = userName;
            if (string.IsNullOrEmpty(screenName))
            {
               screenName = UserAccount.ActiveScreenname;
            }

            List<LegacyClientLocator.ClientInstall> installs = LegacyClientLocator.GetInstalls();
            LegacyClientLocator.ClientInstall install = null;
            if (installs.Count >= 1)
            {
               install = installs.ToList()[0];
            }

            if (install != null)
            {
               using (LegacyDatabase dbObj = new LegacyDatabase(String.Format("{0}\\{1}", install.AppDataPath, @"idb\main.idx")))
               {
                  dbObj.Open();
                  foreach (var name in dbObj.GetList(ScreennameListKind))
                  {
                     if (name == screenName && !UserAccount.IgnoreNameOnImport(screenName))
                     {
                        LegacyCarouselDatabase carouselDb = new LegacyCarouselDatabase(LegacyCarouselDatabase.GetCarouselDBPath(install.AppDataPath, name), name);
                        foreach (var item in carouselDb.GetCarousel())
                        {
                           if (!item.IsDefault)
                           {
                              // No user context is passed here, unlike ImportAllCarousels.
                              ToolbarHandler.Instance.AddItemToCarousel(item.Url, SpriteHandler.GetSpriteUrl((int)item.IconId), item.Label, true, ToolbarItemData.ItemSources.LegacyImport, null);
                           }
                        }
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Exception while importing carousel");
         }
      }

      public static void ImportAllCarousels(Boolean ifNeeded = true)
      {
         ImportAllCarousels(LegacyClientLocator.GetInstalls(), ifNeeded);
      }

      /// <summary>
      /// Version-gated import of every listed user's carousel from the installs; names are
      /// normalized before use. Any exception stops the whole loop and leaves
      /// CarouselImportedVersion unset, so the next run that needs it starts again from the first
      /// install.
      /// </summary>
      public static void ImportAllCarousels(List<LegacyClientLocator.ClientInstall> installs, Boolean ifNeeded = true)
      {
         Boolean succeeded = true;
         Int64 importedVersion = (ifNeeded ? PrefCache.Instance.GetPref("CarouselImportedVersion", 0L, true) : 0L);
         if (ImportVersion <= importedVersion)
         {
            _logger.Info("All carousel Import not needed. Import version is '{0}'.  Stored version is '{1}'.", ImportVersion, importedVersion);
            return;
         }
         if (installs == null)
         {
            _logger.Info("All carousel Import not needed. No installs.");
            return;
         }

         try
         {
            foreach (var install in installs)
            {
               _logger.Info("Located a legacy install, begin import of carousel.");
               using (LegacyDatabase dbObj = new LegacyDatabase(LegacyDatabase.GetMainDBPath(install.AppDataPath)))
               {
                  dbObj.Open();
                  foreach (var listedName in dbObj.GetList(ScreennameListKind))
                  {
                     string name = listedName.NormalizeScreenname();
                     if (!UserAccount.IgnoreNameOnImport(name))
                     {
                        _logger.Info("Begin importing carousel for user {0}", name);
                        // A user whose context comes back null is skipped; only the finish log
                        // line is written for them.
                        using (var userContext = Database.Instance.OpenUserContext(name, true))
                        {
                           if (userContext != null)
                           {
                              string carouselPath = LegacyCarouselDatabase.GetCarouselDBPath(install.AppDataPath, name);
                              if (File.Exists(carouselPath))
                              {
                                 LegacyCarouselDatabase carouselDb = new LegacyCarouselDatabase(carouselPath, name);
                                 var items = carouselDb.GetCarousel();
                                 if (items != null && items.Count > 0)
                                 {
                                    foreach (var item in items)
                                    {
                                       if (item != null && !item.IsDefault)
                                       {
                                          // The signed-in active user gets items through the live
                                          // toolbar path. Every other user has them written
                                          // straight to their own database through the same
                                          // userContext.
                                          if (name == UserAccount.ActiveScreenname && UserAccount.Active.IsSignedIn)
                                          {
                                             ToolbarHandler.Instance.AddItemToCarousel(item.Url, SpriteHandler.GetSpriteUrl((int)item.IconId), item.Label, true, ToolbarItemData.ItemSources.LegacyImport, userContext);
                                          }
                                          else
                                          {
                                             ToolbarHandler.Instance.AddItemToCarouselDB(item.Url, SpriteHandler.GetSpriteUrl((int)item.IconId), item.Label, ToolbarItemData.ItemSources.LegacyImport, userContext);
                                          }
                                       }
                                    }
                                 }
                                 else
                                 {
                                    _logger.Info("Did not get any carousel items for user {0}", name);
                                 }
                                 // One submit per user, made after all items are queued and only
                                 // when the list file exists.
                                 Database.Instance.Submit(userContext, false);
                              }
                              else
                              {
                                 _logger.Info("No lst file found for user {0}", name);
                              }
                           }
                        }
                        _logger.Info("Finished importing carousel for user {0}", name);
                     }
                  }
               }

               // In automatic mode only the first install is read; a forced run walks all of them.
               if (ifNeeded)
               {
                  break;
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Exception while importing all carousel items");
            succeeded = false;
         }

         if (succeeded)
         {
            PrefCache.Instance.SetPref("CarouselImportedVersion", ImportVersion, true);
         }
      }
      #endregion

      #region Import Favorites
      /// <summary>
      /// Index handed to each imported favorite and then incremented. It is reset to 1000000 when a
      /// favorites root is met, so the favorites of one PFC get consecutive indexes starting there:
      /// 1000000, 1000001, and so on.
      /// </summary>
      private Int64 _localFavoritesIndex = 1000000;

      /// <summary>
      /// Force submits at once. Otherwise the counter is compared before it is incremented: calls
      /// that see 0..1023 do nothing, and the 1025th call sees 1024, submits and resets the counter
      /// to 0. A forced call also resets the counter without incrementing it.
      /// </summary>
      void SubmitToDb(ImportInfo info, Boolean force = true)
      {
         // What is this numeric ____?  This is an arbitrary size of 1023 that is the minimum number of records that need to 
         // be imported to start submitting to the database.
         // What was the implied requirement?  The compiler assigns the records to a temp table and then writes out from 
         // the temp table.  The smaller the temp table, the more requests to write need to happen.
         if (force || _countSinceLastSubmit++ > 1023)
         {
            _countSinceLastSubmit = 0;
            Database.Instance.Submit(info.UserContext, false);
         }
      }

      /// <summary>
      /// Records a folder of the mail walk in LocalStoreFolder. The folder's szText is rewritten in
      /// place to its full '\n'-joined path by prefixing the parent's text, so a parent's text must
      /// already be complete when its children arrive; the two roots keep their own text. A folder
      /// is rejected when the mail root is set and its wClass is 10, or when its parent is
      /// rejected. Rejected folders are not stored.
      /// </summary>
      void SaveLocalFolder(PfcDb.ReadPfc.PfcObj parentFolder, PfcDb.ReadPfc.PfcObj folder, ImportInfo info)
      {
         if (folder == null)
         {
            return;
         }

         // If the folder belongs to the favorites tab construct the hierarchical folder structure
         if ((object)_localMailRoot != folder && (object)_localFavoitesRoot != folder)
         {
            folder.szText = parentFolder.szText + "\n" + folder.szText;
         }

         // If the folder is an email folder but don't want to import mail, remove it
         if (_localMailRoot != null && 10 == folder.wClass)
         {
            folder.Reject(true);
         }

         // Child of a rejected folder is rejected as well
         if (true == parentFolder?.Rejected)
         {
            folder.Reject(true);
         }

         if (!folder.Rejected)
         {
            if (info == null)
            {
               return;
            }
            if (info.LocalFoldersTable == null)
            {
               info.LocalFoldersTable = Database.Instance.GetTable<LocalStoreFolder>(info.UserContext);
            }
            var adjustedFolderName = info.AdjustFolderRoot(folder.szText);

            // A row is inserted only when no stored row has the same adjusted path; the insert is
            // batched through SubmitToDb.
            LocalStoreFolder folderRow = info.LocalFoldersTable.Where(row => row.Folder == adjustedFolderName).SingleOrDefault();

            if (null == folderRow)
            {
               info.LocalFoldersTable.InsertOnSubmit(new LocalStoreFolder(adjustedFolderName));
               SubmitToDb(info, false);
            }
         }
      }

      /// <summary>
      /// Compares two screen names after NormalizeScreenname. If exactly one of them contains '@',
      /// the other name is compared against only the part before that '@', so a name with a domain
      /// suffix still matches the bare name. When both or neither contain '@', they must be equal
      /// as they stand.
      /// </summary>
      Boolean NameMatchesContext(String userName, Database.UserDbContext userContext)
      {
         var expectedName = userContext.UserName.NormalizeScreenname();
         userName = userName.NormalizeScreenname();

         var expectedAtIndex = expectedName.IndexOf('@');
         var userAtIndex = userName.IndexOf('@');
         if (-1 < expectedAtIndex && -1 == userAtIndex)
            expectedName = expectedName.Substring(0, expectedAtIndex);
         else if (-1 == expectedAtIndex && -1 < userAtIndex)
            userName = userName.Substring(0, userAtIndex);
         return userName == expectedName;
      }

      private void StoreAttachment(EmailData data, String attachmentId, byte[] fileData, Dictionary<String, String> idToUrl, ImportInfo info)
      {
         String placeHolder = "";
         String attachmentName = "";
         String contentHeaders = "image/*";
         CombinedDownload download;
         if (idToUrl.TryGetValue(attachmentId, out placeHolder))
         {
            Match m = _FileName.Match(placeHolder);
            if (true == m.Success)
            {
               attachmentName = m.Groups[1].Value;
               contentHeaders = MimeMapping.GetMimeMapping(attachmentName);
            }
         }

         download = FileDownloads.DownloadManager.Instance.StartAttachmentImport(info.UserContext, data.uid,
                        String.IsNullOrEmpty(attachmentName) ? attachmentId : attachmentName,
                        fileData.Length, contentHeaders, false);

         // Waited on synchronously, so the PFC walk is blocked until the attachment data has been
         // handed over.
         download.DownloadComplete(fileData, fileData.Length, 0).Wait();
         // Test pref: also writes the raw bytes to the temp folder under the attachment name.
         if (true == PrefCache.Instance.GetPref("TestConfig.WriteImportedFilesToDownloads", false, true))
         {
            using (FileStream fs = new FileStream(Path.GetTempPath() + attachmentName, FileMode.Create, FileAccess.Write))
            {
               fs.Write(fileData, 0, fileData.Length);
            }
         }

         if (!String.IsNullOrEmpty(placeHolder))
         {
            data.body = data.GetStoredBody().Replace(placeHolder, download.MakeUrl());
         }
      }

      List<String> InternalToJasStyleEmailList(string addresses)
      {
         // Original code used \n, GPS passes a string with ';' for new email.  Format one or the other accordingly
         if ((-1) == addresses.IndexOf('\n'))
         {
            addresses = addresses.Replace(';', '\n');
         }
         var splitAddresses = addresses.SplitAndTrim(StringSplitOptions.RemoveEmptyEntries, new string[] { "\n" });
         List<String> outList = new List<string>();
         if (null != splitAddresses)
         {
            foreach (var address in splitAddresses)
            {
               var trimmedAddress = address.Trim();
               if (!String.IsNullOrWhiteSpace(trimmedAddress))
               {
                  outList.Add(trimmedAddress);
                  outList.Add(_stripLanravexCom.Replace(trimmedAddress, ""));
               }
            }
         }
         return outList;
      }

      string ToJasStyleEmailList(string addresses)
      {
         return string.Join("\n", InternalToJasStyleEmailList(addresses));
      }
      /// <summary>
      /// firstAddress is the first emitted entry, i.e. the first address as written, or "" when the
      /// list is empty.
      /// </summary>
      string ToJasStyleEmailList(string addresses, out string firstAddress)
      {
         var addressList = InternalToJasStyleEmailList(addresses);
         firstAddress = (0 < addressList.Count ? addressList[0] : "");
         return string.Join("\n", addressList);
      }

      /// <summary>
      /// Links an email uid to the adjusted path of its parent folder in EmailLocalFolders. A row
      /// is inserted only when that exact uid and folder pair is not stored yet, so one email can
      /// be linked to several folders.
      /// </summary>
      void AddEmailToFolder(string emailUid, PfcDb.ReadPfc.PfcObj parentFolder, ImportInfo info)
      {
         if (info.EmailLocalTable == null)
         {
            info.EmailLocalTable = Database.Instance.GetTable<EmailLocalFolders>(info.UserContext);
         }

         var newFolderRow = new EmailLocalFolders
         {
            uid = emailUid,
            Folder = info.AdjustFolderRoot(parentFolder.szText)
         };

         var storedFolderRow = info.EmailLocalTable.Where(elem => elem.uid == newFolderRow.uid && elem.Folder == newFolderRow.Folder).SingleOrDefault();

         if (null == storedFolderRow)
         {
            info.EmailLocalTable.InsertOnSubmit(newFolderRow);
            SubmitToDb(info, false);
         }
      }

      /// <summary>
      /// Writes one favorite found under the favorites root. It needs a non-rejected parent and a
      /// non-blank FAV_URL text value that is not on the reject list, and it stores the parent's
      /// full path as the folder. UpdateTableIfNewer decides whether the row changes anything, and
      /// only then is a batched submit counted. Failures are logged and the walk carries on.
      /// </summary>
      void SaveLocalFavorite(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parentFolder, PfcDb.ReadPfc.PfcObj favorite, ImportInfo info)
      {
         try
         {
            if (parentFolder != null && !parentFolder.Rejected && favorite != null)
            {
               if (info.FavoritesCacheTable == null)
               {
                  info.FavoritesCacheTable = Database.Instance.GetTable<FavoriteCacheRow>(info.UserContext);
               }
               if (info.FavoritesFolderTable == null)
               {
                  info.FavoritesFolderTable = Database.Instance.GetTable<FavoriteFolder>(info.UserContext);
               }
               PfcDb.ReadPfc.ContentDataItem item;
               favorite.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.FAV_URL, ExtendedKinds.MIP_DATA_TEXT), out item);
               // Last two chars in struct are CrLf.
               if (null != item && !String.IsNullOrWhiteSpace(item.StrValue) && !_favoritesRejectedUrls.Contains("\n" + item.StrValue + "\r"))
               {
                  var newRow = new FavoriteCacheRow
                  {
                     Folder = parentFolder.szText,
                     Name = favorite.szText,
                     Url = item.StrValue,
                     Timestamp = DateUtil.ToJavaTime(info.PfcTimeStamp),
                     FavoriteIndex = _localFavoritesIndex++,
                     OnServer = false
                  };
                  if (newRow.UpdateTableIfNewer(info.FavoritesCacheTable, info.FavoritesFolderTable, info.UserContext, false))
                  {
                     SubmitToDb(info, false);
                  }
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Exception trying load a PFC favorite.  (Skipping on to the next favorite.)");
         }
      }

      /// <summary>
      /// Applies the same filters as SaveLocalFavorite but writes nothing to the database. Rows are
      /// collected in info.Favorites keyed by FavoriteIndex, which grows with each favorite read,
      /// so the dictionary order is the order in which they were read.
      /// </summary>
      void ReadLocalFavorite(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parentFolder, PfcDb.ReadPfc.PfcObj favorite, ImportInfo info)
      {
         try
         {
            if (parentFolder != null && !parentFolder.Rejected && favorite != null)
            {
               PfcDb.ReadPfc.ContentDataItem item;
               favorite.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.FAV_URL, ExtendedKinds.MIP_DATA_TEXT), out item);
               // Last two chars in struct are CrLf.
               if (null != item && !String.IsNullOrWhiteSpace(item.StrValue) && !_favoritesRejectedUrls.Contains("\n" + item.StrValue + "\r"))
               {
                  var newRow = new FavoriteCacheRow
                  {
                     Folder = parentFolder.szText,
                     Name = favorite.szText,
                     Url = item.StrValue,
                     Timestamp = DateUtil.ToJavaTime(info.PfcTimeStamp),
                     FavoriteIndex = _localFavoritesIndex++,
                     OnServer = false
                  };
                  if (null == info.Favorites)
                  {
                     info.Favorites = new SortedDictionary<Int64, FavoriteCacheRow>();
                  }
                  info.Favorites[newRow.FavoriteIndex] = newRow;
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Exception trying to read a PFC favorite.  (Skipping on to the next favorite.)");
         }
      }

      /// <summary>
      /// PfcReadin callback for the database import; returning false stops the read. A folder with
      /// dwCustomData 200 becomes the favorites root. When the previous sibling is that root, the
      /// walk has moved past the root's subtree, so the root is cleared and the read ends. Inside
      /// the subtree, folders on the reject list are rejected and get their full path by prefixing
      /// the parent's text, and favorites are saved through SaveLocalFavorite.
      /// </summary>
      bool HandleFavoritesPfcObject(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parent, PfcDb.ReadPfc.PfcObj previousSibling, PfcDb.ReadPfc.PfcObj obj, object context)
      {
         if (obj != null && obj.IsFolder() && LocalSavedFavorites == obj.dwCustomData)
         {
            _localFavoitesRoot = obj;
            _localFavoritesIndex = 1000000; // Safe bet that there won't be a million favorites, and don't want to get whey the favorites index to close to the int.Max
         }

         if (_localFavoitesRoot != null && (object)previousSibling == _localFavoitesRoot)
         {
            _localFavoitesRoot = null;
            return false;
         }

         if (obj != null && _localFavoitesRoot != null)
         {
            if (obj.IsFolder())
            {
               if (_favoritesRejectedFolders.Contains("\n" + obj.szText + "\r"))
               {
                  obj.Reject(true);
               }
               // Only non-blank parents contribute, and the root keeps its own name. A favorite
               // directly under a root named "Favs" gets the folder "Favs", and one in its
               // subfolder "News" gets "Favs\nNews".
               if ((object)_localFavoitesRoot != obj && parent != null && !String.IsNullOrWhiteSpace(parent.szText))
               {
                  obj.szText = parent.szText + "\n" + obj.szText;
               }
            }
            else if (obj.IsFavorite())
            {
               SaveLocalFavorite(reader, parent, obj, context as ImportInfo);
            }
         }

         return true; // continue the loop
      }

      /// <summary>
      /// Same walk as HandleFavoritesPfcObject except that favorites go to ReadLocalFavorite, so a
      /// change to one callback belongs in the other as well.
      /// </summary>
      bool ReadFavoritesPfcObject(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parent, PfcDb.ReadPfc.PfcObj previousSibling, PfcDb.ReadPfc.PfcObj obj, object context)
      {
         if (obj != null && obj.IsFolder() && LocalSavedFavorites == obj.dwCustomData)
         {
            _localFavoitesRoot = obj;
            _localFavoritesIndex = 1000000; // Safe bet that there won't be a million favorites, and don't want to get whey the favorites index to close to the int.Max
         }

         if (_localFavoitesRoot != null && (object)previousSibling == _localFavoitesRoot)
         {
            _localFavoitesRoot = null;
            return false;
         }

         if (obj != null && _localFavoitesRoot != null)
         {
            if (obj.IsFolder())
            {
               if (_favoritesRejectedFolders.Contains("\n" + obj.szText + "\r"))
               {
                  obj.Reject(true);
               }
               if ((object)_localFavoitesRoot != obj && parent != null && !String.IsNullOrWhiteSpace(parent.szText))
               {
                  obj.szText = parent.szText + "\n" + obj.szText;
               }
            }
            else if (obj.IsFavorite())
            {
               ReadLocalFavorite(reader, parent, obj, context as ImportInfo);
            }
         }

         return true; // continue the loop
      }

      /// <summary>
      /// Reads the PFC once with one of the two callbacks. Saving needs an open user context;
      /// extraction does not. In save mode the result is PfcReadin's return value; in extraction
      /// mode it is true whenever the file opened and was read without throwing. A forced submit
      /// follows the read in both modes, and exceptions are logged and give false.
      /// </summary>
      bool ImportFavoritesFromPFC(bool verbose, string pfcFilePath, string userName, ImportInfo info, Boolean saveToDatabase = true)
      {
         bool retVal = false;
         _localFavoitesRoot = null;

         if (info.UserContext != null || !saveToDatabase)
         {
            try
            {
               PfcDb.ReadPfc reader = new PfcDb.ReadPfc(verbose);
               using (FileStream fileStream = File.OpenRead(pfcFilePath))
               {
                  if (saveToDatabase)
                  {
                     retVal = reader.PfcReadin(fileStream, HandleFavoritesPfcObject, info);
                  }
                  else
                  {
                     reader.PfcReadin(fileStream, ReadFavoritesPfcObject, info);
                     retVal = true;
                  }
                  SubmitToDb(info);
               }
            }
            catch (Exception ex)
            {
               _logger.Error(ex, "ImportFavoritesFromPFC unexpected exception while importing the PFC.");
            }
         }
         else
         {
            LogErrorWithHook("{1} unable to open the user DataContext for {0}.", userName, "ImportFavoritesFromPFC");
         }

         return (retVal);
      }

      public bool ImportFavoritesFromPFC(bool verbose, string pfcFilePath, string userName)
      {
         bool retVal = false;
         ImportInfo info = new ImportInfo();
         // The user's context is opened for this call only and disposed when the import returns.
         using (info.UserContext = Database.Instance.OpenUserContext(userName, true))
         {
            retVal = ImportFavoritesFromPFC(verbose, pfcFilePath, userName, info);
         }
         return (retVal);
      }

      /// <summary>
      /// Extracts favorites without writing them. The file's last write time becomes every row's
      /// timestamp, and an empty sequence is returned when none were found or the read failed.
      /// </summary>
      public IEnumerable<FavoriteCacheRow> ExtractFavoritesFromPFC(string pfcFilePath)
      {
         ImportInfo info = new ImportInfo();
         info.PfcTimeStamp = System.IO.File.GetLastWriteTime(pfcFilePath);

         ImportFavoritesFromPFC(false, pfcFilePath, string.Empty, info, false);
         return (IEnumerable<FavoriteCacheRow>)info.Favorites?.Values ?? Enumerable.Empty<FavoriteCacheRow>();
      }

      #endregion

      #region Import mail
      #region For Legacy
      /// <summary>
      /// Imports one saved email as an EmailData holding the body and address lists plus an
      /// EmailRow holding the summary fields. Both are keyed by the object's dwCustomData as uid,
      /// and the email is then linked to its folder. If both rows already exist, only the folder
      /// link is added, so re-importing the same PFC adds folders without duplicating mail. Any
      /// error is logged with the uid and the email is skipped.
      /// </summary>
      void SaveLocalEmail(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parentFolder, PfcDb.ReadPfc.PfcObj mail, ImportInfo info)
      {
         EmailRow row = new EmailRow();
         PfcDb.ReadPfc.ContentDataItem item;
         EmailData data = new EmailData();
         // Starts at 3; ImportMailFromPFC may later OR in 32 for mail whose attachments come from
         // a downloaded archive, giving 35.
         data.adjustmentCode = 3;
         data.IsSavedLocal = true;

         String emailUid = mail.dwCustomData.ToString();

         try
         {
            if (info.EmailTable == null)
            {
               info.EmailTable = Database.Instance.GetTable<EmailData>(info.UserContext);
            }
            if (info.RowTable == null)
            {
               info.RowTable = Database.Instance.GetTable<EmailRow>(info.UserContext);
            }

            var existingSavedEmail = info.EmailTable.Where(emailRow => emailRow.uid == emailUid);
            var existingEmailRow = info.RowTable.Where(emailRow => emailRow.uid == emailUid);

            if ((null != existingSavedEmail) && (0 < existingSavedEmail.Count()) && (null != existingEmailRow) && (0 < existingEmailRow.Count()))
            {
               // Already imported this email, just add it to the folder
               AddEmailToFolder(emailUid, parentFolder, info);
            }
            else
            {
               if ((mail.Content.Items != null) && (0 < mail.Content.Items.Count()))
               {
                  // Name matches check
                  String importOwner;
                  // A mail naming an owner who does not match the context's user is dropped; an
                  // empty or missing owner is accepted.
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_MAIL_OWNER, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     importOwner = item.StrValue;
                     if (false == String.IsNullOrEmpty(importOwner) && false == NameMatchesContext(importOwner, info.UserContext))
                     {
                        // Ignore mail we don't want to store
                        return;
                     }
                     // otherwise, keep going, kind is not always reliable
                  }
                  data.uid = row.uid = emailUid;

                  // The email modification code converts this back to EMAIL_AUTHOR from SENDER_ADDRESS if needed.
                  String rowAuthor;
                  // The author list fills fromAsString, and its first entry becomes senderEmail.
                  // When that first entry is blank, the owner list is used instead.
                  String fromAddressVal = ToJasStyleEmailList(mail.Content.Items[PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_AUTHOR, ExtendedKinds.MIP_DATA_TEXT)].StrValue, out rowAuthor);
                  if (String.IsNullOrWhiteSpace(rowAuthor))
                  {
                     fromAddressVal = ToJasStyleEmailList(mail.Content.Items[PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_MAIL_OWNER, ExtendedKinds.MIP_DATA_TEXT)].StrValue, out rowAuthor);
                  }
                  data.fromAsString = fromAddressVal;
                  row.senderEmail = rowAuthor;

                  // rowAuthor is reused: row.To gets only the first recipient, while
                  // data.toAsString keeps the full list with both forms of each address.
                  data.toAsString = ToJasStyleEmailList(mail.Content.Items[PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_TO, ExtendedKinds.MIP_DATA_TEXT)].StrValue, out rowAuthor);
                  row.To = rowAuthor;
                  data.subject = row.subject = mail.Content.Items[PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_SUBJ, ExtendedKinds.MIP_DATA_TEXT)].StrValue;

                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_MAIL_TIMESTAMP, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     // Mail needs to be stored by unix timestamps (milliseconds since Jan 1 1970), the legecy client stored by 
                     // AIM epoch (seconds since Jan 1 1980).  Convert to msec and add msec diffrence between 1970 and 1980.
                     if (mail.Content.Items[PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_MAIL_ID, ExtendedKinds.MIP_DATA_TEXT)].Value != 0)
                     {
                        // With a non-zero MAIL_ID, a stored value of 100 becomes 100000 ms plus
                        // the 1980 offset. With a zero id, the value is only multiplied by 1000
                        // and gets no offset.
                        data.timeReceivedMs = row.emailTimestampMs = item.Value * 1000 + _Jan1_1980;
                     }
                     else
                     {
                        data.timeReceivedMs = row.emailTimestampMs = item.Value * 1000;
                     }
                  }
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_CC, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     data.ccAsString = ToJasStyleEmailList(item.StrValue);
                  }
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BCC, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     data.bccAsString = ToJasStyleEmailList(item.StrValue);
                  }
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_REPLY_TO, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     data.InReplyTo = ToJasStyleEmailList(item.StrValue);
                  }
                  // Body precedence: the compressed block, then new-style text, then plain text,
                  // else an empty string.
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_COMPRESSED), out item))
                  {
                     data.compressedBody = new Binary(item.BytesValue);
                  }
                  else if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_NEW_TEXT), out item) || true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     data.body = item.StrValue;
                  }
                  else
                  {
                     data.body = ""; // (Column is non-null)
                  }

                  // Mail with no sender, no first recipient, no subject and no body of either kind
                  // is logged and skipped before anything is stored.
                  if (String.IsNullOrEmpty(row.senderEmail) && String.IsNullOrEmpty(row.To) && String.IsNullOrEmpty(row.subject) && (((Binary)null == data.compressedBody) && String.IsNullOrEmpty(data.body)))
                  {
                     _logger.Error("The EMAIL to import has no sender, no recipient, no subject and no body for UID: {0}.", mail.dwCustomData);
                     return;
                  }

                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_MAIL_DELETED, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     row.IsDeleted = (item.Value != 0);
                  }

                  // Either attachment kind with non-empty bytes marks the mail as type "A". A
                  // foreground image found next sets type "I", so "I" wins when both are present.
                  if (true == (mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_FILE_ATTACHED), out item) ||
                               mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_ATTACH_INFO), out item)))
                  {
                     if (null != item.BytesValue && 0 != item.BytesValue.Length)
                     {
                        row.type = "A";
                        data.HasAttachments = true;
                     }
                  }

                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_FOREGROUND_IMAGE, ExtendedKinds.MIP_DATA_TEXT), out item))
                  {
                     // Email includes a width and height, originally with the image but has been dropped and attached in a cmd file (unused in this import)
                     data.HasLinksAndImages = true;
                     row.type = "I";
                  }

                  row.MarkAsSeen();

                  // The chrome byte picks the category; the good-mail flag check below can still
                  // override it.
                  switch (mail.chrome)
                  {
                     case (Byte)PfcDb.ReadPfc.MailTypes.official:
                        row.EmailCategory = Enums.EmailChromeCategory.Official;
                        break;

                     case (Byte)PfcDb.ReadPfc.MailTypes.certified:
                        row.EmailCategory = Enums.EmailChromeCategory.Certified;
                        break;

                     case (Byte)PfcDb.ReadPfc.MailTypes.voicemail:
                        row.EmailCategory = Enums.EmailChromeCategory.VoiceMail;
                        break;

                     default:
                        row.EmailCategory = Enums.EmailChromeCategory.None;
                        break;
                  }

                  // Details including the subject are logged only when the extra-logging test pref
                  // and the -LogUserData- feature flag are both set, or on the alpha release
                  // channel.
                  if (((PrefCache.Instance.GetPref("TestConfig.ImportExtraLogging", false, true)) && (FeatureFlags.Instance.HasFeatureFlag("-LogUserData-"))) ||
                       ("alpha" == UpdateHandler.ReleaseChannel))
                  {
                     _logger.Debug("EMAIL UID: {0}  Chrome Type: {1:X2}  Private Flags: {2:x9}  Subject: \"{3}\".", mail.dwCustomData, mail.chrome, mail.dwPrivateFlags, data.subject);
                  }

                  // Older versions of the legacy client sent all mail to the MIP_CATEGORY_OTHER bin if the flags 
                  // did not have the Good Mail flag set, even if there wasn't any indication the mail was suspicious.
                  // Newer versions with the flag will do this, but only if there is an indicator the mail is suspicious.
                  if (!mail.CheckFlag(PfcDb.PrivateFlags.MIPF_GOOD_MAIL_GOOD))
                  {
                     row.EmailCategory = Enums.EmailChromeCategory.UnknownMail;
                  }

                  Dictionary<String, String> idToUrl = new Dictionary<String, String>();

                  // Each item in the Next chain holds, from byte 8, a big-endian 16-bit length
                  // followed by the placeholder text, then another length and the id, starting
                  // length + 2 bytes after the first text. With length bytes 0x00 0x0C at
                  // positions 8 and 9, the placeholder is 12 characters taken from byte 10, and
                  // the next length is read at 10 + 12 + 2 = 24. Each id is mapped to its
                  // placeholder for StoreAttachment.
                  if (true == mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_EMBED_LIST), out item))
                  {
                     while (null != item)
                     {
                        int idx = 8;
                        Int16 length = (Int16)(item.BytesValue[idx++] << 8); length += item.BytesValue[idx++];
                        string placeholderString = PfcDb.ReadPfc.BytesToString(item.BytesValue, false, idx).Substring(0, length);

                        idx += length + 2;
                        length = (Int16)(item.BytesValue[idx++] << 8); length += item.BytesValue[idx++];
                        string idString = PfcDb.ReadPfc.BytesToString(item.BytesValue, false, idx).Substring(0, length);

                        idToUrl.Add(idString, placeholderString);
                        item = item.Next;
                     }
                  }

                  // Within this method the decoded title is used only by the log line below.
                  if (true == (mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_ATTACH_INFO), out item) ||
                               mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_FILE_ATTACHED), out item) ||
                               mail.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_BLOCK_DATA, ExtendedKinds.MIP_DATA_ATTACH_LIST), out item)))
                  {
                     // Don't know why the 17 bytes in there...  Just ignore them.
                     item.StrValue = PfcDb.ReadPfc.BytesToString(item.BytesValue, false, 18);
                     if (((PrefCache.Instance.GetPref("TestConfig.ImportExtraLogging", false, true)) && (FeatureFlags.Instance.HasFeatureFlag("-LogUserData-"))) ||
                          ("alpha" == UpdateHandler.ReleaseChannel))
                     {
                        _logger.Info("PFC object Kind: 0X{0:X3}  Extended Kind: 0X{1:X4} title: \"{2}\"  ", item.Kind, item.KindModifier, item.StrValue);
                     }
                  }

                  // Only do something if we got some actual resource data
                  if (null != mail.Content.Attachments)
                  {
                     // Each resource goes through StoreAttachment, which may rewrite data.body
                     // with download URLs, so this step comes before data is inserted below.
                     foreach (var resource in mail.Content.Attachments)
                     {
                        StoreAttachment(data, resource.Key, resource.Value.ToArray(), idToUrl, info);
                     }
                  }

                  // Finally, check and update the table
                  EmailData storedEmail = info.EmailTable.Where(elem => (elem.uid == row.uid)).SingleOrDefault();
                  // The two rows are checked separately, so a half-imported email gets only its
                  // missing row; inserts are batched by SubmitToDb.
                  if (null == storedEmail)
                  {
                     info.EmailTable.InsertOnSubmit(data);
                     SubmitToDb(info, false);
                  }

                  EmailRow storedRow = info.RowTable.Where(elem => (elem.uid == row.uid)).SingleOrDefault();
                  if (null == storedRow)
                  {
                     info.RowTable.InsertOnSubmit(row);
                     SubmitToDb(info, false);
                  }

                  AddEmailToFolder(emailUid, parentFolder, info);

                  if (data.HasAttachments)
                     mail.DropContent(reader); // dont keep in memory, attachments could be large
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "The EMAIL with the ID {0} failed to load.", emailUid);
         }
         return;
      }

      /// <summary>
      /// PfcReadin callback for mail. It always returns true, so the whole file is read. The mail
      /// root is a folder with dwCustomData 300 or, for a manually chosen PFC (ImportPfcParent), a
      /// parentless folder whose name ends in ".pfc". The root is renamed to the saved-mail
      /// resource text, so stored paths start from that text.
      /// </summary>
      bool HandleMailPfcObject(PfcDb.ReadPfc reader, PfcDb.ReadPfc.PfcObj parent, PfcDb.ReadPfc.PfcObj previousSibling, PfcDb.ReadPfc.PfcObj obj, object context)
      {
         if (obj == null)
         {
            return true;
         }
         ImportInfo info = context as ImportInfo;

         if (obj.IsFolder())
         {
            // Some users in an unconnected state (touch port error) have had .pfc mail imported in the body of "#E-Mail/Saved on My PC".
            // If the parent is null but there is matching text at # E-mail and .pfc is at the end, import it.
            if ((LocalSavedEmail == obj.dwCustomData)
               || ((true == info?.ImportPfcParent) && (null == parent) && (true == (obj.szText ?? "").ToLower().EndsWith(".pfc"))))
            {
               // Found the mail root first time, all the rest that exist are just a by product of iter order (dirs come before files)
               _localMailRoot = obj;
               _localMailRoot.szText = Resources.ReadMailSavedOnMyPcCommand;
            }
         }

         if (obj.IsFolder() && _localMailRoot != null)
         {
            // Applies only to a root found by the ".pfc" rule. Its direct child folders marked 200
            // are rejected, so they are not stored as mail folders.
            if ((LocalSavedEmail != _localMailRoot?.dwCustomData) && (_localMailRoot == parent) && (LocalSavedFavorites == obj.dwCustomData))
            {
               // Don't want any of these junk subfolders coming over.
               obj.Reject(true);
            }
         }

         // The read continues after the root is cleared, unlike in the favorites callbacks, so
         // archives and other objects later in the file are still seen as being outside the root.
         if (_localMailRoot != null && (object)previousSibling == _localMailRoot)
         {
            _localMailRoot = null;
         }

         // Downloaded-archive objects are handled anywhere in the file. The texts under the
         // EVERYONE_INVISIBLE and REPLY_TO kinds serve as file name and directory, and the
         // combined path is remembered for the uid so ImportMailFromPFC can tag that email after
         // the walk.
         if (obj.IsDownloadedArchive())
         {
            PfcDb.ReadPfc.ContentDataItem savName;
            PfcDb.ReadPfc.ContentDataItem savPath;
            obj.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_EVERYONE_INVISIBLE, ExtendedKinds.MIP_DATA_TEXT), out savName);
            obj.Content.Items.TryGetValue(PfcDb.ReadPfc.CreateKindId(DataKinds.MKEY_REPLY_TO, ExtendedKinds.MIP_DATA_TEXT), out savPath);
            if ((null != savName) && (null != savPath)
               && (false == String.IsNullOrWhiteSpace(savName.StrValue)) && (false == String.IsNullOrWhiteSpace(savPath.StrValue)))
            {
               var fullPath = Path.Combine(savPath.StrValue, savName.StrValue);
               info.AttachedFiles.Add(obj.dwCustomData.ToString(), fullPath);
            }
         }
         else if (_localMailRoot != null)
         {
            if (obj.IsFolder())
            {
               _logger.Info("Folder to import: '{0}'  Parent Folder '{1}'", obj.szText, ((parent != null) && (parent.szText != null) ? parent.szText : ""));
               // A forced submit runs whenever the parent id changes, so rows queued for one
               // folder are written before objects of the next folder are handled.
               if (info.LastSavedParentId != obj.nParent) { SubmitToDb(info); info.LastSavedParentId = obj.nParent; }
               SaveLocalFolder(parent, obj, info);
            }
            else if (obj.IsEmail() && !parent.Rejected)
            {
               if (info.LastSavedParentId != obj.nParent) { SubmitToDb(info); info.LastSavedParentId = obj.nParent; }
               // Emails reach this point only when their parent folder is not rejected.
               SaveLocalEmail(reader, parent, obj, info);
            }
         }
         else if (obj.IsFolder())
         {
            if ((true == FeatureFlags.Instance.HasFeatureFlag("-LogUserData-")) ||
                ("alpha" == UpdateHandler.ReleaseChannel))
            {
               _logger.Info("Folder outside of localEmail to skip: '{0}'  Parent Folder '{1}'", obj.szText, ((parent != null) && (parent.szText != null) ? parent.szText : ""));
            }
            else
            {
               _logger.Info("Folder outside of localEmail to skip");
            }
         }

         return true; // continue the loop
      }

      /// <summary>
      /// Runs the mail walk for one PFC, then post-processes it. For each collected archive path,
      /// the email with that uid gets flag 32 added to adjustmentCode and the path stored, but only
      /// when its code is non-zero and it has attachments. A failure on one archive is logged and
      /// the rest continue. Afterwards the old-table conversion runs when the JWS API is in use,
      /// and remote mail folders are requested.
      /// </summary>
      bool ImportMailFromPFC(bool verbose, string pfcFilePath, string userName, ImportInfo info)
      {
         bool retVal = false;
         _localMailRoot = null;

         if (info.UserContext != null)
         {
            try
            {
               PfcDb.ReadPfc reader = new PfcDb.ReadPfc(verbose);
               using (FileStream fileStream = File.OpenRead(pfcFilePath))
               {
                  reader.PfcReadin(fileStream, HandleMailPfcObject, info);

                  // True here means the file was read, not that every email in it was stored.
                  retVal = true;
                  SubmitToDb(info);

                  foreach (var attachment in info.AttachedFiles)
                  {
                     try
                     {
                        // EmailTable is the table SaveLocalEmail fetched during the walk.
                        var row = info.EmailTable.Where(elem => (elem.uid == attachment.Key)).SingleOrDefault();

                        if ((0 != row?.adjustmentCode) && (true == row?.Attachments?.Any()))
                        {
                           row.adjustmentCode |= 32;
                           row.importedArchivePath = attachment.Value;
                        }
                     }
                     catch (Exception ex)
                     {
                        _logger.Error(ex, "ImportMailFromPFC exception while handling an attachment.");
                     }
                  }

                  SubmitToDb(info);

                  if (JwsSupport.UseJwsApi())
                  {
                     JwsConvertOldMail.ImportFromOldEmailTables(info.UserContext, userName, true);
                  }

                  EmailModel.Instance.RequestRemoteMailFolders(true);
               }
            }
            catch (Exception ex)
            {
               _logger.Error(ex, "ImportMailFromPFC unexpected exception while importing the PFC.");
            }
         }
         else
         {
            LogErrorWithHook("{1} unable to open the user DataContext for {0}.", userName, "ImportMailFromPFC");
         }
         return (retVal);
      }

      /// <summary>
      /// Opens the user's database for the call. If that user is the signed-in one (compared
      /// case-insensitively), EmailModel.CleanBadPrefixesAndLanravexIdsAfterImport runs for them
      /// while the context is still open.
      /// </summary>
      public bool ImportMailFromPFC(bool verbose, string pfcFilePath, string userName)
      {
         bool retVal = false;
         ImportInfo info = new ImportInfo();
         using (info.UserContext = Database.Instance.OpenUserContext(userName, true))
         {
            retVal = ImportMailFromPFC(verbose, pfcFilePath, userName, info);

            if (UserAccount.Active.IsSignedIn && (UserAccount.ActiveScreenname.ToLower() == userName.ToLower()))
            {
               EmailModel.CleanBadPrefixesAndLanravexIdsAfterImport(userName);
            }
         }
         return (retVal);
      }
      #endregion

      /// <summary>
      /// Lets callers compare against the highest version used by any import here.
      /// </summary>
      public static Int64 PfcImportVersion()
      {
         return ImportVersionHighest;
      }
       #endregion

      #region PFC file name checks
      /// <summary>
      /// Maps a chosen file to the PFC to read, or "" when it is not one; ".pfc" is kept. For the
      /// four extensions in removeExteinsions, the last four characters are dropped, so "Joe.abi"
      /// becomes "Joe". If that file does not exist, "Joe.PFC" is tried, and failing that "" is
      /// returned. For ".aut", 5, 6 and then 7 trailing characters are stripped until an existing
      /// file is found, so "Joe1.aut" tries "Joe" first. A name with no extension or a bare "."
      /// passes through; any other extension gives "".
      /// </summary>
      string AdjustPfcFileName(string inFileName)
      {
         string retVal = inFileName;
         String exten = Path.GetExtension(inFileName).ToLower();

         if (".pfc" != exten)
         {
            if (removeExteinsions.Contains(exten))
            {
               retVal = inFileName.Substring(0, inFileName.Length - 4);
               if (!File.Exists(retVal))
               {
                  retVal += ".PFC";
                  if (!File.Exists(retVal))
                     retVal = "";
               }
            }
            else if (".aut" == exten)
            {
               for (int i = 5; i < 8; ++i)
               {
                  retVal = inFileName.Substring(0, inFileName.Length - i);
                  if (File.Exists(retVal))
                     break;
                  retVal = "";
               }
            }
            else if ("." != exten && !String.IsNullOrEmpty(exten))
            {
               retVal = "";
            }
         }

         return retVal;
      }

      /// <summary>
      /// Determines if the string only has numbers in it
      /// </summary>
      /// <param name="str">The string to check</param>
      /// <returns>True if it has only numbers, false otherwise</returns>
      Boolean IsDigitsOnly(string str)
      {
         // An empty string contains no non-digit and counts as digits only, so GetUserName skips
         // empty pieces the same way it skips numbers.
         string input = str;
         for (int i = 0; i < input.Length; ++i)
         {
            char c = input[i];
            if (c < '0' || c > '9')
               return false;
         }
         return true;
      }

      /// <summary>
      /// "mail.pfc" in any case yields "", and for a ".pfc" file the caller replaces the result
      /// with the active screen name anyway. Otherwise the name without extension is split on
      /// spaces and the last piece that is not all digits wins: "joe 2" gives "joe", and "joe smith
      /// 3" gives "smith". A name made only of digit pieces gives "".
      /// </summary>
      string GetUserName(string inFileName)
      {
         string retVal;
         if ("mail.pfc" == Path.GetFileName(inFileName).ToLower())
         {
            // Stupid special case...  This is the screen name of the current user.
            return "";
         }
         retVal = Path.GetFileNameWithoutExtension(inFileName);

         // Legacy writes pfcs with a numeric already that can confuse us
         string[] name_pieces = retVal.Split(' ');
         if (1 < name_pieces.Count())
         {
            retVal = "";
            for (int i = (name_pieces.Count() - 1); string.IsNullOrEmpty(retVal) && (0 <= i); --i)
            {
               if (false == IsDigitsOnly(name_pieces[i]))
               {
                  retVal = name_pieces[i];
               }
            }
         }
         return retVal;
      }

      /// <summary>
      /// Imports favorites and then mail from each file into the database of the user the file
      /// belongs to. At most one confirmation dialog is shown, and its answer applies to every
      /// later file. OK imports, No marks both versions done for that user, and any other answer
      /// returns false at once without the completion event. markAllImported writes the global
      /// prefs only when every file was counted as attempted. The result is true when at least one
      /// part succeeded.
      /// </summary>
      bool InternalImportPfcFiles(IEnumerable<string> allFileNames, bool ifNeeded = true, bool markAllImported = false, bool forcedImport = false)
      {
         // We need the UserAccount refs to initalize the Database context.  The user is always based off the filename, however.
         Boolean retVal = false;
         // 0 means no answer yet. A forced import starts at OK, so no dialog is shown for it.
         MessageBoxEx.SelectedButton showUserConf = (forcedImport ? MessageBoxEx.SelectedButton.OK : 0);
         String displayPath = "";
         Int32 countAttempted = 0;
         Boolean dialogShown = false;
         Boolean spinnerShown = false;

         foreach (string fileName in allFileNames)
         {
            String userName;

            if (false == String.IsNullOrEmpty(fileName))
            {
               userName = GetUserName(fileName);
               // displayPath ends up as the directory of the last non-empty name, and it is shown
               // in the dialogs.
               displayPath = Path.GetDirectoryName(fileName);

               String fileExten = Path.GetExtension(fileName).ToLower();
               if (".pfc" == fileExten)
               {
                  // A file with a .pfc extension is always imported for the active user, whatever
                  // its name.
                  userName = UserAccount.ActiveScreenname;
               }

               try
               {
                  if (!String.IsNullOrWhiteSpace(userName))
                  {
                     if (File.Exists(fileName))
                     {
                        ImportInfo info = new ImportInfo();
                        info.PfcTimeStamp = System.IO.File.GetLastWriteTime(fileName);
                        if (".pfc" == fileExten)
                        {
                           // A manually chosen PFC goes under a dated folder built from the
                           // imported-folder resource. ImportPfcParent lets HandleMailPfcObject
                           // treat the file's own top folder as the mail root.
                           info.ForcedRootFolder = string.Format(Properties.Resources.ImportedPfcFolder,
                                                                  Resources.LocalEmailRoot,
                                                                  "\n",
                                                                  DateTime.Now.ToShortDateString());
                           info.ImportPfcParent = true;
                        }

                        int attemptCounter = countAttempted; // contextOnError may close over the db and ref, which results in checking against count messing up
                        using (info.UserContext = Database.Instance.OpenUserContext(userName, true))
                        {
                           // These are per-user prefs, unlike the global ones NeedsImport reads.
                           // With ifNeeded false both start at 0, so both parts are due.
                           Int64 importedVersionMail = (ifNeeded == true ? PrefCache.Instance.GetPref("MailImportedVersion", 0L, userName) : 0L);
                           Int64 importedVersionFavorites = (ifNeeded == true ? PrefCache.Instance.GetPref("FavoritesImportedVersion", 0L, userName) : 0L);
                           if (forcedImport || ImportVersionMail > importedVersionMail || ImportVersionFavorites > importedVersionFavorites)
                           {
                              dialogShown = true;

                              // Only needed once if no more than one user account is being looped through
                              if (showUserConf == 0)
                              {
                                 showUserConf = DialogHandler.ShowLanravexMessage(
                                    Properties.Resources.MailImportAvailableTitle,
                                    string.Format(Properties.Resources.MailImportAvailableMessage, displayPath),
                                       (ifNeeded ? Properties.Resources.ImportPutOff : ""),
                                       ifNeeded,
                                       true);
                              }

                              if (MessageBoxEx.SelectedButton.OK == showUserConf)
                              {
                                 _logger.Info("Importing EMAIL from: {0}", fileName);
                                 if (false == spinnerShown)
                                 {
                                    spinnerShown = true;
                                    CommandHandler.Instance.HandleCommand("showImportProgressMessage", null);
                                 }
                                 if (forcedImport)
                                 {
                                    importedVersionFavorites = 0;
                                 }
                                 // Favorites are imported before mail, from the same file and
                                 // info. Each part records its own version only when it succeeds,
                                 // so a failed part is due again next time.
                                 if ((ImportVersionFavorites > importedVersionFavorites) && ImportFavoritesFromPFC(!ifNeeded, fileName, userName, info))
                                 {
                                    retVal = true;
                                    PrefCache.Instance.SetPref("FavoritesImportedVersion", ImportVersionFavorites, info.UserContext.UserName);
                                 }
                                 if (forcedImport)
                                 {
                                    importedVersionMail = 0;
                                 }
                                 if ((ImportVersionMail > importedVersionMail) && ImportMailFromPFC(!ifNeeded, fileName, userName, info))
                                 {
                                    retVal = true;
                                    PrefCache.Instance.SetPref("MailImportedVersion", ImportVersionMail, info.UserContext.UserName);
                                 }

                                 countAttempted++;
                                 _logger.Info("Finished Importing EMAIL from: {0}", fileName);
                              }
                              // User declined the import, don't ask again for this user
                              else if (MessageBoxEx.SelectedButton.No == showUserConf)
                              {
                                 // Counted as attempted without importing anything, so
                                 // markAllImported can still fire.
                                 PrefCache.Instance.SetPref("MailImportedVersion", ImportVersionMail, info.UserContext.UserName);
                                 PrefCache.Instance.SetPref("FavoritesImportedVersion", ImportVersionFavorites, info.UserContext.UserName);
                                 countAttempted++;
                              }
                              // User didn't say OK
                              else
                              {
                                 // Interupt oportunity.
                                 return (false);
                              }
                           }
                           else
                           {
                              // Already improted...
                              countAttempted++;
                           }
                        } // End using (info.UserContext = Database.Instance.OpenUserContext(userName, true))

                        // info.UserContext.Dispose() will clear savenames for the "PFC account" if it isn't there, this keeps it.
                        if (forcedImport && (attemptCounter < countAttempted))
                        {
                           // Ignore result...  Already exists in the database.
                           Database.Instance.WithContext(contextOnError: true, block: (DataContext globalContext) =>
                           {
                              // Runs only for a forced import that counted this file. It adds the
                              // user to the global users table with auto sign-on off and leaves an
                              // existing row untouched.
                              Database.Instance.Execute(@"INSERT OR IGNORE INTO users (screenname, autosignon, lastused) VALUES (@p0, 0, 0);", globalContext, "p", userName);
                           });
                        }
                     }
                     else
                     {
                        // File is no longer there...  Don't hang up the notice at this point.
                        countAttempted++;
                     }
                  }
               }
               catch (Exception ex)
               {
                  _logger.Fatal(ex, "Exception importing mail for user name: {0}", userName);
               }
            }
         } // End foreach (string fileNameToAttempt in allFileNames)

         // Files skipped for an empty name or user, or that threw, are never counted. Three files
         // with one skipped give 2 < 3, so the global prefs stay unset.
         if (markAllImported && (countAttempted >= allFileNames.Count()))
         {
            PrefCache.Instance.SetPref("MailImportedVersion", ImportVersionMail, true);
            PrefCache.Instance.SetPref("FavoritesImportedVersion", ImportVersionFavorites, true);
         }

         try
         {
            // MailImportCompleted is published on every path that reaches this point. The done
            // dialog appears only when something was imported or the user accepted, and never for
            // a forced import.
            GlobalEventHandler.Instance.GetEvent<MailImportCompleted>().Publish(null);

            if (spinnerShown || (dialogShown && (MessageBoxEx.SelectedButton.OK == showUserConf)))
            {
               if (!forcedImport)
               {
                  DialogHandler.ShowLanravexMessage(Properties.Resources.ImportEndedTitle,
                     string.Format(Properties.Resources.ImportEndedMessage, displayPath));
               }
            }
         }
         catch (Exception ex)
         {
            _logger.Fatal(ex, "Exception closing email progress spinner, or opening done dialog.");
         }

         return (retVal);
      }

      /// <summary>
      /// Entry point for files chosen by the user. Each name in the caller's array is replaced in
      /// place by its AdjustPfcFileName result, and the rejected originals are listed under the
      /// not-a-PFC resource text. The remaining names, without empties and exact duplicates, are
      /// imported on a pool thread as a forced import. Local folders are then reloaded, and one
      /// dialog reports the errors, the imported files, or both.
      /// </summary>
      public void ImportPfcFiles(params string[] fileNames)
      {
         StringBuilder NotPfcErrors = new StringBuilder();
         for (int i = 0; i < fileNames.Length; ++i)
         {
            string currFileName = fileNames[i];
            fileNames[i] = AdjustPfcFileName(currFileName);
            if (String.IsNullOrEmpty(fileNames[i]))
            {
               if (0 == NotPfcErrors.Length)
               {
                  NotPfcErrors.Append(Properties.Resources.LegacyImportNotAPfc);
                  NotPfcErrors.Append("\r\n");
               }
               NotPfcErrors.Append(currFileName);
               NotPfcErrors.Append("\r\n");
            }
         }

         // Condense non null items, using LINQ queries can result in a lazily evaluated collection
         IEnumerable<string> condensed = fileNames.ToList().Where(item => !String.IsNullOrEmpty(item)).Distinct();

         Task.Run(() =>
         {
            Boolean finishedWithImport = false;
            StringBuilder finalMessage = new StringBuilder();

            // The code should be safe with an empty list, but don't make a mountain out of a molehill
            if (condensed.Any(myStr => !String.IsNullOrEmpty(myStr)))
            {
               // Assumption that if at least one is picked, the user is signed in as the pfc owner, the dialog handles
               // whether each user needs attention.
               finishedWithImport = InternalImportPfcFiles(condensed, true, false, true);
               // forcedImport skips both the dialog and the version checks. The success list names
               // every file passed, including files that had nothing new to import.
               if (finishedWithImport)
               {
                  finalMessage.Append(Properties.Resources.ImportSuccessFilesMessage);
                  foreach (var filename in condensed)
                  {
                     finalMessage.Append("\r\n");
                     finalMessage.Append(filename);
                  }
               }
            }

            EmailModel.Instance.ReloadLocalFolders();

            // When some names were rejected, the error dialog also carries the success text, so
            // only one dialog is shown.
            if (0 < NotPfcErrors.Length)
            {
               NotPfcErrors.Append("\r\n");
               NotPfcErrors.Append(finalMessage);
               DialogHandler.ShowLanravexMessage(Resources.LegacyImportErrorTitle, NotPfcErrors.ToString(), null);
            }
            else if (finishedWithImport)
            {
               DialogHandler.ShowLanravexMessage(Properties.Resources.ImportEndedTitle, finalMessage.ToString(), null);
            }
         });
      }
#endregion

      #region Import Mail
      /// <summary>
      /// Imports mail and favorites for every account in the global users table, from files named
      /// after each screen name under the first install's Organize folder. The paths have no
      /// extension, so GetUserName returns the screen name as is unless it contains spaces. Global
      /// prefs are written when every file was attempted. Returns false when no install is found.
      /// </summary>
      public Boolean ImportMail(Boolean ifNeeded, List<LegacyClientLocator.ClientInstall> installs = null)
      {
         Boolean retVal = false;

         // Can be called from a button, e.g.
         if (null == installs)
         {
            installs = LegacyClientLocator.GetInstalls();
         }
         if (null != installs && 0 < installs.Count)
         {
            // Open the global database
            using (var globalContext = Database.Instance.OpenGlobalContext())
            {
               List<String> relativePaths = new List<String>();
               // Only account names are read, and every name is joined to installs[0], whichever
               // install the account came from.
               var accountRows = Database.Instance.GetTable<UserAccount>(globalContext).Select(account => (account.Screenname));
               foreach (var name in accountRows)
               {
                  relativePaths.Add(Path.Combine(installs[0].AppDataPath, @"Organize", name));
               }
               retVal = InternalImportPfcFiles(relativePaths, ifNeeded, true);
            }
            GlobalEventHandler.Instance.GetEvent<MailImportCompleted>().Publish(null);
         }
         return (retVal);
      }
      #endregion

      #region Legacy state checking and clearing
      /// <summary>
      /// Scans top-level windows by walking the desktop's children, comparing each class name with
      /// the two frame names. A hidden frame means fast start and outranks a visible frame; no
      /// frame at all means not running.
      /// </summary>
      public static LegacyRunningState IsLANRAVEXClientRunning()
      {
         bool visibleLanravexFrame = false;
         bool hiddenLanravexFrame = false;
         LegacyRunningState retVal;

         for (IntPtr h = Win32API.GetWindow(Win32API.GetDesktopWindow(), Win32API.GW_CHILD); h != IntPtr.Zero; h = Win32API.GetWindow(h, Win32API.GW_HWNDNEXT))
         {
            StringBuilder path = new StringBuilder(256);
            Win32API.GetClassName(h, path, path.Capacity);

            if (string.Compare(path.ToString(), "LANRAVEX Frame") == 0 || string.Compare(path.ToString(), "LANRAVEX Frame25") == 0)
            {
               ulong winStyle = Win32API.GetWindowLong(h, Win32API.GWL_STYLE);
               long winVis = Win32API.WS_VISIBLE;
               if ((winStyle & (ulong)winVis) != (ulong)winVis)
               {
                  hiddenLanravexFrame = true;
               }
               else
               {
                  visibleLanravexFrame = true;
               }
            }
         }
         retVal = LegacyRunningState.NoLegacyRunning;
         if (hiddenLanravexFrame)
         {
            retVal = LegacyRunningState.LegacyFastStart;
         }
         else if (visibleLanravexFrame)
         {
            retVal = LegacyRunningState.LegacyRunning;
         }

         return retVal;
      }

      /// <summary>
      /// A fast-start client is shut down without asking; a visible one is shut down only after the
      /// user presses OK, and Cancel returns false. After a shutdown attempt the state must be
      /// NoLegacyRunning. Finally all four global mutexes must be taken, and true means they stay
      /// held until this object is disposed.
      /// </summary>
      public async Task<Boolean> LockOutLegacyClientsAsync()
      {
         LegacyRunningState rc = IsLANRAVEXClientRunning();
         bool bKillLegacyClient = false;

         if (LegacyRunningState.LegacyFastStart == rc)
         {
            _logger.Info("Legacy application running in fast start.");
            bKillLegacyClient = true;
         }
         else if (LegacyRunningState.LegacyRunning == rc)
         {
            _logger.Info("Legacy application running normally.");
            if (MessageBoxResult.OK == DialogHandler.ShowMessage(Resources.QuitLegacyAppCaption, Resources.QuitLegacyApp, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation))
            {
               bKillLegacyClient = true;
            }
            else
            {
               return false; // Don't continue on for the install.
            }
         }

         if (bKillLegacyClient)
         {
            rc = await ShutdownLegacyClientAsync();
         }

         if ((bKillLegacyClient) && (LegacyRunningState.NoLegacyRunning != rc))
         {
            _logger.Info("Failed to shutdown the legacy client.");
            DialogHandler.ShowMessage(Resources.QuitLegacyFailedCaption, Resources.QuitLegacyFailed, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
         }

         // Lock the mutexs.
         if (LockAllLANRAVEXMutexes())
         {
            // LockAllLANRAVEXMutexes returns true when a lock could not be taken.
            _logger.Info("Couldn't lock out legacy, appears to be an instance running in another session");
            return false;
         }

         // We've successfully locked out the legecy client and installers
         return true;
      }

      /// <summary>
      /// Posts a message to the window of class "_LANRAVEX_EXAPI" when one exists. It then polls
      /// the app mutex every 500 ms for up to the pref's count of attempts, 20 by default, i.e.
      /// about 10 seconds. If the mutex is still held after the last try, the result is
      /// LegacyRunning; otherwise the window scan decides.
      /// </summary>
      public async Task<LegacyRunningState> ShutdownLegacyClientAsync()
      {
         IntPtr hwnd = Win32API.FindWindow("_LANRAVEX_EXAPI", "");
         if (hwnd != IntPtr.Zero)
         {
            Win32API.PostMessage(hwnd, 0x0E28, IntPtr.Zero, IntPtr.Zero);
         }

         long maxAttempts = PrefCache.Instance.GetPref("Pref.LockForImportMaxAttempts", 20L, true);
         while (!CheckLANRAVEXAppMutex() && (0 < (maxAttempts)))
         {
            await Task.Delay(500);
            --maxAttempts;
         }

         if (0 == maxAttempts && !CheckLANRAVEXAppMutex())
         {
            return LegacyRunningState.LegacyRunning;
         }

         return IsLANRAVEXClientRunning();
      }

       #endregion

      #region Lock legacy mutex's
      /// <summary>
      /// Creating a named mutex with initiallyOwned true grants ownership only when it did not
      /// exist yet, and createdNew reports that. The handle is kept in the field even when another
      /// process already had the mutex, so ReleaseAllMutexes disposes it either way.
      /// </summary>
      private bool LockShuttingDownMutex()
      {
         bool retVal = false;
         try
         {
            bool createdNew;
            _lanravex_shutting_down_Mutex = new System.Threading.Mutex(true, @"Global\WaolShuttingdownMutex", out createdNew);
            retVal = createdNew;
         }
         catch (AbandonedMutexException)
         {
            _logger.Info("Shutdown mutex was previously abandoned");
         }
         catch (UnauthorizedAccessException)
         {
            _logger.Info("Unauthorized access while locking Shutdown mutex");
         }
         catch (Exception ex)
         {
            _logger.Info(ex, "Exception while locking Shutdown mutex");
         }
         return retVal;
      }

      /// <summary>
      /// Probes the legacy app mutex without keeping it. The result is true only when this call
      /// created the mutex, in which case it is released and disposed at once. Any exception,
      /// including an abandoned mutex, gives false, which counts as still held.
      /// </summary>
      private bool CheckLANRAVEXAppMutex()
      {
         bool retVal = false;
         try
         {
            bool createdNew;
            using (System.Threading.Mutex appMutex = new System.Threading.Mutex(true, @"Global\_LANRAVEX_AppMutex", out createdNew))
            {
               if (createdNew)
               {
                  retVal = true; 
                  appMutex.ReleaseMutex();
               }
            }
         }
         catch (AbandonedMutexException)
         {
            _logger.Info("LANRAVEX app mutex was previously abandoned");
         }
         catch (UnauthorizedAccessException)
         {
            _logger.Info("Unauthorized access while checking LANRAVEX app mutex");
         }
         catch (Exception ex)
         {
            _logger.Info(ex, "Exception while locking LANRAVEX app mutex");
         }
         return retVal;
      }

      /// <summary>
      /// Same create-and-own pattern as LockShuttingDownMutex; the handle is held in the field
      /// until ReleaseAllMutexes.
      /// </summary>
      private bool LockLANRAVEXAppMutex()
      {
         bool retVal = false;
         try
         {
            bool createdNew;
            _lanravex_app_Mutex = new System.Threading.Mutex(true, @"Global\_LANRAVEX_AppMutex", out createdNew);
            retVal = createdNew;
         }
         catch (AbandonedMutexException)
         {
            _logger.Info("LANRAVEX app mutex was previously abandoned");
         }
         catch (UnauthorizedAccessException)
         {
            _logger.Info("Unauthorized access while locking LANRAVEX app mutex");
         }
         catch (Exception ex)
         {
            _logger.Info(ex, "Exception while locking LANRAVEX app mutex");
         }
         return retVal;
      }

      /// <summary>
      /// Same create-and-own pattern, for the installer mutex.
      /// </summary>
      private bool LockInstallerMutex()
      {
         bool retVal = false;
         try
         {
            bool createdNew;
            _lanravex_inst_Mutex = new System.Threading.Mutex(true, @"Global\LANRAVEXInst", out createdNew);
            retVal = createdNew;
         }
         catch (AbandonedMutexException)
         {
            _logger.Info("Installer mutex was previously abandoned");
         }
         catch (UnauthorizedAccessException)
         {
            _logger.Info("Unauthorized access while locking Installer mutex");
         }
         catch (Exception ex)
         {
            _logger.Info(ex, "Exception while locking Installer mutex");
         }
         return retVal;
      }

      /// <summary>
      /// Same create-and-own pattern, for the uninstaller mutex.
      /// </summary>
      private bool LockUninstallerMutex()
      {
         bool retVal = false;
         try
         {
            bool createdNew;
            _lanravex_uninst_Mutex = new System.Threading.Mutex(true, @"Global\LANRAVEXUninst", out createdNew);
            retVal = createdNew;
         }
         catch (AbandonedMutexException)
         {
            _logger.Info("Uninstall mutex was previously abandoned");
         }
         catch (UnauthorizedAccessException)
         {
            _logger.Info("Unauthorized access while locking Uninstaller mutex");
         }
         catch (Exception ex)
         {
            _logger.Info(ex, "Exception while locking Uninstaller mutex");
         }
         return retVal;
      }

      /// <summary>
      /// Takes the four mutexes in order and stops at the first one that was not newly created;
      /// later ones are then not attempted, while earlier handles stay in their fields. It returns
      /// true when any lock failed (after showing the other-session dialog) and also when an
      /// exception escapes. False means all four are held.
      /// </summary>
      private bool LockAllLANRAVEXMutexes()
      {
         bool retVal = true;
         try
         {
            if (!LockLANRAVEXAppMutex() || !LockInstallerMutex() || !LockUninstallerMutex() || !LockShuttingDownMutex())
            {
               DialogHandler.ShowMessage(Resources.LegacyRunningInAnotherSessionCaption, Resources.LegacyRunningInAnotherSession, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
               retVal = false;
            }
         }
         catch (Exception ex)
         {
            _logger.Error(ex, "Caught exception while locking legacy mutexes.");
         }
         return retVal;
      }
      #endregion

      #region Unlock all mutexes
      /// <summary>
      /// ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
      /// for example a handle opened on an existing one; that case is ignored.
      /// </summary>
      private static void ReleaseIfOwned(Mutex mutex)
      {
         try
         {
            mutex.ReleaseMutex();
         }
         catch (ApplicationException)
         {
            // Not owned by this thread, nothing to release
         }
      }

      /// <summary>
      /// Releases and disposes each held mutex and clears its field, so a second call does nothing.
      /// </summary>
      private void ReleaseAllMutexes()
      {
         if (_lanravex_app_Mutex != null)
         {
            ReleaseIfOwned(_lanravex_app_Mutex);
            _lanravex_app_Mutex.Dispose();
            _lanravex_app_Mutex = null;
         }
         if (_lanravex_inst_Mutex != null)
         {
            ReleaseIfOwned(_lanravex_inst_Mutex);
            _lanravex_inst_Mutex.Dispose();
            _lanravex_inst_Mutex = null;
         }
         if (_lanravex_uninst_Mutex != null)
         {
            ReleaseIfOwned(_lanravex_uninst_Mutex);
            _lanravex_uninst_Mutex.Dispose();
            _lanravex_uninst_Mutex = null;
         }
         if (_lanravex_shutting_down_Mutex != null)
         {
            ReleaseIfOwned(_lanravex_shutting_down_Mutex);
            _lanravex_shutting_down_Mutex.Dispose();
            _lanravex_shutting_down_Mutex = null;
         }
      }
      #endregion

      /// <summary>
      /// Result of the window scan; LegacyFastStart means a hidden legacy frame exists.
      /// </summary>
      public enum LegacyRunningState
      {
         NoLegacyRunning,
         LegacyRunning,
         LegacyFastStart
      };
   }
}
