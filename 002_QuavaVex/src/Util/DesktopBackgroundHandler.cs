/*
 * Keeps the user's desktop background images in memory as a list mirrored from the per-user
 * themeImages table, reached through a single lazily created instance. LoadBackgrounds is the main
 * entry point. It runs a one-time migration of the old global background preference, turns any
 * legacy JSON list in user preferences into table rows, and then refreshes the in-memory list
 * through GetBackgrounds. AddBackgrounds and CreateBackgroundFromFile write new rows through
 * ThemeData, and the selection helpers read either the cached list or the table. NextRotationTime
 * works out the next aligned rotation moment and saves it as a preference.
 */
namespace QuavaVex.Util
{
    using QuavaVex.Enums;
    using QuavaVex.ExtensionMethods;
    using QuavaVex.Ext;
    using QuavaVex.Models;
    using QuavaVex.Models.DesktopBackground;
    using QuavaVex.ViewModels;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Data.Linq;
    using System.IO;
    using System.Linq;
    using System.Web.Script.Serialization;

    public class DesktopBackgroundHandler
    {
        /// <summary>
        /// Created on first access to Instance and shared by every caller afterwards, so the
        /// Backgrounds list is shared as well.
        /// </summary>
        private static DesktopBackgroundHandler _instance = null;
        private static Logger logger = LogManager.GetLogger("DesktopBackgroundHandler");
        /// <summary>
        /// Prefix of embedded background page URLs; ConstructWaolDbUrl appends to it, and
        /// MigrateGlobalBackground strips it to recover the image URI.
        /// </summary>
        private const string BaseBackgroundUrl = "waol-embed://QuavaVex.htmlresources.zip/Background.html?fileName=";
        /// <summary>
        /// One serializer reused for every legacy JSON read; the constructor lifts its length
        /// limit.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        private string defaultBackgroundsFolder = string.Empty;

        public string CurrentBackgroundAttributionURL { get; set; } = string.Empty;

        private DesktopBackgroundHandler()
        {
            // Without this, a long legacy background list could exceed the serializer's default
            // maximum JSON length and fail to deserialize.
            serializer.MaxJsonLength = Int32.MaxValue;
            Backgrounds = new List<ThemeImage>();
        }

        public static DesktopBackgroundHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DesktopBackgroundHandler();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Built once and then cached, so later changes to the environment or resources do not
        /// change the returned path.
        /// </summary>
        public string DefaultBackgroundsFolder
        {
            get
            {
                if (string.IsNullOrEmpty(this.defaultBackgroundsFolder))
                {
                    this.defaultBackgroundsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Properties.Resources.ProductFolder + "\\Cache\\Backgrounds\\";
                }

                return this.defaultBackgroundsFolder;
            }
        }

        public static string DefaultBackgroundUrl
        {
            get
            {
                return "waol-embed://QuavaVex.htmlresources.zip/BackgroundGradient.htm";
            }
        }

        /// <summary>
        /// The image path goes into the fileName query value after URI-encoding, so characters such
        /// as '&amp;' in a path cannot break the query. The attributionText parameter is added only
        /// when the text is not null, empty or whitespace.
        /// </summary>
        public static string ConstructWaolDbUrl(string waolDbUrl, string attributionText = "")
        {
            var uri = BaseBackgroundUrl + TextFilter.Instance.EncodeUriComponent(waolDbUrl);
            if (!(string.IsNullOrWhiteSpace(attributionText)))
            {
                uri = uri + "&attributionText=" + TextFilter.Instance.EncodeUriComponent(attributionText);
            }

            return uri;
        }

        /// <summary>
        /// True only when an attribution URL has been set to something other than whitespace.
        /// </summary>
        public bool CurrentBackgroundNeedAttribution()
        {
            if (string.IsNullOrWhiteSpace(this.CurrentBackgroundAttributionURL))
            {
                return false;
            }

            return true;
        }

        public List<ThemeImage> Backgrounds { get; private set; }

        /// <summary>
        /// Replaces the contents of Backgrounds with every themeImages row ordered by AddedOrder,
        /// using the given context or a new user context when none is passed. The same list
        /// instance is returned, so callers holding it see later reloads.
        /// </summary>
        public IEnumerable<ThemeImage> GetBackgrounds(DataContext inUserContext = null)
        {
            Database.Instance.WithUserContext(context =>
            {
                var images = context.GetTable<ThemeImage>();
                this.Backgrounds.Clear();
                this.Backgrounds.AddRange(images.OrderBy(row => row.AddedOrder));
            }, inUserContext);

            return this.Backgrounds;
        }

        /// <summary>
        /// Any exception is logged and swallowed; the method then returns whatever Backgrounds
        /// holds, which may be empty because it is cleared first.
        /// </summary>
        public IEnumerable<ThemeImage> LoadBackgrounds(SqlTransactionWrapper inWrapper = null)
        {
            try
            {
                Backgrounds.Clear();
                string backgroundJSON = PrefsHandler.UserDesktopBackgroundJson;

                // Migration runs only when there is no legacy JSON and the import flag is still
                // false. The preference is read again afterwards in case the migration changed it.
                if (string.IsNullOrWhiteSpace(backgroundJSON) && !PrefsHandler.UserBackgroundImported)
                {
                    // migrate one time.
                    MigrateGlobalBackground();
                    backgroundJSON = PrefsHandler.UserDesktopBackgroundJson;
                }

                Database.Instance.WithUserWrapper(userSqlWrapper =>
                {
                    if (!string.IsNullOrWhiteSpace(backgroundJSON))
                    {
                        // get from pref
                        var backgrounds = serializer.SafeDeserialize<IEnumerable<DesktopBackground>>(backgroundJSON);
                        if (backgrounds != null)
                        {
                            // Entries whose cached file no longer exists are dropped instead of
                            // failing the import; if all are missing, nothing is created but the
                            // preference is still cleared.
                            var badImages = backgrounds.Where(f => !File.Exists(f.CachePath));

                            if (badImages.Any())
                            {
                                logger.Error("Missing cached background file(s).");
                                backgrounds = backgrounds.Except(badImages);
                            }

                            if (backgrounds.Any())
                            {
                                // Only the first surviving entry gets 1 as the third argument and
                                // the rest get 0. For example, three valid entries produce the
                                // values 1, 0, 0.
                                var first = true;
                                foreach (var background in backgrounds)
                                {
                                    ThemeData.CreateThemeImage(null, background.CachePath, first ? 1 : 0, true, userSqlWrapper);
                                    first = false;
                                }
                            }

                            // Clearing the JSON after the import means the conversion happens
                            // once; if deserialization returned null, the preference is kept and
                            // is tried again on the next load.
                            PrefsHandler.UserDesktopBackgroundJson = "";
                            userSqlWrapper.Commit();
                        }
                    }

                    GetBackgrounds(userSqlWrapper.Context);

                    // When the caller supplies its own wrapper, the changes are committed here
                    // before control returns to the caller.
                    if (inWrapper != null)
                    {
                        userSqlWrapper.Commit();
                    }
                }, inWrapper);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading desktop backgrounds");
            }

            return Backgrounds;
        }

        /// <summary>
        /// Moves the old global "Background.WebPage" preference into the per-user table. The
        /// imported flag is set even when the stored page is not a background URL, so this runs
        /// only once. If an exception is thrown, the flag stays false and the migration is tried
        /// again on the next load.
        /// </summary>
        private void MigrateGlobalBackground()
        {
            try
            {
                var fileUri = PrefCache.Instance.GetPref("Background.WebPage", DesktopBackgroundHandler.DefaultBackgroundUrl, true);

                // Rewrites the file-based resource prefix to the embedded-resource scheme so that
                // the prefix test below can match the rewritten value.
                if (fileUri.StartsWith("file:///HTMLResources/"))
                {
                    fileUri = fileUri.Replace("file:///HTMLResources/", "waol-embed://QuavaVex.htmlresources.zip/");
                    fileUri = fileUri.Replace("file:///", "");
                }

                if (fileUri.StartsWith(DesktopBackgroundHandler.BaseBackgroundUrl))
                {
                    System.Uri uri = null;
                    // The text after the prefix is unescaped and must parse as an absolute URI;
                    // otherwise only an error is logged and no image is created.
                    if (System.Uri.TryCreate(StringUtil.SafeUnescapeDataString(fileUri.Replace(BaseBackgroundUrl, "")),
                        UriKind.Absolute, out uri))
                    {
                        ThemeData.CreateThemeImage(null, uri.OriginalString, 1, false);
                    }
                    else
                    {
                        logger.Error("Failed to migrate global background because URI failed.");
                    }
                }

                PrefsHandler.UserBackgroundImported = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Global background migration failed");
            }
        }

        /// <summary>
        /// On the "gm" release channel, all themeImages rows are deleted first, together with
        /// filebyhash rows whose hash does not appear in combinedDownloads. The source is then
        /// added with -1 as the third argument.
        /// </summary>
        public DesktopBackground CreateBackgroundFromFile(string source, string sourceId = "-LOCAL-")
        {
            Database.Instance.WithUserWrapper(sqlWrapper =>
            {
                if ("gm" == UpdateHandler.ReleaseChannel)
                {
                    Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "DELETE FROM themeImages;");
                    Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper,
                        "DELETE FROM filebyhash WHERE (NOT EXISTS (SELECT * FROM combinedDownloads WHERE filebyhash.hash = combinedDownloads.hash));");
                }

                ThemeData.CreateThemeImage(null, source, -1, false, sqlWrapper);
            });
            return null;
        }

        /// <summary>
        /// Paths that do not exist are skipped without a message. The backgrounds folder is created
        /// first if it is missing.
        /// </summary>
        public void AddBackgrounds(params string[] filePaths)
        {
            if (!Directory.Exists(this.DefaultBackgroundsFolder))
            {
                Directory.CreateDirectory(this.DefaultBackgroundsFolder);
            }

            Database.Instance.WithUserWrapper(sqlWrapper =>
            {
                try
                {
                    // Counts rows that already have a positive selectedOrder. If there are none,
                    // the first added file gets 1 and the others get 0; if there is at least one,
                    // every file gets 0.
                    int count = Convert.ToInt32(Database.Instance.QuerySingleValue(sqlWrapper,
                        "SELECT COUNT(*) FROM themeImages WHERE (selectedOrder>0);"));

                    foreach (var filePath in filePaths.Where(File.Exists))
                    {
                        ThemeData.CreateThemeImage(null, filePath, count > 0 ? 0 : 1, false, sqlWrapper);
                        count = 1; // prevent more than 1 from being marked as default.
                    }

                    sqlWrapper.Commit();
                    // Reloads the in-memory list with the same context after the commit, so
                    // Backgrounds includes the new rows.
                    GetBackgrounds(sqlWrapper.Context);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error adding backgrounds");
                }
            });
        }

        /// <summary>
        /// Only empties the in-memory list; the themeImages table is left unchanged.
        /// </summary>
        public void ResetToDefault()
        {
            Backgrounds.Clear();
        }

        /// <summary>
        /// Chooses uniformly among cached images whose SourceId is "-LOCAL-", and returns null when
        /// there are none.
        /// </summary>
        public ThemeImage RandomLocalImage()
        {
            ThemeImage returnImage = null;

            var localImages = Backgrounds.Where(item => item.SourceId == "-LOCAL-").ToList();
            if (localImages.Any())
            {
                var random = new Random();
                var index = random.Next(localImages.Count());
                returnImage = localImages[index];
            }

            return returnImage;
        }

        /// <summary>
        /// Reloads from storage by default, and also when the cache is empty. Only images with a
        /// positive SelectedOrder are returned, highest first.
        /// </summary>
        public List<ThemeImage> SelectedImages(bool reloadBackgrounds = true)
        {
            if (reloadBackgrounds || !Backgrounds.Any())
            {
                Instance.LoadBackgrounds();
            }

            return Backgrounds.Where(item => item.SelectedOrder > 0).OrderByDescending(row => row.SelectedOrder).ToList();
        }

        public string SelectedImageProvider()
        {
            var provider = "";

            Database.Instance.WithUserWrapper(wrapper =>
            {
                // Reads the sourceId of the row with the highest selectedOrder from the table
                // instead of the cache. When there is no such row, or the value is null, the
                // result is an empty string.
                provider = Database.Instance
                    .QuerySingleValue(wrapper,
                        "SELECT sourceId FROM themeImages WHERE selectedOrder > 0 ORDER BY selectedOrder DESC LIMIT 1;")
                    ?.ToString() ?? string.Empty;
            });

            if ("-LOCAL-" == provider)
            {
                // We need to have the right value here for "From My PC", to avoid
                // metrics/analysis confusion.
                provider = Enum.GetName(typeof(ImageProvider), ImageProvider.FromMyPc);
            }

            return(provider);
        }

        /// <summary>
        /// Returns the next rotation time, the rotation period in milliseconds and the milliseconds
        /// left until that time. An unrecognised rotation gives today's midnight with 0 and 0, and
        /// nothing is saved.
        /// </summary>
        public Tuple<DateTime, long, long> NextRotationTime(DesktopBackgroundRandomization desiredRotation =  DesktopBackgroundRandomization.invalid)
        {
            if (DesktopBackgroundRandomization.invalid == desiredRotation)
            {
                // When no rotation is given, the value stored in the
                // "Setting.BackgroundRandomization" preference is used, defaulting to 0.
                desiredRotation = (DesktopBackgroundRandomization)PrefCache.Instance.GetPref("Setting.BackgroundRandomization", 0L);
            }

            var now = DateTime.Now;
            // Starts from today's midnight, and each case adds up to the aligned boundary. This
            // also removes the current milliseconds: at 14:42:10.600 the twoSec case gives
            // 14:42:12.000, which is 1400 ms away.
            var nextRotationTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            var rotationPeriodMilliseconds = 0L;
            var millisecondsUntil = 0L;

            switch (desiredRotation)
            {
                case DesktopBackgroundRandomization.twoSec:
                    nextRotationTime = nextRotationTime.AddHours(now.Hour);
                    nextRotationTime = nextRotationTime.AddMinutes(now.Minute);
                    nextRotationTime = nextRotationTime.AddSeconds(now.Second + 2);
                    rotationPeriodMilliseconds = 2000;
                    break;
                case DesktopBackgroundRandomization.tenSec:
                    nextRotationTime = nextRotationTime.AddHours(now.Hour);
                    nextRotationTime = nextRotationTime.AddMinutes(now.Minute);
                    nextRotationTime = nextRotationTime.AddSeconds(now.Second + 10);
                    rotationPeriodMilliseconds = 10000;
                    break;
                case DesktopBackgroundRandomization.halfHour:
                    nextRotationTime = nextRotationTime.AddHours(now.Hour);
                    // Moves to the next half-hour mark. At 14:42 this is 14:00 plus one hour, so
                    // 15:00, with 18 minutes left; at 14:10 it is 14:30.
                    if (now.Minute >= 30)
                    {
                        nextRotationTime = nextRotationTime.AddHours(1);
                    }
                    else
                    {
                        nextRotationTime = nextRotationTime.AddMinutes(30);
                    }

                    rotationPeriodMilliseconds = (long)TimeSpan.FromMinutes(30).TotalMilliseconds;
                    break;
                case DesktopBackgroundRandomization.hour:
                    nextRotationTime = nextRotationTime.AddHours(now.Hour + 1);
                    rotationPeriodMilliseconds = (long)TimeSpan.FromHours(1).TotalMilliseconds;
                    break;
                case DesktopBackgroundRandomization.week:
                    // DayOfWeek counts Sunday as 0, so the target is always the next Sunday at
                    // midnight. On Wednesday (3) four days are added, and on Sunday itself seven
                    // are added.
                    var weekday = (int)nextRotationTime.DayOfWeek;
                    var daysUntilNextRotation = 7;
                    nextRotationTime = nextRotationTime.AddDays(daysUntilNextRotation - weekday);
                    rotationPeriodMilliseconds = (long)TimeSpan.FromDays(7).TotalMilliseconds;
                    break;
            }

            if (0 < rotationPeriodMilliseconds)
            {
                // The target time is saved in ticks only when a real period was chosen.
                PrefCache.Instance.SetPref("Background.NextRandomizationTime", nextRotationTime.Ticks);
                millisecondsUntil = (long)(nextRotationTime - now).TotalMilliseconds;
            }
            else
            {
                millisecondsUntil = 0;
            }
           
            return Tuple.Create(nextRotationTime, rotationPeriodMilliseconds, millisecondsUntil);
        }
    }
}
