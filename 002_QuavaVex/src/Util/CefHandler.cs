/*
 * Starts the embedded Chromium runtime through CefSharp, serves the app's custom URL schemes to
 * it, and later shuts it down and wipes its cache. InitCef builds CefSettings from preferences,
 * the cobrand and the current culture, registers one handler factory per scheme, checks the
 * runtime files and calls Cef.Initialize. Each scheme request gets a new StreamSchemeHandler
 * subclass: it fills _fileStreamData on a worker task, signals CEF's callback, and then streams
 * the body through an IConvertibleToStream wrapper. ShutdownAndCleanupCache shuts CEF down,
 * releases the cached zip archive and empties the cache folder. A ".dead" marker file in that
 * folder makes the next InitCef force another cleanup when a wipe does not finish. Static fields
 * carry state between calls: _cachePath from InitCef to the cleanup code, the last-opened zip
 * archive across waol-embed requests, and the detected plugin info for the version checks.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Jws;
using QuavaVex.Models;
using QuavaVex.Models.FileDownloads;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using CefSharp;
using CefSharp.Callback;
using NLog;
using NuGet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web;
using HttpUtility = System.Web.HttpUtility;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Security;
using System.Web.Script.Serialization;
using CefSharp.WinForms;
using System.Web.UI.WebControls;

namespace QuavaVex.Util
{
    /// <summary>
    /// Holds the CEF start-up and shutdown logic and the nested scheme handlers. Most members are
    /// static; only InitCef and DeleteCookies need the shared Instance.
    /// </summary>
    public class CefHandler
    {
        /// <summary>
        /// Scheme names that the handlers compare against Uri.Scheme and that the factories report
        /// as SchemeName at registration. The embed scheme serves both entries of embedded zip
        /// resources and local image files.
        /// </summary>
        public const string DbScheme = "waol-db";
        public const string ZipAndLocalImageScheme = "waol-embed";
        public const string ResourceScheme = "waol-res";
        public const string AuthScheme = "waol-app";
        public const string AttachmentScheme = "waol-att";

        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static CefHandler _instance;
        /// <summary>
        /// Set by InitCef only when AdjustCachePath returns a non-null path, and otherwise left
        /// null. DeleteLargeVisitedLinks, CleanupCache and ShutdownAndCleanupCache all check it
        /// before touching the disk, so they do nothing to the cache when no path is known.
        /// </summary>
        private static string _cachePath;

        static NLog.Logger _logger = NLog.LogManager.GetLogger("CefHandler");

        /// <summary>
        /// Creates the single CefHandler on the first get, then keeps returning that same object.
        /// </summary>
        public static CefHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CefHandler();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Exercises the blob scheme and the email store by hand. With empty args it stores an
        /// image and an HTML page from the HTMLResources folder as FileBlobData rows under fixed
        /// hashes, then opens a waol-db URL for the page. With args it treats them as an email uid,
        /// saves that mail locally and shows its body in a browser popup. A user who is not signed
        /// in gets the sign-on view instead.
        /// </summary>
        public static void TestWaolDb(CommandData commandData)
        {
            if (UserAccount.Active.IsSignedIn)
            {
                Database.Instance.WithUserContext(context =>
                {
                    var Table = Database.Instance.GetTable<FileBlobData>(context);

                    if (string.IsNullOrEmpty(commandData.args))
                    {
                        // Rows with these two hashes are deleted and submitted before the new
                        // inserts. The scheme handler looks rows up with SingleOrDefault, which
                        // would throw if a second run left two rows with the same name and hash.
                        var query = from row in Table where row.Hash == "_ABC123" || row.Hash == "_ABCD1234" select row;
                        Table.DeleteAllOnSubmit(query);
                        Database.Instance.Submit(context);

                        string imagPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "HTMLResources");
                        using (var inFileStream = new FileStream(Path.Combine(imagPath, @"EmojiArt\D83D-DE0B.png"), FileMode.Open))
                        using (var memStream = new MemoryStream())
                        {
                            inFileStream.CopyTo(memStream);
                            // The hash and name passed here are the values that the waol-db URL
                            // below sends as its hash and name parameters. The page row is built
                            // the same way below.
                            var newRow = new FileBlobData(memStream, "_ABC123", "___background_test_page/image/", "image", "png");
                            Table.InsertOnSubmit(newRow);
                        }
                        using (var inFileStream = new FileStream(Path.Combine(imagPath, @"Background.html"), FileMode.Open))
                        using (var memStream = new MemoryStream())
                        {
                            inFileStream.CopyTo(memStream);
                            var newRow = new FileBlobData(memStream, "_ABCD1234", "___background_test_page/", "text", "html");
                            Table.InsertOnSubmit(newRow);
                        }
                        // This second submit commits both inserts before the page is requested,
                        // because the scheme handler reads the table through its own user context
                        // on a worker task.
                        Database.Instance.Submit(context);

                        // load the html page
                        CommandData cmdData = new CommandData("waol-db://filebyhash/?name=___background_test_page/&hash=_ABCD1234&fileName=waol-db%3A%2F%2Ffilebyhash%2F%3Fname%3D___background_test_page%2Fimage%2F%26hash%3D_ABC123");
                        // The fileName parameter URL-decodes to the waol-db URL of the image row
                        // (name ___background_test_page/image/, hash _ABC123). Requesting the page
                        // therefore makes a second request through the same handler.
                        CommandHandler.Instance.HandleCommand(cmdData, null);
                    }
                    else
                    {
                        //load mail from database and pop it up
                        EmailData.SaveLocal(commandData.args, context).GetAwaiter().OnCompleted(
                            () =>
                        {
                            // Runs after the SaveLocal task completes. SingleOrDefault gives null
                            // when no email has that uid, and then nothing is shown.
                            var Emails = Database.Instance.GetTable<EmailData>(context);
                            EmailData email = Emails.Where(x => x.uid == commandData.args).SingleOrDefault();
                            if (email != null)
                            {
                                // The command is a JSON string that names the BrowserPopup form
                                // and sets popup to true. The "as" cast yields null if
                                // HandleCommand returns anything else, and the next check skips
                                // that case.
                                var bwin = CommandHandler.Instance.HandleCommand(CommandHandler.Instance.StringToCommandData("{\"form\":\"QuavaVex.Views.BrowserPopup\",\"popup\":true}"), null) as BrowserPopup;
                                if (bwin != null)
                                {
                                    // The stored body is handed to the browser control as raw
                                    // HTML.
                                    bwin.GetBrowserControl().Html = email.body;
                                }
                            }
                        }
                        );
                    }
                });
            }
            else
            {
                CommandHandler.Instance.HandleCommand(new CommandData("QuavaVex.Views.SignOn"), null);
            }
        }

        private static void LineLogger([CallerLineNumber]int lineNumber = 0)
        {
        }

        /// <summary>
        /// When true, ShutdownAndCleanupCache and CleanupCache wipe the cache even without force.
        /// </summary>
        public static bool ShouldCleanupCacheOnExit { get; set; } = false;

        /// <summary>
        /// Runs in three guarded phases, each of which logs and rethrows any exception: cache and
        /// scheme setup, command-line and locale settings, and Cef.Initialize itself. Between the
        /// second and third phases, and only without a debugger, it checks for missing runtime
        /// files and throws "MissingCefFiles" after showing an error box. It returns false only
        /// when Cef.Initialize itself reports failure.
        /// </summary>
        public bool InitCef()
        {
            _logger.Warn("InitCef started.");
            var Settings = new CefSettings();
            LineLogger();
            try
            {
                string cacheKey;
                // The cache folder must be known before the settings go to CEF, because CachePath
                // is read only at initialization.
                var tempPath = Database.Instance.AdjustCachePath("\\cookies", out cacheKey);
                if (tempPath != null)
                {
                    // Kept in a static field so the later shutdown and cleanup calls can find the
                    // same folder.
                    _cachePath = tempPath;
                    Settings.CachePath = _cachePath;
                }

                LineLogger();
                // Runs after _cachePath is set; if it ran before, it would only log that the path
                // is unknown.
                DeleteLargeVisitedLinks();

                LineLogger();
                // A ".dead" marker means an earlier cleanup was requested but did not finish. One
                // forced pass without retries runs here, before CEF opens the cache files again.
                if (_cachePath != null && File.Exists(Path.Combine(_cachePath, ".dead")))
                {
                    CleanupCache(true, false);
                }

                LineLogger();
                // setup favicon root directory, must be done before setting up the scheme handlers..
                FavIconHandler.Instance.InitFavIconFolder();

                // setup my schemes for this CEF instance..
                LineLogger();
                // CEF calls the factory's Create for every request on the scheme, so each request
                // gets a new handler with its own _fileStreamData. The four registrations are
                // attachments, app resources, database blobs, and zip resources with local images.
                Settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = WaolAttachmentSchemeHandlerFactory.SchemeName,
                    SchemeHandlerFactory = new WaolAttachmentSchemeHandlerFactory()
                });
                Settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = WaolResSchemeHandlerFactory.SchemeName,
                    SchemeHandlerFactory = new WaolResSchemeHandlerFactory()
                });
                Settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = WaolFileBlobDataHandlerFactory.SchemeName,
                    SchemeHandlerFactory = new WaolFileBlobDataHandlerFactory()
                });
                Settings.RegisterScheme(new CefCustomScheme
                {
                    SchemeName = WaolZipResourceSchemeHandlerFactory.SchemeName,
                    SchemeHandlerFactory = new WaolZipResourceSchemeHandlerFactory()
                });
                LineLogger();
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "exception in initial CEF init.");
                throw;
            }

            try
            {
                LineLogger();

                //Load DevTools from CEF if we are in debug mode
                //NOTE: This HAS to be defined here because setting this later than this is ingored.
                if (Debugger.IsAttached)
                {
                    // Opens Chromium's remote DevTools on this port, only while a debugger is
                    // attached.
                    Settings.RemoteDebuggingPort = 8088;
                }

                // Extra flags from this preference are appended to the base flag list. An empty
                // value adds a trailing '|', and RemoveEmptyEntries drops it.
                var customFlags = PrefCache.Instance.GetPref("TestConfig.CefFlagsAditions", "");
                LineLogger();
                // Both preferences hold alternating name and value tokens separated by '|' or a
                // newline. For example, the default plus a custom "disable-gpu|1" splits into four
                // tokens and yields two command-line arguments.
                var flags = (PrefCache.Instance.GetPref("TestConfig.CefFlags",
                    "enable-widevine-cdm|1") + "|" + customFlags).
                    Split(new char[] { '|', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                LineLogger();
                // Steps two tokens at a time and stops before the last token when the count is
                // odd. With three tokens only tokens 0 and 1 are added, and a name left without a
                // value is ignored.
                for (int i = 0; i < flags.Length - 1; i += 2)
                {
                    Settings.CefCommandLineArgs.Add(flags[i], flags[i + 1]);
                }

                LineLogger();
                // Forces the renderer's accessibility tree when a screen reader is running, or
                // when the user preference asks for it.
                if (Win32API.IsScreenReaderOn() || PrefCache.Instance.GetPref("pref.ForceAccessibility", false))
                {
                    Settings.CefCommandLineArgs.Add("force-renderer-accessibility", "1");
                }

                LineLogger();
                if (PrefCache.Instance.GetPref("TestConfig.DisableProxy", false))
                {
                    Settings.CefCommandLineArgs.Add("no-proxy-server", "1");
                }

                Settings.CefCommandLineArgs.Add("touch-events", "1");

                Settings.CefCommandLineArgs.Add("plugin-policy", "allow");
                Settings.CefCommandLineArgs.Add("enable-system-flash");

                LineLogger();
                // The CEF log level comes from a preference, defaulting to 4. A value below 0 or
                // above 99 becomes 99: -1 and 150 both end as 99, while 2 is kept. The number is
                // cast straight to LogSeverity.
                var logsev = PrefCache.Instance.GetPref("pref.CEFLogLevel", 4L);
                LineLogger();

                if (logsev < 0 || logsev > 99)
                {
                    logsev = 99;
                }

                Settings.LogSeverity = (LogSeverity)logsev;
                Settings.UncaughtExceptionStackSize = 10;

                LineLogger();
                // The product version becomes part of the browser's user agent; see
                // GetUserAgentStringProductVersion for how it is built.
                Settings.ProductVersion = GetUserAgentStringProductVersion();
                LineLogger();
                var cobrand = UpdateHandler.Cobrand;

                LineLogger();
                // Picks CEF's UI locale from the cobrand. de-de gives "de", en-ca gives "en-US",
                // en-gb gives "en-GB", and the three en-us-* cobrands below give "en-US". Any
                // other cobrand leaves Locale unassigned.
                if (cobrand.Equals("en-gb", StringComparison.InvariantCultureIgnoreCase) ||
                    cobrand.Equals("en-ca", StringComparison.InvariantCultureIgnoreCase) ||
                    cobrand.Equals("de-de", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (cobrand.Equals("de-de", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Settings.Locale = "de";
                    }
                    else if (cobrand.Equals("en-ca", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Settings.Locale = "en-US";
                    }
                    else
                    {
                        Settings.Locale = "en-GB";
                    }
                }
                else if (cobrand.Equals("en-us-cs", StringComparison.InvariantCultureIgnoreCase) ||
                    cobrand.Equals("en-us-yo", StringComparison.InvariantCultureIgnoreCase) ||
                    cobrand.Equals("en-us-dg", StringComparison.InvariantCultureIgnoreCase))
                {
                    Settings.Locale = "en-US";
                }

                LineLogger();
                // Builds Accept-Language only when the cobrand or the thread culture differs from
                // en-us. When both differ, the culture replaces the cobrand: cobrand de-de with
                // culture de-DE gives "de-DE,en-US,en". Cobrand en-gb with culture en-US gives
                // "en-gb,en-US,en". When both are en-us, the list is not set at all.
                if (!cobrand.Equals("en-us", StringComparison.InvariantCultureIgnoreCase) ||
                    !Thread.CurrentThread.CurrentCulture.Name.Equals("en-us", StringComparison.InvariantCultureIgnoreCase))
                {
                    LineLogger();

                    string instance = string.Empty;
                    if (!cobrand.Equals("en-us", StringComparison.InvariantCultureIgnoreCase))
                    {
                        instance = $"{cobrand},";
                    }

                    if (!Thread.CurrentThread.CurrentCulture.Name.Equals("en-us", StringComparison.InvariantCultureIgnoreCase))
                    {
                        instance = $"{Thread.CurrentThread.CurrentCulture.Name},";
                    }

                    instance = $"{instance}en-US,en";
                    Settings.AcceptLanguageList = instance;
                }

                LineLogger();
                if (PrefCache.Instance.GetPref("BrowserPref.EnableHighDPI", true))
                {
                    // High-DPI support is turned on before Cef.Initialize, while the preference
                    // defaults to on.
                    Cef.EnableHighDPISupport();
                }

                LineLogger();
                if (PrefCache.Instance.GetPref("BrowserPref.DisableGpuAcceleration", false))
                {
                    Settings.DisableGpuAcceleration();
                }
                LineLogger();
                // Browser subprocesses end when this process ends. Because ShutdownOnExit is
                // turned off below, Cef.Shutdown runs only when ShutdownCEF is called.
                CefSharpSettings.SubprocessExitIfParentProcessClosed = true;

                // IMPORTANT: This turns off the CEF provided WCF call to shutdown.
                //Cef.Shutdown() on the application main thread... 
                CefSharpSettings.ShutdownOnExit = false;
                CefSharpSettings.WcfTimeout = TimeSpan.Zero;
            }
            catch(Exception ex)
            {
                _logger.Warn(ex, "Exception while prepping CEF settings.");
                throw;
            }

            // The check is skipped under a debugger. Cef.Initialize is always called with
            // performDependencyCheck false, so CefSharp does not repeat the check.
            if (!Debugger.IsAttached)
            {
                LineLogger();

                List<string> missingFiles = new List<string>();
                /********************
                 * This code follows the initialization code in CefSharp.
                 * It was moved here, because the dependency checking occurs
                 * on the call to InitializeWithSettings(settings)
                 * *******************/
                var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                {
                    LineLogger();

                    var applicationPath = Path.GetDirectoryName(executingAssembly.Location);
                    LineLogger();

                    // An empty Locale falls back to en-US, so for cobrands that set no locale the
                    // checked pack file is locales\en-US.pak.
                    var cultureInfo = Settings.Locale;
                    if (string.IsNullOrEmpty(cultureInfo))
                    {
                        cultureInfo = "en-US";
                    }
                    LineLogger();

                    var localeDirPath = Settings.LocalesDirPath;
                    if (string.IsNullOrEmpty(localeDirPath))
                    {
                        localeDirPath = "locales";
                    }
                    LineLogger();

                    var resourcesDirPath = Settings.ResourcesDirPath;
                    if (string.IsNullOrEmpty(resourcesDirPath))
                    {
                        // Without a configured resources folder, the resource packs are expected
                        // beside the executing assembly.
                        resourcesDirPath = applicationPath;
                    }
                    LineLogger();

                    // Returns the dependency files that were not found; an empty list lets
                    // start-up continue.
                    missingFiles = DependencyChecker.CheckDependencies(true, Settings.PackLoadingDisabled, applicationPath, resourcesDirPath, 
                        Settings.BrowserSubprocessPath, Path.Combine(localeDirPath, $"{cultureInfo}.pak"));
                    LineLogger();
                }

                // Every missing file name is joined with ", " into one string, which is logged and
                // sent as a metric. Two message boxes are shown: a WinForms one with
                // ServiceNotification, then a WPF one. The exception then stops start-up.
                if (missingFiles.Any())
                {
                    LineLogger();
                    var builder = new StringBuilder("Missing CEF files: ");
                    foreach (var s in missingFiles)
                    {
                        builder.Append(s + ", ");
                    }
                    _logger.Error(builder.ToString());
                    Models.Metrics.Instance.TrackEvent("MissingCefFiles", new Dictionary<string, string>() { { "c_str1", builder.ToString() } });

                    LineLogger();
                    System.Windows.Forms.MessageBox.Show(Resources.CefFileMissingErrorMessage,
                        Resources.CefFileMissingErrorCaption,
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                        System.Windows.Forms.MessageBoxOptions.ServiceNotification);
                    LineLogger();
                    System.Windows.MessageBox.Show(Resources.CefFileMissingErrorMessage, Resources.CefFileMissingErrorCaption, MessageBoxButton.OK, MessageBoxImage.Hand);

                    throw new Exception("MissingCefFiles");
                }
            }

            // Cef.Initialize
            try
            {
                LineLogger();
                // if we can not successfully initialize CefSharp, then let the exception prop...
                if (!Cef.Initialize(Settings, performDependencyCheck: false, browserProcessHandler: new BrowserProcessHandler()))
                {
                    _logger.Fatal("Cef.Initialize failed.");
                    return false;
                } 
                LineLogger();
                //https://github.com/cefsharp/CefSharp/issues/2965
               Cef.SetCrashKeyValue("ver", UpdateHandler.CurrentVersion);
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Exception initializing CEF.");
                throw;
            }

            _logger.Warn("InitCef finished.");
            return true;
        }

        /// <summary>
        /// Forces a full collection and waits for pending finalizers, so those finalizers run
        /// before Cef.Shutdown. Without a debugger attached, this is the only place in the class
        /// that calls Cef.Shutdown.
        /// </summary>
        public static void ShutdownCEF()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();

            _logger.Warn("Calling CEF shutdown.");
            Cef.Shutdown();
            _logger.Warn("CEF finished.");
        }

        /// <summary>
        /// The order is: mark the cache dead, shut CEF down, release the cached zip archive, then
        /// wipe the cache. Files still held open by CEF or by the archive could otherwise fail to
        /// delete. CleanupCache is called with retry false, so it makes one attempt. Every
        /// exception is caught and logged as a warning, so this method never throws.
        /// </summary>
        public static void ShutdownAndCleanupCache(bool force = false, bool retry = true)
        {
            _logger.Warn("Beginning CEF related shutdown.");
            try
            {
                if (force || ShouldCleanupCacheOnExit)
                {
                    if (_cachePath != null)
                    {
                        // The marker is written before the shutdown, so if the process dies during
                        // shutdown or cleanup, the next InitCef still sees it and forces a
                        // cleanup.
                        File.WriteAllText(Path.Combine(_cachePath, ".dead"), "");
                    }
                }

                ShutdownCEF();
                WaolZipResourceSchemeHandler.DisposeCache();
                CleanupCache(force, false);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "exception while shutting down CEF.");
            }
            _logger.Warn("CEF related shutdown finished.");
        }

        private static Regex _noParameters = new Regex(@"^([^\?]*)\?", RegexOptions.Compiled);
        /// <summary>
        /// Serves a FileBlobData row. Size reports the row's TotalSize, which GetResponseHeaders
        /// sends as the response length. The MIME type comes from the row, with "text/plain" passed
        /// to its GetMimeType.
        /// </summary>
        protected class FileBlobToStream : IConvertibleToStream
        {
            private FileBlobData _data;
            public FileBlobToStream(FileBlobData inData)
            {
                _data = inData;
            }

            /// <summary>
            /// Copies the row's Content into a new MemoryStream positioned at 0. Any exception is
            /// logged and gives null, which Read treats as an empty body.
            /// </summary>
            public Stream ToStream()
            {
                MemoryStream ms = null;
                try
                {
                    ms = new MemoryStream(_data.Content.ToArray());
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "The data blob could not be converted to a memory stream.");
                    ms = null;
                }
                return ms;
            }
            public string GetMimeType()
            {
                return _data.GetMimeType("text/plain");
            }
            public long Size()
            {
                return _data.TotalSize;
            }
        }


        /// <summary>
        /// Serves a byte array held in memory, such as a downloaded attachment. The MIME type is
        /// whatever the caller passes, or "application/x-binary" by default.
        /// </summary>
        protected class MemoryBlobToStream : IConvertibleToStream
        {
            private byte[] _data;
            string _mimeType;
            public MemoryBlobToStream(byte[] inData, string inMimeType = "application/x-binary")
            {
                _mimeType = inMimeType;
                _data = inData;
            }

            public Stream ToStream()
            {
                MemoryStream ms = null;
                try
                {
                    // The MemoryStream wraps the given array directly. A null array throws inside
                    // the try and is returned as null.
                    ms = new MemoryStream(_data);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "The byte[] could not be converted to a memory stream.");
                    ms = null;
                }
                return ms;
            }
            public string GetMimeType()
            {
                return _mimeType;
            }
            public long Size()
            {
                return _data.Length;
            }
        }

        /// <summary>
        /// Serves one entry of an embedded zip and keeps the archive and stream it came from, so
        /// they can be released once the entry has been read. The MIME type comes from MimeMapping
        /// on the entry name. It is overridden to image/svg+xml for .svg and to text/html for
        /// .shtml and .shtm, which are marked as templates.
        /// </summary>
        protected class ZipArchiveEntryToStream : IConvertibleToStream
        {
            string _extension;
            bool _isTemplated = false;
            string _mimeType = "text/*";

            Stream _source;
            ZipArchive _archive;
            long _length;
            ZipArchiveEntry _data;
            public ZipArchiveEntryToStream(ZipArchiveEntry inZipEntry, Stream inSource, ZipArchive inArchive)
            {
                _source = inSource;
                _archive = inArchive;
                _data = inZipEntry;
                // Stores the entry's uncompressed length at construction; Size returns it as the
                // response length.
                _length = inZipEntry.Length;
                _mimeType = System.Web.MimeMapping.GetMimeMapping(inZipEntry.Name);
                // Lowercased, so ".SVG" and ".SHTML" take the same branches as their lowercase
                // forms.
                _extension = Path.GetExtension(inZipEntry.Name).ToLower();
                if(!string.IsNullOrEmpty(_extension))
                {
                    if (_extension == ".svg")
                    {
                        _mimeType = "image/svg+xml";
                    }
                    else if (_extension == ".shtml" || _extension == ".shtm")
                    {
                        _mimeType = "text/html";
                        _isTemplated = true;
                    }
                }
            }

            public Stream ToStream()
            {
                MemoryStream ms = null;
                try
                {
                    if (_isTemplated)
                    {
                        // Template entries are read as text, passed through
                        // ReplaceResourceStrings, and re-encoded as UTF-8 into a rewound stream.
                        using (StreamReader reader = new StreamReader(_data?.Open()))
                        {
                            string template = reader.ReadToEnd().ReplaceResourceStrings();
                            ms = new MemoryStream(ASCIIEncoding.UTF8.GetBytes(template));
                            ms.Seek(0, SeekOrigin.Begin);
                        }
                    }
                    else
                    {
                        // Other entries are copied whole into memory and rewound, so Read starts
                        // at byte 0 and the archive is no longer needed.
                        Stream raw = _data.Open();
                        ms = new MemoryStream();
                        raw.CopyTo(ms);
                        ms.Seek(0, SeekOrigin.Begin);
                    }
                    // Releases the archive and its stream unless they are the ones held in
                    // WaolZipResourceSchemeHandler's static cache. The fields are then cleared so
                    // this wrapper stops referring to them.
                    WaolZipResourceSchemeHandler.DisposeIfNotCached(_source, _archive);
                    _source = null;
                    _archive = null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "The data stream could not be converted to a memory stream.");
                    ms = null;
                }
                return ms;
            }
            public string GetMimeType()
            {
                return _mimeType;
            }
            public long Size()
            {
                return _length;
            }
        }

        /// <summary>
        /// Serves a file from local disk. A path that does not exist when the object is built is
        /// replaced by null, and the MIME type stays "". Callers use that empty type as the "not
        /// found" test.
        /// </summary>
        protected class FileToStream : IConvertibleToStream
        {
            private string _filePath;
            string _mimeType = "";
            public FileToStream(string inFilePath)
            {
                _filePath = inFilePath;
                if (File.Exists(_filePath))
                {
                    // MimeMapping returns a non-empty type for any existing file, so an empty
                    // _mimeType means the file was missing.
                    _mimeType = System.Web.MimeMapping.GetMimeMapping(_filePath);
                }
                else
                {
                    _filePath = null;
                }
            }

            public Stream ToStream()
            {
                Stream ret = null;
                try
                {
                    // Opens the file for streaming rather than loading it into memory. An open
                    // failure is logged and gives null.
                    ret = (_filePath != null) ? File.OpenRead(_filePath) : null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "The file can not be opened.");
                    ret = null;
                }
                return ret;
            }
            public string GetMimeType()
            {
                return _mimeType;
            }
            public long Size()
            {
                // Reports 0 for a missing file; otherwise the length is read from disk at the time
                // of the call.
                return (_filePath == null) ? 0 : new FileInfo(_filePath).Length;
            }
            public bool Exists()
            {
                return _filePath != null;
            }
        }

        /// <summary>
        /// The body source for StreamSchemeHandler. GetResponseHeaders calls Size and GetMimeType;
        /// Read calls ToStream once, on its first call. ToStream may return null, which ends the
        /// body at once.
        /// </summary>
        public interface IConvertibleToStream
        {
            Stream ToStream();
            string GetMimeType();
            long Size();
        }

        /// <summary>
        /// Base resource handler for all four schemes. CEF calls Open, which runs
        /// ProcessRequestAsync. Subclasses start a task that sets _fileStreamData and then calls
        /// Continue or Cancel on the callback. After Continue, CEF asks for GetResponseHeaders and
        /// then calls Read until it returns false.
        /// </summary>
        public class StreamSchemeHandler : CefSharp.IResourceHandler
        {
            protected IConvertibleToStream _fileStreamData;
            protected Stream _fileBlobStream;

            public void GetResponseHeaders(IResponse response, out long responseLength, out string redirectUrl)
            {
                // The wrapper's Size becomes the Content-Length; when no data was produced, the
                // not-found branch below sets it to 0.
                responseLength = _fileStreamData == null ? 0 : _fileStreamData.Size();
                if (_fileStreamData != null)
                {
                    redirectUrl = null;
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.StatusText = "OK";
                    response.MimeType = _fileStreamData.GetMimeType();
                    var headers = new System.Collections.Specialized.NameValueCollection();
                    // Local image files that the embed scheme serves are for its own pages; other origins may not read them.
                    if (!(this is WaolZipResourceSchemeHandler && _fileStreamData is FileToStream))
                    {
                        // Every other combination gets wildcard CORS headers, so pages from any
                        // origin may fetch these responses with GET or POST.
                        headers.Add("Access-Control-Allow-Origin", "*");
                        headers.Add("Access-Control-Allow-Methods", "GET, POST");
                    }
                    response.Headers = headers;
                }
                else
                {
                    responseLength = 0;
                    redirectUrl = null;
                    // No data was set, because the lookup failed or the base ProcessRequestAsync
                    // ran, so the response is a plain 404.
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    response.StatusText = "Not Found";
                    response.MimeType = "text/plain";
                }
            }

            /// <summary>
            /// Disposes the callback at once, because each call answers synchronously. On the first
            /// call it turns the wrapper into a stream and drops the wrapper, so later calls keep
            /// reading that same stream. Each call reads up to dataOut.Length bytes. Returning
            /// false, when the stream is exhausted or never existed, tells CEF the body is
            /// complete.
            /// </summary>
            bool IResourceHandler.Read(Stream dataOut, out int bytesRead, IResourceReadCallback callback)
            {
                callback.Dispose();

                if (_fileBlobStream == null && _fileStreamData != null)
                {
                    _fileBlobStream = _fileStreamData.ToStream();
                    _fileStreamData = null;
                }

                if (_fileBlobStream != null)
                {
                    var buffer = new byte[dataOut.Length];

                    //read the data we need from the stream
                    bytesRead = _fileBlobStream.Read(buffer, 0, buffer.Length);

                    //write it out to the response stream
                    dataOut.Write(buffer, 0, buffer.Length);

                    return (bytesRead > 0);
                }

                bytesRead = 0;
                return false;
            }
            bool IResourceHandler.ProcessRequest(IRequest request, ICallback callback)
            {
                throw new NotImplementedException("This method was deprecated and is no longer used.");
            }

            bool IResourceHandler.ReadResponse(Stream dataOut, out int bytesRead, ICallback callback)
            {
                //This is never hit as we've implemented ProcessRequestAsync, if you are returning false from
                //ProcessRequest method (and not implemented it yourself as it's now marked obsolete) this method
                //will get called and needs to be implemented.
                throw new NotImplementedException("This method should never be called");
            }

            public bool CanGetCookie(CefSharp.Cookie cookie)
            {
                return true;
            }

            public bool CanSetCookie(CefSharp.Cookie cookie)
            {
                return true;
            }

            public void Cancel()
            {

            }
            void IDisposable.Dispose()
            {

            }
            /// <summary>
            /// The base version produces no data and returns Continue, so Open reports the request
            /// as handled and GetResponseHeaders answers 404.
            /// </summary>
            public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
            {
                return CefReturnValue.Continue;
            }

            /// <summary>
            /// ContinueAsync sets handleRequest to false and returns true, so CEF waits for the
            /// callback. Continue sets handleRequest to true and returns true, so the headers are
            /// read at once. Any other value returns false, which cancels the request.
            /// </summary>
            bool IResourceHandler.Open(IRequest request, out bool handleRequest, ICallback callback)
            {
                var returnValue = ProcessRequestAsync(request, callback);
                if (returnValue == CefReturnValue.ContinueAsync)
                {
                    handleRequest = false;
                    return true;
                }

                if (returnValue == CefReturnValue.Continue)
                {
                    handleRequest = true;
                    return true;
                }

                handleRequest = true;
                return false;
            }

            bool IResourceHandler.Skip(long bytesToSkip, out long bytesSkipped, IResourceSkipCallback callback)
            {
                //This is never hit if you used ProcessRequestAsync (and returned true) to hand the request
                throw new NotImplementedException("This method should never be called");
            }
        }

        public class WaolFileBlobDataSchemeHandler : StreamSchemeHandler
        {
            public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
            {
                var match = _noParameters.Match(request.Url);
                var noParameterUrl = match.Success && match.Groups.Count >= 2 ? match.Groups[1].Value : request.Url;

                // Only the part before '?' is parsed into a Uri, and the query is read later from
                // fullUrl by the regex.
                Uri URI = new Uri(noParameterUrl);
                var fullUrl = request.Url;
                //ASYNC RUN THIS AND RETURN IMMEDIATELY...
                Task.Run(() =>
                {
                    // Disposing the callback at the end of the task releases it after Continue or
                    // Cancel has been sent.
                    using (callback)
                    {
                        bool openResults = false;
                        // Each request opens its own user context for the active screen name,
                        // since it runs on a pool thread outside any caller's context.
                        using (var context = Models.Database.Instance.OpenUserContext(UserAccount.ActiveScreenname, true))
                        {
                            try
                            {
                                if (URI.Scheme == DbScheme)
                                {
                                    var rx = new Regex(@"[\?&]name=([^&]*)[\?&]hash=([^&]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                                    var nameHashMatch = rx.Match(fullUrl);
                                    if (2 < nameHashMatch.Groups.Count)
                                    {
                                        var name = HttpUtility.UrlDecode(nameHashMatch.Groups[1].ToString());
                                        var hash = nameHashMatch.Groups[2].ToString();
                                        // A blank hash matches on name alone. SingleOrDefault
                                        // throws when two rows match; the catch below logs that
                                        // case, and the request is cancelled.
                                        var row = Database.Instance.GetTable<FileBlobData>(context).Where(x => x.OrigionalName == name && (String.IsNullOrWhiteSpace(hash) ? true : x.Hash == hash)).SingleOrDefault();
                                        if (row != null)
                                        {
                                            _fileStreamData = new FileBlobToStream(row);
                                            openResults = true;
                                        }
                                        else
                                        {
                                            _logger.Error("waol-db: protocol hander ProcessRequest - could not find Name: {0}  Hash: {1} in the FileBlobData table.", name, hash);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "waol-db: protocol hander ProcessRequest - exception converting the db blob to a stream.");
                            }
                        }

                        // The callback is skipped if CEF already disposed it. Continue leads to
                        // GetResponseHeaders and Read, and Cancel fails the request.
                        if (callback != null && !callback.IsDisposed)
                        {
                            if (openResults)
                            {
                                callback.Continue();
                            }
                            else
                            {
                                callback.Cancel();
                            }
                        }
                    }
                });

                return CefReturnValue.ContinueAsync;
            }
        }
        /// <summary>
        /// Serves the embed scheme. The host names an embedded zip resource, with "quavavex."
        /// rewritten to "QuavaVex.", and the path names an entry looked up with backslash
        /// separators. When no entry matches, the path is tried as a local file and served only if
        /// its MIME type is an image. The static fields below hold one open archive that every
        /// instance shares.
        /// </summary>
        public class WaolZipResourceSchemeHandler : StreamSchemeHandler
        {
            static string _lastOpenedZipHost = null;
            static Stream _lastOpenStream = null;
            static ZipArchive _lastOpenArchive = null;
            /// <summary>
            /// Guards every read, swap and disposal of the cached stream and archive.
            /// </summary>
            static object _lastOpenLock = new object();
            void CacheZipFile(string host, Stream openStream, ZipArchive openArchive)
            {
                if(!string.IsNullOrWhiteSpace(host) && openStream != null && openArchive != null)
                {
                    lock (_lastOpenLock)
                    {
                        if (!ReferenceEquals(_lastOpenStream, openStream) && _lastOpenStream != null)
                        {
                            _lastOpenStream.Dispose();
                        }
                        if (!ReferenceEquals(_lastOpenArchive, openArchive) && _lastOpenArchive != null)
                        {
                            _lastOpenArchive.Dispose();
                        }
                        _lastOpenedZipHost = host;
                        _lastOpenStream = openStream;
                        _lastOpenArchive = openArchive;
                    }
                }
            }
            /// <summary>
            /// Clears the shared cache and disposes the held stream and archive.
            /// ShutdownAndCleanupCache calls it after CEF has shut down, so no request is still
            /// reading the archive.
            /// </summary>
            public static void DisposeCache()
            {
                lock (_lastOpenLock)
                {
                    _lastOpenedZipHost = null;
                    if (_lastOpenStream != null)
                    {
                        _lastOpenStream.Dispose();
                        _lastOpenStream = null;
                    }
                    if (_lastOpenArchive != null)
                    {
                        _lastOpenArchive.Dispose();
                        _lastOpenArchive = null;
                    }
                }
            }

            /// <summary>
            /// Disposes only the objects that are not the cached ones, so a shared archive stays
            /// open for later requests while archives opened per request are released.
            /// ZipArchiveEntryToStream calls it after copying an entry, and the request code below
            /// calls it when no entry matches.
            /// </summary>
            public static void DisposeIfNotCached(Stream openStream, ZipArchive openArchive)
            {
                lock (_lastOpenLock)
                {
                    if (openStream != null && !ReferenceEquals(openStream, _lastOpenStream))
                    {
                        openStream.Dispose();
                    }
                    if (openArchive != null && !ReferenceEquals(openArchive, _lastOpenArchive))
                    {
                        openArchive.Dispose();
                    }
                }
            }
            public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
            {
                var handled = true;
                var match = _noParameters.Match(request.Url);
                var noParameterUrl = match.Success && match.Groups.Count >= 2 ? match.Groups[1].Value : request.Url;

                Uri URI = new Uri(noParameterUrl);
                //ASYNC RUN THIS AND RETURN IMMEDIATELY...
                Task.Run(() =>
                {
                    using (callback)
                    {
                        try
                        {
                            bool openResults = false;
                            if (URI.Scheme == ZipAndLocalImageScheme)
                            {
                                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                                try
                                {
                                    ZipArchive archive = null;
                                    Stream archiveStream = null;
                                    string zipName = URI.Host.Replace("quavavex.", "QuavaVex.");
                                    // When the host is not the cached one, a new resource stream
                                    // and archive are opened. leaveOpen true means disposing the
                                    // archive does not close the stream, so DisposeIfNotCached
                                    // releases both separately. An unknown resource name gives a
                                    // null stream, and the ZipArchive constructor then throws into
                                    // the outer catch.
                                    if(_lastOpenedZipHost != URI.Host)
                                    {
                                        archiveStream = assembly.GetManifestResourceStream(zipName);
                                        archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, true);
                                    }
                                    else
                                    {
                                        lock (_lastOpenLock)
                                        {
                                            archiveStream = _lastOpenStream;
                                            archive = _lastOpenArchive;
                                        }
                                    }
                                    try
                                    {
                                        // Removes the leading slash and switches to backslashes:
                                        // "/img/a.png" becomes "img\a.png".
                                        if (URI.AbsolutePath.StartsWith("/"))
                                        {
                                            zipName = URI.AbsolutePath.Substring(1).Replace(@"/", @"\");
                                        }
                                        else
                                        {
                                            zipName = URI.AbsolutePath.Replace(@"/", @"\");
                                        }

                                        var entry = archive.GetEntry(zipName);
                                        if (entry != null)
                                        {
                                            _fileStreamData = new ZipArchiveEntryToStream(entry, archiveStream, archive);
                                            handled = openResults = true;
                                        }
                                        else
                                        {
                                            // For a path that is not in the archive,
                                            // "/C:/pics/a%20b.png" first becomes
                                            // "C:\pics\a%20b.png" and then "C:\pics\a b.png". That
                                            // file is served only when it exists and MimeMapping
                                            // gives an image/ type; otherwise the request is
                                            // cancelled.
                                            zipName = HttpUtility.UrlDecode(zipName);
                                            _fileStreamData = new FileToStream(zipName);
                                            // default to handled if it is an image..
                                            handled = openResults = _fileStreamData.GetMimeType().StartsWith("image/");
                                            // No entry will hold the archive now, so a per-request
                                            // archive is released here.
                                            DisposeIfNotCached(archiveStream, archive);
                                            // Drive-letter and UNC paths are not logged, since
                                            // they are local file requests rather than missing zip
                                            // entries.
                                            if (!handled && !zipName.Contains(":") && !zipName.StartsWith(@"\\"))
                                            {
                                                _logger.Error("waol-embed: protocol hander for .zip resources and local images ProcessRequest - Name: {0} is not in the {1} resource."
                                                    , zipName, URI.Host);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error(ex, "waol-embed: protocol hander for .zip resources and local images ProcessRequest - file {0} did not open from the {1} resource."
                                            , URI.AbsolutePath, URI.Host);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "waol-embed: protocol hander for .zip resources and local images ProcessRequest - resource {0} did not open."
                                        , URI.Host);
                                }
                            }
                            // The callback is signalled only if CEF has not disposed it: Continue
                            // when an entry or image was found, and Cancel otherwise.
                            if (callback != null && !callback.IsDisposed)
                            {
                                if (openResults)
                                {
                                    callback.Continue();
                                }
                                else
                                {
                                    callback.Cancel();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "waol-embed: protocol hander for .zip resources and local images ProcessRequest - exception making the stream.");
                        }
                    }
                });
                return CefReturnValue.ContinueAsync;
            }
        }

        public class WaolAttachmentSchemeHandler : StreamSchemeHandler
        {
            public static string MakeAttachmentDownloadUrl(object stringOrJwsAttachment)
            {
                string url = stringOrJwsAttachment as string;
                JwsAttachment att = stringOrJwsAttachment as JwsAttachment;
                if (att != null)
                {
                    try
                    {
                        url = att.downloadUrl;
                        // Mail download URLs are routed through the cef attachment scheme handler.
                        if (true == url?.StartsWith("https://dl-mail."))
                        {
                            // This replaces scheme with our own attachment shceme so that our custom handler
                            // gets invoked when CEF processes the URL.  We append the mimetype to the
                            // URL as a parameter adding that mimetype to the response header.
                            url = url.Replace("https://", "waol-att://") + "&x_mimetype=" + att.type + "/" + att.subtype;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex);
                    }
                }
                return url;
            }
            /// <summary>
            /// Splits the URL on "&amp;x_mimetype=". Exactly two parts are required: the first goes
            /// back to https and is downloaded, and the second becomes the response MIME type. With
            /// zero or several markers, the request is cancelled at once and Cancel is returned,
            /// which Open turns into a failed request.
            /// </summary>
            public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
            {
                //ASYNC RUN THIS AND RETURN IMMEDIATELY...
                var parts = request.Url.Split(new string[] { "&x_mimetype=" }, StringSplitOptions.None);
                if(parts.Length == 2)
                {
                    var urlMatch = parts[0].Replace("waol-att://", "https://");
                    Uri URI = new Uri(urlMatch);
                    Task.Run(new Action(() =>
                    {
                        // The download reports through a delegate. Null bytes cancel the request;
                        // otherwise the bytes are wrapped before Continue, so the headers see
                        // them. The callback is disposed here rather than by a using block,
                        // because it is signalled inside the download's own delegate.
                        JwsSupport.Instance.DownloadAttachment(urlMatch, (byte[] bytes) =>
                        {
                            if (bytes != null)
                            {
                                _fileStreamData = new MemoryBlobToStream(bytes, parts[1]);
                            }
                            if (callback != null && !callback.IsDisposed)
                            {
                                if (bytes != null)
                                {
                                    callback.Continue();
                                }
                                else
                                {
                                    callback.Cancel();
                                }
                                callback.Dispose();
                            }
                        });
                    }));
                    return CefReturnValue.ContinueAsync;
                }
                callback.Cancel();
                return CefReturnValue.Cancel;
            }
        }

        public class WaolResSchemeHandler : StreamSchemeHandler
        {
            public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
            {
                var handled = true;
                var match = _noParameters.Match(request.Url);
                var noParameterUrl = match.Success && match.Groups.Count >= 2 ? match.Groups[1].Value : request.Url;

                Uri URI = new Uri(noParameterUrl);
                //ASYNC RUN THIS AND RETURN IMMEDIATELY...
                Task.Run(() =>
                {
                    using (callback)
                    {
                        try
                        {
                            bool openResults = false;
                            if (URI.Scheme == ResourceScheme)
                            {
                                string zipName = URI.AbsoluteUri.Replace(ResourceScheme + ":", "").Replace("//", "").Replace("/", @"\");
                                string filePath = AppDomain.CurrentDomain.BaseDirectory + zipName;
                                _fileStreamData = new FileToStream(filePath);
                                // FileToStream leaves the MIME type empty only when the file was
                                // missing, so a non-empty type means the file exists and can be
                                // served.
                                handled = openResults = !string.IsNullOrWhiteSpace(_fileStreamData.GetMimeType());
                                if (!handled)
                                {
                                    _logger.Error("waol-res: protocol handler for QuavaVex resources - Resource file Name: {0} is not in the {1} resource.",
                                        zipName);
                                }
                            }
                            if (callback != null && !callback.IsDisposed)
                            {
                                if (openResults)
                                {
                                    callback.Continue();
                                }
                                else
                                {
                                    callback.Cancel();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "waol-res: protocol hander for QuavaVex resources - exception making the stream.");
                        }
                    }
                });
                return CefReturnValue.ContinueAsync;
            }
        }

        private class WaolFileBlobDataHandlerFactory : ISchemeHandlerFactory
        {
            /// <summary>
            ///     Scheme Handler Factory that creates a <see cref="WaolFileBlobDataSchemeHandler" /> instance to
            ///     handle requests for Urls with the scheme specified from the given <see cref="SchemeName" />
            ///     property.
            /// </summary>
            public static string SchemeName { get { return DbScheme; } }
            /// <summary>
            /// Returns a new handler for each request, so no request shares _fileStreamData with
            /// another.
            /// </summary>
            public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
            {
                return new WaolFileBlobDataSchemeHandler();
            }
        }
        /// <summary>
        /// Factory for the embed scheme. Each request gets its own handler, although all of them
        /// share the static archive cache.
        /// </summary>
        private class WaolZipResourceSchemeHandlerFactory : ISchemeHandlerFactory
        {
            public static string SchemeName { get { return ZipAndLocalImageScheme; } }
            public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
            {
                return new WaolZipResourceSchemeHandler();
            }
        }
        /// <summary>
        /// Factory for the attachment scheme, whose URLs are built by MakeAttachmentDownloadUrl.
        /// </summary>
        private class WaolAttachmentSchemeHandlerFactory : ISchemeHandlerFactory
        {
            public static string SchemeName { get { return AttachmentScheme; } }
            public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
            {
                return new WaolAttachmentSchemeHandler();
            }
        }
        /// <summary>
        /// Factory for the resource scheme, which serves files under the application's base
        /// directory.
        /// </summary>
        private class WaolResSchemeHandlerFactory : ISchemeHandlerFactory
        {
            public static string SchemeName { get { return ResourceScheme; } }
            public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
            {
                return new WaolResSchemeHandler();
            }
        }


        /// <summary>
        /// Set by CheckIfFlashInstalled to the first plugin whose lowercased name contains "flash";
        /// GetFlashVersion reads it.
        /// </summary>
        private static WebPluginInfo _flashPluginInfo = null;
        public static bool FlashChecked { get; set; } = false;
        /// <summary>
        /// Lets the plugin-state metric be sent at most once per process, whichever branch of
        /// CheckIfFlashInstalled runs first.
        /// </summary>
        private static bool _flashVersionBeaconDone = false;

        /*****************************
         * Cert Error handling
         * **************************/
        public static Dictionary<string, string> CertExceptions { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Writes the loaded plugins as an HTML table to plugin_list.html in the current working
        /// directory. A null or empty list produces explanatory rows instead of plugin rows.
        /// </summary>
        public static async System.Threading.Tasks.Task DumpPluginList()
        {
            var pluginBody = new System.Text.StringBuilder();

            pluginBody.Append("<html><body><h1>Plugins</h1><table>");
            pluginBody.Append("<tr>");
            pluginBody.Append("<th>Name</th>");
            pluginBody.Append("<th>Description</th>");
            pluginBody.Append("<th>Version</th>");
            pluginBody.Append("<th>Path</th>");
            pluginBody.Append("</tr>");
            var plugins = await Cef.GetPlugins();

            if (plugins != null)
            {
                if (plugins.Count == 0)
                {
                    pluginBody.Append("<tr>");
                    pluginBody.Append("<td colspan='4'>Cef.GetPlugins returned an empty list - likely no plugins were loaded on your system</td>");
                    pluginBody.Append("</tr>");
                    pluginBody.Append("<tr>");
                    pluginBody.Append("<td colspan='4'>You may find that plugins need to be enabled</td>");
                    pluginBody.Append("</tr>");
                }
                else
                {

                    foreach (var plugin in plugins)
                    {
                        pluginBody.Append("<tr>");
                        pluginBody.Append("<td>" + plugin.Name + "</td>");
                        pluginBody.Append("<td>" + plugin.Description + "</td>");
                        pluginBody.Append("<td>" + plugin.Version + "</td>");
                        pluginBody.Append("<td>" + plugin.Path + "</td>");
                        pluginBody.Append("</tr>");
                    }
                }
            }
            else
            {
                pluginBody.Append("<tr>");
                pluginBody.Append("<td colspan='4'>Cef.GetPlugins was null</td>");
                pluginBody.Append("</tr>");
                pluginBody.Append("<tr>");
                pluginBody.Append("<td colspan='4'>You may find that plugins need to be enabled</td>");
                pluginBody.Append("</tr>");
            }
            pluginBody.Append("</table></body></html>");
            File.WriteAllText("plugin_list.html", pluginBody.ToString());
        }

        public static string GetFlashVersion()
        {
            String version = "0.0.0.0";
            if (_flashPluginInfo == null || string.IsNullOrWhiteSpace(_flashPluginInfo.Version))
            {
                CheckIfFlashInstalled(false).Wait(100); // wait for a max of 0.1 second
            }
            if (_flashPluginInfo != null && !string.IsNullOrWhiteSpace(_flashPluginInfo.Version))
            {
                version = _flashPluginInfo.Version;
            }
            return version;
        }


        /// <summary>
        /// Asks CEF for the plugin list and takes one of three branches. With no matching plugin it
        /// sends a metric and may offer an install. When the version on the drive is newer than the
        /// one CEF loaded, it does the same with newer-version wording. Otherwise it records the
        /// installed version and may show it. Prompts appear only when installFlash is set and a
        /// WPF Application with a dispatcher exists. An empty plugin list changes nothing, and all
        /// exceptions are logged.
        /// </summary>
        public static async System.Threading.Tasks.Task CheckIfFlashInstalled(bool installFlash = true, bool showVersionInstalled = false)
        {
            try
            {
                var plugins = await Cef.GetPlugins();
                if (plugins.Count != 0)
                {
                    _flashPluginInfo = plugins.FirstOrDefault(plugin => plugin.Name.ToLower().Contains("flash"));

                    SemanticVersion local = null;
                    SemanticVersion cefFlash = null;
                    if (_flashPluginInfo != null)
                    {
                        local = CommandHandler.Instance.FlashVersionOnDrive();
                        // NuGet's SemanticVersion parses the plugin's version string; a string it
                        // cannot parse throws into the catch below.
                        cefFlash = new SemanticVersion(_flashPluginInfo.Version);
                    }

                    // check if we don't have Flash installed at all and install it...
                    if (_flashPluginInfo == null)
                    {
                        if (!_flashVersionBeaconDone)
                        {
                            _flashVersionBeaconDone = true;
                            Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashNotInstalled.ToString());
                        }

                        if (installFlash && System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                        {
                            // Choosing OK starts the install command. Any other choice stores the
                            // current time in "Check.FlashCheckDate" and sends a declined metric.
                            if (DialogHandler.ShowLanravexMessage(
                                Resources.FlashNotInstalledCaption,
                                    Resources.FlashNotInstalledMessage,
                                    Resources.RemindMeLater, false, true,
                                    Resources.InstallNow,
                                    "", "", "", false, null, null, false, "", false, "", null) == MessageBoxEx.SelectedButton.OK)
                            {
                                Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashUserRequestedInstall.ToString());
                                // call into the code for installing Flash via the command handler.
                                CommandHandler.Instance.HandleCommand("InstallFlash", null);
                            }
                            else // the user declined the install, remember when we asked.
                            {
                                Models.PrefCache.Instance.SetPref("Check.FlashCheckDate", DateTime.Now);

                                Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashUserDeclinedInstall.ToString());
                            }
                        }
                    }
                    else if (local != null && cefFlash != null && local > cefFlash)
                    {
                        if (!_flashVersionBeaconDone)
                        {
                            _flashVersionBeaconDone = true;
                            Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashNewerVersion.ToString());
                            Models.Metrics.Instance.TrackDiagnostic(Models.Metrics.DlBeaconEvents.FlashVersionInstalled.ToString(),
                                new Dictionary<string, string>() { { "c_str1", _flashPluginInfo.Version } });
                        }

                        if (installFlash && System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                        {
                            if (DialogHandler.ShowLanravexMessage(
                                Resources.FlashNewerVersionCaption,
                                    Resources.FlashNewerVersionMessage,
                                    Resources.RemindMeLater, false, true,
                                    Resources.InstallNow,
                                    "", "", "", false, null, null, false, "", false, "", null) == MessageBoxEx.SelectedButton.OK)
                            {
                                Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashUserRequestedInstall.ToString());
                                // call into the code for installing Flash via the command handler.
                                CommandHandler.Instance.HandleCommand("InstallFlash", null);
                            }
                            else // the user declined the install, remember when we asked.
                            {
                                Models.PrefCache.Instance.SetPref("Check.FlashCheckDate", DateTime.Now);

                                Models.Metrics.Instance.TrackEvent(Models.Metrics.DlBeaconEvents.FlashUserDeclinedInstall.ToString());
                            }
                        }
                    }
                    else
                    {
                        if (!_flashVersionBeaconDone)
                        {
                            _flashVersionBeaconDone = true;
                            Models.Metrics.Instance.TrackDiagnostic(Models.Metrics.DlBeaconEvents.FlashVersionInstalled.ToString(),
                                new Dictionary<string, string>() { { "c_str1", _flashPluginInfo.Version } });
                        }
                        if (showVersionInstalled)
                        {
                            DialogHandler.ShowMessage("Flash version", "Flash version installed" + _flashPluginInfo.Version, MessageBoxButton.OK, MessageBoxImage.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while checking for Flash install");
            }
        }

        /// <summary>
        /// Builds "Chrome/&lt;Chromium version&gt; CYVINIX/&lt;app version&gt;", using "11.0" when
        /// the app version is empty. If reading CurrentVersion throws, the error is logged and the
        /// string ends at " CYVINIX/" with no number.
        /// </summary>
        public static string GetUserAgentStringProductVersion()
        {
            var productVersion = new System.Text.StringBuilder("Chrome/");
            productVersion.Append(Cef.ChromiumVersion);

            // in some -shot cases the following can throw an exception, so protect against this.
            try
            {
                productVersion.Append(" CYVINIX/");
                var version = UpdateHandler.CurrentVersion;
                if (!string.IsNullOrEmpty(version))
                {
                    productVersion.Append(version);
                }
                else
                {
                    // use a default if we don't have the proper version...
                    productVersion.Append("11.0");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception in GetUserAgentStringProductVersion.");
            }
            return productVersion.ToString();
        }

        /// <summary>
        /// Deletes the files in path, then recurses into each subdirectory with deleteFolder true.
        /// A subdirectory is removed only when the current level has deleteFolder set. With
        /// root\a\b\f.txt and a top-level false: f.txt is deleted, b is removed, and a stays as an
        /// empty folder. It stops and returns false at the first failure, leaving earlier deletions
        /// in place.
        /// </summary>
        private static bool DeleteDirRecursive(string path, bool deleteFolder = true, List<string> filesToSkip = null)
        {
            bool ret = true;
            try
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    try
                    {
                        // Skip entries are full lowercased paths, so they must be built from the
                        // same root string that is passed as path. CleanupCache builds them from
                        // _cachePath.
                        if (filesToSkip != null && filesToSkip.Contains(file.ToLower()))
                        {
                            continue;
                        }
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Unable to delete file \"{0}\"", file);
                        ret = false;
                    }
                    if (!ret)
                    {
                        return ret;
                    }
                }

                foreach (string directoryClean in Directory.GetDirectories(path))
                {
                    ret = ret && DeleteDirRecursive(directoryClean, true, filesToSkip);
                    if (!ret)
                    {
                        return ret;
                    }
                    if (deleteFolder)
                    {
                        try
                        {
                            // The non-recursive delete fails if a skipped file is still inside the
                            // folder, and that failure ends the whole pass with false.
                            Directory.Delete(directoryClean, false);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Unable to delete directory \"{0}\"", directoryClean);
                            ret = false;
                        }
                        if (!ret)
                        {
                            return ret;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unable to files or directory in path {0}.", path);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The preference is in megabytes, with a default of 16, which is 16,777,216 bytes. A
        /// "Visited Links" file in the cache folder larger than that is deleted. This only works
        /// once _cachePath is set, which is why InitCef calls it after setting the path.
        /// </summary>
        public static void DeleteLargeVisitedLinks()
        {
            try
            {
                var maxSize = PrefCache.Instance.GetPref("Config.MaxVisitedLinksSize", 16L);
                // maxSize is specified in MB so convert it to bytes
                maxSize *= 1024 * 1024;

                if (string.IsNullOrEmpty(_cachePath))
                {
                    _logger.Error("Cache path is not known for deleting large visited links.");
                }
                else
                {
                    var file = Path.Combine(_cachePath, "Visited Links");
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.Exists && fileInfo.Length > maxSize)
                    {
                        _logger.Error("Visited links file size is {0} exceeding {1}", fileInfo.Length, maxSize);
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while deleting large visited links file.");
            }
        }
        /// <summary>
        /// Does nothing unless force or ShouldCleanupCacheOnExit is set and a cache path is known.
        /// It writes the ".dead" marker and removes "Visited Links", then tries to empty the cache
        /// folder while keeping the cookie files, LocalPrefs.json and the marker. Success removes
        /// the marker. Failure makes sure the marker exists, so the next InitCef forces another
        /// pass. The method catches all exceptions and logs them.
        /// </summary>
        public static void CleanupCache(bool force = false, bool retry = true)
        {
            try
            {
                if (force || ShouldCleanupCacheOnExit)
                {
                    if (_cachePath != null)
                    {
                        var deadFile = Path.Combine(_cachePath, ".dead");
                        var success = false;
                        // Three attempts by default, or one when retry is false.
                        var count = 3;
                        if (!retry)
                        {
                            count = 1;
                        }

                        // mark it as dead so we know that we had to wipe it the next time around if this fails..
                        try
                        {
                            File.WriteAllText(deadFile, "");
                            var visitedFile = Path.Combine(_cachePath, "Visited Links");
                            if (File.Exists(visitedFile))
                            {
                                File.Delete(visitedFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "exception while trying to delete visited links file or setting dead file.");
                        }

                        var skipList = new List<string>();
                        skipList.Add(Path.Combine(_cachePath, "cookies").ToLower());
                        skipList.Add(Path.Combine(_cachePath, "cookies-journal").ToLower());
                        skipList.Add(Path.Combine(_cachePath, "LocalPrefs.json").ToLower());
                        skipList.Add(deadFile.ToLower());

                        var firstpass = true;
                        // With three attempts, the first runs at once and each later one waits 250
                        // ms, so at most 500 ms is spent sleeping. The loop ends early on the
                        // first full success.
                        for (int i = 0; i < count && !success; i++)
                        {
                            if (!firstpass)
                            {
                                Thread.Sleep(250);
                            }
                            firstpass = false;
                            // deleteFolder false keeps the cache folder's direct subfolders, which
                            // are emptied but not removed.
                            success = DeleteDirRecursive(_cachePath, deleteFolder: false, filesToSkip: skipList);
                        }

                        if (!success)
                        {
                            _logger.Warn("Failed to fully clean cache while exiting.");
                            if (!File.Exists(deadFile))
                            {
                                File.WriteAllText(Path.Combine(_cachePath, ".dead"), "");
                            }
                        }
                        else
                        {
                            // delete the dead file if we successfully cleaned the cache..
                            try
                            {
                                if (File.Exists(deadFile))
                                {
                                    File.Delete(deadFile);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Failed to delete dead file while exiting.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception attempting cache cleanup.");
            }
        }

        /// <summary>
        /// Passes every cookie in the global cookie manager to a CookieCleaner built with the given
        /// delegate. It waits for the visit to finish only when waitForDelete is set and
        /// VisitAllCookies returned true. DeletePre75Cookies runs in every case.
        /// </summary>
        public void DeleteCookies(bool waitForDelete = false, DeleteCookieDelegate deleteCookieDelegate = null)
        {
            //example of using a Custom Implementation of ICookieVisitor::SendCookie and callback
            var visitor = new CookieCleaner(deleteCookieDelegate);

            if (Cef.GetGlobalCookieManager().VisitAllCookies(visitor))
            {
                if (waitForDelete)
                {
                    visitor.WaitForAllCookies();
                }
            }
            UpdateHandler.DeletePre75Cookies();
        }
    }
}
