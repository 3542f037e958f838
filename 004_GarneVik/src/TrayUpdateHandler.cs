/*
 * Wraps Squirrel's UpdateManager to read the installed version and to download and apply releases
 * from a feed chosen by release channel. The channel, string version and SemanticVersion are
 * static values loaded on first read and cached. The channel comes from a per-user registry value
 * and defaults to gm. The versions fall back to "11.0." plus the unknown marker when the query
 * fails. UpdateAppAsync checks the feed and then branches on whether an installed version exists
 * and how it compares with the newest release. Nearly all outcomes and errors are logged rather
 * than thrown.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NLog;
using NuGet;
using Squirrel;

using System.Threading.Tasks;

namespace GarneVik
{
    class TrayUpdateHandler
    {
        public const string DEV_VERSION = "65535";
        public const string UNKNOW_VERSION = "65534";
        public const string ALPHA_RELEASE_CHANNEL = "alpha";
        public const string BETA_RELEASE_CHANNEL = "beta";
        public const string GM_RELEASE_CHANNEL = "gm";
        public const string APPLICATION_NAME = "QuavaVex";
        public const string TRAY_ICON_APP_NAME = "BrisaRia";
        public const string INSTALL_SETTINGS_BACKUP_FILENAME = "InstallSettings.txt";
        const ShortcutLocation DesktopLocations = ShortcutLocation.StartMenu | ShortcutLocation.Desktop;
        const ShortcutLocation TrayLocations = ShortcutLocation.StartMenu | ShortcutLocation.Startup;

        public static int MinOSVersionMajor
        {
            get { return _minOSVersionMajor; }
            private set { _minOSVersionMajor = value; }
        }
        public static int MinOSVersionMinor
        {
            get { return _minOSVersionMinor; }
            private set { _minOSVersionMinor = value; }
        }
        /// <summary>
        /// A null or empty cache triggers a query; later reads return the cached string without
        /// querying again.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                if (string.IsNullOrEmpty(_currentVersion))
                {
                    string replacesStubUrl = null;
                    string rootAppDirectory = null;

                    try
                    {
                        using (var mgr = new UpdateManager("", TrayUpdateHandler.APPLICATION_NAME, replacesStubUrl))
                        {
                            try
                            {
                                // If no installed version is found, calling ToString on the null
                                // result throws, and the inner catch stores "11.0.65534" without
                                // logging. Only failures in creating or disposing the manager
                                // reach the logging outer catch.
                                _currentVersion = mgr.CurrentlyInstalledVersion(rootAppDirectory).ToString();
                            }
                            catch (Exception)
                            {
                                _currentVersion = "11.0." + TrayUpdateHandler.UNKNOW_VERSION;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _currentVersion = "11.0." + TrayUpdateHandler.UNKNOW_VERSION;
                        TrayUpdateHandler._logger.Error(e, "Exception while pulling version.");
                    }
                }
                return _currentVersion;
            }
            private set
            {
                _currentVersion = value;
            }
        }

        /// <summary>
        /// Same lookup as CurrentVersion, but it caches the SemanticVersion object. Here a null
        /// installed version throws nothing, so the cache stays null and the next read queries
        /// again.
        /// </summary>
        public static SemanticVersion CurrentSemVer
        {
            get
            {
                if (_currentSemVer == null)
                {
                    string replacesStubUrl = null;
                    string rootAppDirectory = null;

                    try
                    {
                        using (var mgr = new UpdateManager("", TrayUpdateHandler.APPLICATION_NAME, replacesStubUrl))
                        {
                            try
                            {
                                _currentSemVer = mgr.CurrentlyInstalledVersion(rootAppDirectory);
                            }
                            catch (Exception)
                            {
                                _currentSemVer = new SemanticVersion("11.0." + TrayUpdateHandler.UNKNOW_VERSION);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _currentSemVer = new SemanticVersion("11.0." + TrayUpdateHandler.UNKNOW_VERSION);
                        TrayUpdateHandler._logger.Error(e, "Exception while pulling version.");
                    }
                }
                return _currentSemVer;
            }
            private set
            {
                _currentSemVer = value;
            }
        }

        /// <summary>
        /// Clears the static string cache, which is shared by all instances, so the next
        /// CurrentVersion read queries the installer again. CurrentSemVer's cache is not touched.
        /// </summary>
        public TrayUpdateHandler()
        {
            CurrentVersion = "";
        }

        public static string _installSettingsBackupPath = "";
        static Logger _logger = LogManager.GetLogger("Update");
        private static int _minOSVersionMajor = 6;
        private static int _minOSVersionMinor = 1;
        static string _currentVersion = "";
        private static SemanticVersion _currentSemVer = null;
        static string _releaseChannel = "";
        /// <summary>
        /// An empty or whitespace cache means the channel has not been loaded yet.
        /// </summary>
        public static string ReleaseChannel
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_releaseChannel))
                {
                    // CreateSubKey opens the key, or creates it if it is missing, so a first read
                    // also leaves an empty key behind.
                    using (RegistryKey PrefsKey = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        var releaseChannelValue = PrefsKey?.GetValue(@"Config.ReleaseChannel");
                        if (releaseChannelValue != null)
                        {
                            _releaseChannel = releaseChannelValue.ToString();
                        }

                        // A missing or blank registry value becomes gm. The cached value then
                        // stops any later registry reads.
                        if (String.IsNullOrWhiteSpace(_releaseChannel))
                        {
                            _releaseChannel = GM_RELEASE_CHANNEL;
                        }
                    }
                }
                return _releaseChannel;
            }
            // Replaces the cached channel; later reads return it as-is without checking the
            // registry.
            set
            {
                _releaseChannel = value;
                using (RegistryKey PrefsKey = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                {
                }
            }
        }

        /// <summary>
        /// Starts the update and returns without awaiting it, so the caller continues while the
        /// download runs.
        /// </summary>
        public void checkForUpdates()
        {
            UpdateAppAsync(true);
        }

        /// <summary>
        /// Progress callback, taking an int, passed to DownloadReleases only on the path where no
        /// installed version is found. The default does nothing; being public and static, it can be
        /// replaced before an update starts.
        /// </summary>
        public static Action<int> displayUpdateInfo = (intValue) =>
        {
        };

        public static async System.Threading.Tasks.Task UpdateAppAsync(bool confirmProceedwithUpdate = true)
        {
            TrayUpdateHandler._logger.Warn("Performing updateAppAsync");
            // Any channel other than exactly "beta" or "alpha" uses the gm feed. The comparison is
            // case-sensitive, so "Beta" also gets gm.
            var baseReleaseURL = "https://cdn.updates.example/updates/gm/";
            if (!String.IsNullOrWhiteSpace(TrayUpdateHandler.ReleaseChannel))
            {
                if (TrayUpdateHandler.ReleaseChannel == TrayUpdateHandler.BETA_RELEASE_CHANNEL)
                {
                    baseReleaseURL = "https://cdn.updates.example/updates/beta/";
                }
                else if (TrayUpdateHandler.ReleaseChannel == TrayUpdateHandler.ALPHA_RELEASE_CHANNEL)
                {
                    baseReleaseURL = "https://cdn.updates.example/updates/alpha/";
                }
            }

            try
            {
                string replacesStubUrl = null;

                using (var mgr = new UpdateManager(baseReleaseURL, TrayUpdateHandler.APPLICATION_NAME, replacesStubUrl))
                {
                    var updates = await mgr.CheckForUpdate();

                    var localVersion = updates.CurrentlyInstalledVersion;

                    if (updates.ReleasesToApply.Any())
                    {
                        // Sorting by version and taking the last entry gives the highest version
                        // among the releases to apply.
                        var latestVersion = updates.ReleasesToApply.OrderBy(x => x.Version).Last();

                        //check to see if our local version is null (not on a suqirrel box)
                        if (localVersion == null)
                        {
                            // Re-checks with true, which asks Squirrel to ignore delta packages,
                            // so a machine with no installed version gets full packages.
                            updates = await mgr.CheckForUpdate(true);

                            //forcing an update from older versions to squirrel version.
                            TrayUpdateHandler._logger.Error("Attempting update of unknown version.");
                            // The loop always runs two passes, since nothing ends it on success. A
                            // failed pass is logged and the next pass still runs.
                            var attempts = 0;
                            while( attempts < 2 )    // legacy does a download + apply here twice, do same
                            {
                                ++attempts;
                                try
                                {
                                    await mgr.DownloadReleases(updates.ReleasesToApply, displayUpdateInfo);
                                    await mgr.ApplyReleases(updates);
                                    await mgr.UpdateApp();
                                }
                                catch (Exception e)
                                {
                                    TrayUpdateHandler._logger.Error(e, "Failed to apply update.");
                                }
                            }
                            // Logged after both passes, whatever their outcome.
                            TrayUpdateHandler._logger.Info("Update complete pending restart of application.");
                        }
                        else if (latestVersion.Version > localVersion.Version)
                        {
                            var sb = new StringBuilder("Update to new version: ");
                            // Logs the version the install will have after the update, as reported
                            // by the check.
                            sb.Append(updates.FutureReleaseEntry.Version.ToString());

                            TrayUpdateHandler._logger.Info(sb.ToString());
                            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.UpdateStartedEvent.ToString(), null);

                            var attempts = 0;
                            while( attempts < 2 )
                            {
                                // Before the second pass, refreshes the update info with a
                                // full-package check, so the retry does not reuse the first
                                // check's release list.
                                if( attempts > 0 )
                                {
                                    updates = await mgr.CheckForUpdate(true);
                                }
                                ++attempts;
                                try
                                {
                                    TrayUpdateHandler._logger.Info("Downloading updates");
                                    await mgr.DownloadReleases(updates.ReleasesToApply);
                                    TrayUpdateHandler._logger.Info("Appying updates");
                                    await mgr.ApplyReleases(updates);
                                    TrayUpdateHandler._logger.Info("Updating the app");
                                    await mgr.UpdateApp();
                                }
                                catch (Exception e)
                                {
                                    TrayUpdateHandler._logger.Error(e, "Failed to apply update.");
                                }
                            }
                            TrayUpdateHandler._logger.Info("Update complete pending restart of application.");
                        }
                        else if (localVersion.Version > latestVersion.Version )
                        {
                            TrayUpdateHandler._logger.Error("Update Error.  Current version is newer than latest release.");
                        }
                        else
                        {
                            TrayUpdateHandler._logger.Info("No update needed on latest version.");
                        }
                    }
                    else
                    {
                        TrayUpdateHandler._logger.Info("No updates available.");
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures in creating the manager, in the checks, and in logging or
                // metrics outside the retry loops. These are logged instead of faulting the
                // returned task; channel lookup before the try is not covered.
                TrayUpdateHandler._logger.Error(e, "Caught exception while attempting update.");
            }
        }
    }
}
