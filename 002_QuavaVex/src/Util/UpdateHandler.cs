/*
 * Runs the application's update and install lifecycle on top of Squirrel's UpdateManager.
 * RunUpdateAsync picks a feed from preferences and the release channel, checks disk space, and
 * compares the installed release with the feed. It then downloads and applies releases with one
 * retry and moves CurrentStatus, which publishes a status-changed event on every assignment. The
 * install, update, uninstall and first-run hooks share one sequence: stop the tray app, rebuild
 * shortcuts, stub executables, the uninstall entry, protocol associations and the MAPI DLL, then
 * start the tray app again. A separate chain of download callbacks fetches, unpacks and registers
 * the Widevine CDM with CefSharp. All state is static and shared: cached version and channel
 * strings, the status, once-per-session notification flags, and a flag the hooks set that blocks
 * later update runs in the same process.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Events;
using NLog;
using CefSharp;
using Squirrel;
using NuGet;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Media;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Management;
using QuavaVex.Properties;
using System.ComponentModel;
using Application = System.Windows.Application;

namespace QuavaVex.Util
{
    /// <summary>
    /// All state lives in static fields, so every caller shares one view of version, channel and
    /// status. The only instance constructor clears the cached version string, which makes the next
    /// CurrentVersion read query the update manager again.
    /// </summary>
    public class UpdateHandler
    {
        /// <summary>
        /// Empty means not yet computed; GetInstallSettingsBackupPath fills it on first call and
        /// returns the cached value afterwards.
        /// </summary>
        private static string _installSettingsBackupPath = ""; // path to a backup file that we place with install criteria

        public const string DEV_VERSION = "65535";
        /// <summary>
        /// Becomes the patch number of the fallback version "11.0." + UNKNOW_VERSION, used by
        /// CurrentVersion and CurrentSemVer whenever the installed version cannot be read.
        /// </summary>
        public const string UNKNOW_VERSION = "65534";
        /// <summary>
        /// RunUpdateAsync compares the channel string against these three values to choose a feed
        /// URL; any other channel value falls back to the gm feed.
        /// </summary>
        public const string ALPHA_RELEASE_CHANNEL = "alpha";
        public const string BETA_RELEASE_CHANNEL = "beta";
        public const string GM_RELEASE_CHANNEL = "gm";

        /// <summary>
        /// Serves as the Squirrel application id and as the folder name under LocalAppData for
        /// stubs, the MAPI DLL and desktop shortcut backups.
        /// </summary>
        public const string APPLICATION_NAME = "QuavaVex";
        /// <summary>
        /// Used bare as the process name for finding and killing the tray app, and with ".exe"
        /// appended as the file to start and the shortcut target.
        /// </summary>
        public const string TRAY_ICON_APP_NAME = "LanravexTrayApp";
        public const string INSTALL_SETTINGS_BACKUP_FILENAME = "InstallSettings.txt";
        /// <summary>
        /// With 7 or more pending releases, RunUpdateAsync asks the feed again with deltas ignored
        /// and downloads a single full package.
        /// </summary>
        public const long MAX_DELTAS_TO_DOWNLOAD = 6; // Maximum number of deltas we can download.
        /// <summary>
        /// Used in two places: as the InstallerSize fallback, and as the remote size when the HEAD
        /// request in RunUpdateAsync reports 0.
        /// </summary>
        public const long DEFAULT_INSTALL_PACKAGE_SIZE_MB = 120; // Approximate size of the installer package in MB.

        /// <summary>
        /// The main app gets desktop and Start menu shortcuts. The tray app gets Startup folder and
        /// Start menu shortcuts, so Windows also launches it at logon.
        /// </summary>
        private const ShortcutLocation DesktopLocations = ShortcutLocation.Desktop | ShortcutLocation.StartMenu;
        private const ShortcutLocation TrayLocations = ShortcutLocation.Startup | ShortcutLocation.StartMenu;

        /// <summary>
        /// Caps how many times RegisterWidevine restarts the download after a failed registration.
        /// The count lives in widevineDownloadAttempts and is shared across the whole process.
        /// </summary>
        private const int maxDownloadAttempts = 3;

        private static NLog.Logger _logger = LogManager.GetLogger("Update");

        /// <summary>
        /// Only the install, update and uninstall hooks set this flag, and nothing in this class
        /// clears it. Once any of them has run in this process, RunUpdateAsync returns immediately.
        /// </summary>
        private static bool _UpdatingOrInstalling = false;
        /// <summary>
        /// Together with _minOSVersionMinor this sets 6.1 as the lowest OS version
        /// MeetsMinOSVersionForUpgrade accepts. The property setters are private and no member here
        /// assigns them.
        /// </summary>
        private static int _minOSVersionMajor = 6;
        private static int _minOSVersionMinor = 1;
        /// <summary>
        /// Zero or a negative value means "not set"; the InstallerSize getter then substitutes the
        /// default.
        /// </summary>
        private static long _installerSize = 0; // approximate size of the installer in megabytes

        /// <summary>
        /// Values are published through UpdateStatusChangedEvent whenever CurrentStatus is
        /// assigned. NeedRestart is sticky: the setter refuses to leave it for the rest of the
        /// process.
        /// </summary>
        public enum UpdateStatus
        {
            Unknown = 0,
            UpToDate = 1,
            OutOfDate = 2,
            Updating = 3,
            NeedRestart = 4
        }

        // If the available disk space is less than MAX_DELTAS_TO_DOWNLOAD * InstallerSize + InstallerSize, then
        // the updater won't attempt to download deltas.
        public static int MinOSVersionMajor
        {
            get { return UpdateHandler._minOSVersionMajor; }
            private set { UpdateHandler._minOSVersionMajor = value; }
        }

        public static int MinOSVersionMinor
        {
            get { return UpdateHandler._minOSVersionMinor; }
            private set { UpdateHandler._minOSVersionMinor = value; }
        }

        public static long InstallerSize
        {
            // For example, an unset value reads as 120 MB and a set value of 150 reads as 150.
            // RunUpdateAsync multiplies this by the release count plus one to budget disk space
            // for deltas.
            get { return UpdateHandler._installerSize > 0 ? UpdateHandler._installerSize : DEFAULT_INSTALL_PACKAGE_SIZE_MB; }
            set { UpdateHandler._installerSize = value; }
        }

        /// <summary>
        /// These flags make each disk-space metric fire at most once per process, even though
        /// RunUpdateAsync may run many times.
        /// </summary>
        private static bool InsufficientDiskSpaceNotified { get; set; } = false;
        private static bool LowDiskSpaceNotified { get; set; } = false;

        /// <summary>
        /// Deserialization target for the update info service's JSON; the lower-case property names
        /// match the JSON keys. Only remoteFileLocation is read here, by ProcessNewUpdateURL.
        /// </summary>
        public class RootUpdateWebServiceObject
        {
            public string currentVersion { get; set; }
            public string minAllowedVersion { get; set; }
            public string remoteFileLocation { get; set; }
            public string updateAvailable { get; set; }
        }

        /// <summary>
        /// Progress callback handed to DownloadReleases, but only on the unknown-version path of
        /// RunUpdateAsync. The default no-op lambda keeps it non-null unless a caller assigns null.
        /// </summary>
        public static Action<int> displayUpdateInfo { get; set; } = (intValue) => { };

        /// <summary>
        /// Empty means "look it up again"; the getter fills it and the private setter or
        /// constructor can clear it.
        /// </summary>
        private static string _currentVersion = "";

        public static string CurrentVersion
        {
            get
            {
                // Queries the update manager only while the cache is empty, so later reads return
                // the stored string. The base URL is empty because only the locally installed
                // version is requested.
                if (string.IsNullOrEmpty(_currentVersion))
                {
                    string updatesPath = null;
                    string applicationName = null;
                    try
                    {
                        using (var mgr = new UpdateManager("", APPLICATION_NAME, updatesPath, null))
                        {
                            try
                            {
                                // A null result throws on ToString and ends in the fallback below,
                                // as does any error from the manager call itself.
                                _currentVersion = mgr.CurrentlyInstalledVersion(applicationName).ToString();
                            }
                            catch (Exception ex)
                            {
                                // The inner fallback is not logged; only a failure to construct or
                                // dispose the manager reaches the logging catch below.
                                _currentVersion = "11.0." + UpdateHandler.UNKNOW_VERSION;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _currentVersion = "11.0." + UpdateHandler.UNKNOW_VERSION;
                        _logger.Error(ex, "Exception while pulling version.");
                    }
                }
                return _currentVersion;
            }
            private set { _currentVersion = value; }
        }

        private static SemanticVersion _currentSemVer = null;

        public static SemanticVersion CurrentSemVer
        {
            get
            {
                // Same lookup as CurrentVersion but cached separately as a SemanticVersion, so the
                // two can come from different queries. If the manager returns null without
                // throwing, the field stays null and the next read queries again.
                if (_currentSemVer == null)
                {
                    string updatesPath = null;
                    string applicationName = null;
                    try
                    {
                        using (var mgr = new UpdateManager("", APPLICATION_NAME, updatesPath, null))
                        {
                            try
                            {
                                _currentSemVer = mgr.CurrentlyInstalledVersion(applicationName);
                            }
                            catch (Exception ex)
                            {
                                _currentSemVer = new SemanticVersion("11.0." + UpdateHandler.UNKNOW_VERSION);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _currentSemVer = new SemanticVersion("11.0." + UpdateHandler.UNKNOW_VERSION);
                        _logger.Error(ex, "Exception while pulling version.");
                    }
                }
                return _currentSemVer;
            }
            private set { _currentSemVer = value; }
        }

        private static UpdateStatus _currentStatus = UpdateStatus.Unknown;
        public static UpdateStatus CurrentStatus
        {
            get
            {
                // allow a testing overload value for testing purposes
                UpdateStatus status = (UpdateStatus)PrefCache.Instance.GetPref("TestConfig.UpdateStatusOverride", (long)_currentStatus, true);

                return status;
            }

            private set
            {
                // After NeedRestart every later assignment is ignored, but the event still fires
                // with the retained value. Setting UpToDate after a completed update therefore
                // publishes NeedRestart again.
                if (_currentStatus != UpdateStatus.NeedRestart)
                {
                    _currentStatus = value;
                }
                GlobalEventHandler.Instance.GetEvent<UpdateStatusChangedEvent>().Publish(_currentStatus);
            }
        }

        /// <summary>
        /// Cached channel name shared by the ReleaseChannel property and GetRegistryReleaseChannel;
        /// whitespace or empty means not resolved yet.
        /// </summary>
        private static string _releaseChannel = "";

        public static string ReleaseChannel
        {
            get
            {
                // Lookup order is registry value, then preference, then "gm". CreateSubKey opens
                // the key or creates it, so a plain read can create it. Only when the registry had
                // no usable value does the getter write the resolved channel back and restart the
                // tray app.
                if (string.IsNullOrWhiteSpace(_releaseChannel))
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        var regValue = key?.GetValue("Config.ReleaseChannel");
                        if (regValue != null)
                        {
                            _releaseChannel = regValue.ToString();
                        }

                        if (string.IsNullOrWhiteSpace(_releaseChannel))
                        {
                            _releaseChannel = PrefCache.Instance.GetPref("Config.ReleaseChannel", "", true);
                            if (string.IsNullOrWhiteSpace(_releaseChannel))
                            {
                                _releaseChannel = UpdateHandler.GM_RELEASE_CHANNEL;
                            }
                            key?.SetValue("Config.ReleaseChannel", _releaseChannel);
                            UpdateHandler.RestartTrayApp();
                        }
                    }
                }
                return _releaseChannel;
            }

            set
            {
                string oldValue = _releaseChannel;
                // The value is written to the registry even when unchanged. The tray app restarts
                // only when a previous cached value existed and differs by ordinal comparison. So
                // "gm" to "beta" restarts, "" to "beta" does not, and "beta" to "Beta" does.
                _releaseChannel = value;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                {
                    key?.SetValue("Config.ReleaseChannel", _releaseChannel);
                    if (!string.IsNullOrEmpty(oldValue) && !string.Equals(oldValue, value))
                    {
                        UpdateHandler.RestartTrayApp();
                    }
                }
            }
        }

        /// <summary>
        /// Same registry read as the ReleaseChannel getter, but without the preference step, the
        /// write-back or the tray restart. It fills the same cache field, so if it runs first on an
        /// empty registry, a later ReleaseChannel read returns "gm" without consulting the
        /// preference.
        /// </summary>
        public static string GetRegistryReleaseChannel()
        {
            if (string.IsNullOrWhiteSpace(_releaseChannel))
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                {
                    var regValue = key?.GetValue("Config.ReleaseChannel");
                    if (regValue != null)
                    {
                        _releaseChannel = regValue.ToString();
                    }

                    if (string.IsNullOrWhiteSpace(_releaseChannel))
                    {
                        _releaseChannel = UpdateHandler.GM_RELEASE_CHANNEL;
                    }
                }
            }
            return _releaseChannel;
        }
        /// <summary>
        /// Backed by the Config.Language preference and empty when unset. SyncShortcuts and
        /// AdjustUninstallValues compare it case-insensitively against the "en-us-.." codes to
        /// choose icons, titles and executable names.
        /// </summary>
        public static string Cobrand
        {
            get
            {
                return PrefCache.Instance.GetPref("Config.Language", "", true);
            }

            set
            {
                string oldValue = value;

                {
                    PrefCache.Instance.SetPref("Config.Language", oldValue, true);
                }
            }
        }

        public UpdateHandler()
        {
            CurrentVersion = "";
        }

        /// <summary>
        /// Starts RunUpdateAsync with prompting enabled and returns without awaiting the task.
        /// </summary>
        public static void checkForUpdates()
        {
            RunUpdateAsync();
        }

        /// <summary>
        /// Flow: guard checks, feed URL selection, a disk-space gate, CheckForUpdate, a delta
        /// budget, a version comparison, then download, apply and UpdateApp with two attempts, and
        /// finally a tray restart. confirmProceedwithUpdate matters only when GetInfoLevel is above
        /// zero; otherwise no dialog is shown and the update goes ahead.
        /// </summary>
        public static async Task RunUpdateAsync(bool confirmProceedwithUpdate = true)
        {
            _logger.Warn("Performing updateAppAsync");

            if (_UpdatingOrInstalling)
            {
                return;
            }

            // On an OS older than 6.1 the method returns without touching status or showing any
            // message.
            if (!MeetsMinOSVersionForUpgrade())
            {
                return;
            }
            // look in the preferences for update options
            string applicationName = PrefCache.Instance.GetPref("Pref.UpdateAppName", UpdateHandler.APPLICATION_NAME, true);
            // Stays empty unless one of the three candidate URLs below survives validation.
            string baseUpdateURL = "";
            string overrideUpdateURL = PrefCache.Instance.GetPref("pref.UpdateURLOverride", "", true);
            string localFileUpdateURL = PrefCache.Instance.GetPref("pref.UpdateURLOverrideLocal", "", true);
            string configuredUpdateURL = PrefCache.Instance.GetPref("Pref.UpdateURL", "", true);
            string releaseChannel = ReleaseChannel;
            // The channel mapping is used only when no explicit Pref.UpdateURL preference is set.
            if (string.IsNullOrEmpty(configuredUpdateURL))
            {
                if (releaseChannel == UpdateHandler.GM_RELEASE_CHANNEL)
                {
                    configuredUpdateURL = "https://cdn.updates.example/updates/gm/";
                }
                else if (releaseChannel == UpdateHandler.BETA_RELEASE_CHANNEL)
                {
                    configuredUpdateURL = "https://cdn.updates.example/updates/beta/";
                }
                else if (releaseChannel == UpdateHandler.ALPHA_RELEASE_CHANNEL)
                {
                    configuredUpdateURL = "https://cdn.updates.example/updates/alpha/";
                }
                else
                {
                    configuredUpdateURL = "https://cdn.updates.example/updates/gm/";
                }
            }

            Uri tempURI;
            if (!string.IsNullOrWhiteSpace(overrideUpdateURL))
            {
                if (!(Uri.TryCreate(overrideUpdateURL, UriKind.Absolute, out tempURI)
                    && (tempURI.Scheme == Uri.UriSchemeHttp || tempURI.Scheme == Uri.UriSchemeHttps)))
                {
                    string errMgs = "Update Overide URL is bad: ";
                    errMgs += overrideUpdateURL;
                    _logger.Error(errMgs);
                    overrideUpdateURL = "";
                }
            }

            // The configured or channel URL gets the same absolute http/https check.
            if (!string.IsNullOrWhiteSpace(configuredUpdateURL))
            {
                if (!(Uri.TryCreate(configuredUpdateURL, UriKind.Absolute, out tempURI)
                    && (tempURI.Scheme == Uri.UriSchemeHttp || tempURI.Scheme == Uri.UriSchemeHttps)))
                {
                    string errMgs = "Base Update URL is bad: ";
                    errMgs += configuredUpdateURL;
                    _logger.Error(errMgs);
                    configuredUpdateURL = "";
                }
            }

            // Precedence is local override, then URL override, then configured URL. The local
            // override skips the URI check, so a non-HTTP location such as a folder path goes
            // straight to UpdateManager.
            if (!string.IsNullOrEmpty(localFileUpdateURL))
            {
                baseUpdateURL = localFileUpdateURL;
            }
            else if (!string.IsNullOrEmpty(overrideUpdateURL))
            {
                baseUpdateURL = overrideUpdateURL;
            }
            else if (!string.IsNullOrEmpty(configuredUpdateURL))
            {
                baseUpdateURL = configuredUpdateURL;
            }

            // This is reached only when every source was empty or rejected. The message box
            // appears only when the info level is above zero.
            if (string.IsNullOrWhiteSpace(baseUpdateURL))
            {
                _logger.Error("No valid update URL.");

                if (GetInfoLevel() > 0)
                {
                    System.Windows.Forms.MessageBox.Show("No valid update URL.");
                }
                return;
            }

            try
            {
                string updatesPath = null;
                // The one manager instance serves every check, download and apply in this run and
                // is disposed when the run ends.
                using (var manager = new UpdateManager(baseUpdateURL, applicationName, updatesPath))
                {
                    // Ensure enough disk space is available for an update.
                    long remoteInstallerSize = GetRemoteFileSize(new Uri("https://cdn.updates.example/updates/gm/Install_QuavaVex.exe"));
                    // A failed HEAD request, a missing Content-Length, or a file under 1 MB
                    // (truncated to 0) all fall back to the 120 MB default.
                    if (remoteInstallerSize <= 0)
                    {
                        remoteInstallerSize = UpdateHandler.DEFAULT_INSTALL_PACKAGE_SIZE_MB;
                    }
                    // Requires three times the installer size in free space. A 120 MB installer
                    // needs more than 360 MB free, so with 300 MB the run stops before contacting
                    // the feed. If GetDiskSpaceAvailableInMb returns 0, the run always stops here.
                    if (remoteInstallerSize * 3 > GetDiskSpaceAvailableInMb())
                    {
                        // Notify once per session.
                        if (!InsufficientDiskSpaceNotified)
                        {
                            InsufficientDiskSpaceNotified = true;
                            Dictionary<string, string> traits = new Dictionary<string, string>();
                            traits.Add("c_int1", GetDiskSpaceAvailableInMb().ToString());
                            Metrics.Instance.TrackEvent("InsufficientDiskSpaceForUpdate", traits);
                        }

                        return;
                    }

                    // The first check may return delta packages; ReleasesToApply lists every
                    // release between the installed one and the newest on the feed.
                    UpdateInfo updates = await manager.CheckForUpdate();
                    ReleaseEntry currentVersion = updates.CurrentlyInstalledVersion;
                    // Delta budget example: 4 pending releases and an InstallerSize of 120 need
                    // (4+1)*120 = 600 MB, so with 550 MB free the feed is queried again with
                    // deltas ignored. The 1L keeps the product in long arithmetic.
                    int numReleases = updates.ReleasesToApply.Count;

                    // If there are too many deltas or not enough disk space for the deltas, download and install directly to
                    // save time and disk space.
                    if (numReleases > UpdateHandler.MAX_DELTAS_TO_DOWNLOAD ||
                        (numReleases + 1L) * InstallerSize > GetDiskSpaceAvailableInMb())
                    {
                        // One flag covers both conditions, so whichever metrics apply are sent
                        // together once per session and never again after that.
                        if (!LowDiskSpaceNotified)
                        {
                            LowDiskSpaceNotified = true;
                            if (numReleases > UpdateHandler.MAX_DELTAS_TO_DOWNLOAD)
                            {
                                Dictionary<string, string> traits = new Dictionary<string, string>();
                                traits.Add("c_int1", numReleases.ToString());
                                Metrics.Instance.TrackDiagnostic("ExceedingMaxDeltasInUpdate", traits);
                            }

                            if ((numReleases + 1L) * InstallerSize > GetDiskSpaceAvailableInMb())
                            {
                                Dictionary<string, string> traits = new Dictionary<string, string>();
                                traits.Add("c_int1", GetDiskSpaceAvailableInMb().ToString());
                                Metrics.Instance.TrackEvent("LowDiskSpaceForUpdate", traits);
                            }
                        }

                        // Drop deltas and download the full package to save time and disk space.
                        updates = await manager.CheckForUpdate(true);
                    }

                    // An empty list means the feed offers nothing newer, and the run ends as
                    // UpToDate.
                    if (updates.ReleasesToApply.Any())
                    {
                        // Takes the highest version among the pending releases and compares it
                        // with the installed release below.
                        ReleaseEntry latestVersion = updates.ReleasesToApply.OrderBy(x => x.Version).Last();

                        // With no known installed release, the feed is queried again for a full
                        // package. Status becomes Updating before any prompt appears.
                        if (currentVersion == null)
                        {
                            CurrentStatus = UpdateStatus.Updating;
                            updates = await manager.CheckForUpdate(true);
                            // Yes is the default, so with the info level at 0 or prompting
                            // disabled the update proceeds without asking.
                            System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Yes;
                            _logger.Error("Attempting update of unknown version.");
                            if (UpdateHandler.GetInfoLevel() > 0)
                            {
                                string msg = "Current version is unknown.  Update to latest?";
                                if (confirmProceedwithUpdate)
                                {
                                    result = System.Windows.Forms.MessageBox.Show(msg, "Update?", System.Windows.Forms.MessageBoxButtons.YesNo);
                                }
                            }

                            if (result == System.Windows.Forms.DialogResult.Yes)
                            {
                                bool applied = false;
                                // Two attempts are made and the first success breaks out. If both
                                // fail, the method returns without restarting the tray app, and
                                // status keeps whatever was last assigned.
                                for (int attempts = 0; attempts < 2; attempts++)
                                {
                                    try
                                    {
                                        CurrentStatus = UpdateStatus.Updating;
                                        await manager.DownloadReleases(updates.ReleasesToApply, displayUpdateInfo);
                                        await manager.ApplyReleases(updates);
                                        // UpdateApp downloads the installer from the CDN and leans on it being installed to deal with a corner case of installing as a new machine name.
                                        await manager.UpdateApp();
                                        // Status changes only after download, apply and UpdateApp
                                        // have all completed in the same attempt.
                                        CurrentStatus = UpdateStatus.NeedRestart;
                                        applied = true;
                                        break;
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.Error(e, "Failed to apply update.");
                                    }
                                }

                                if (!applied)
                                {
                                    return;
                                }

                                // Stops and relaunches the tray app once the new release is in
                                // place.
                                UpdateHandler.RestartTrayApp();

                                _logger.Info("Update complete pending restart of application.");
                                if (UpdateHandler.GetInfoLevel() > 0)
                                {
                                    System.Windows.Forms.MessageBox.Show("The application has been updated - please close and restart.");
                                }
                            }
                        }
                        else if (latestVersion.Version > currentVersion.Version)
                        {
                            // Normal upgrade path. The log and prompt text is built from
                            // FutureReleaseEntry, for example "Update to new version: 2.3.0".
                            System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Yes;
                            StringBuilder sb = new StringBuilder("Update to new version: ");
                            sb.Append(updates.FutureReleaseEntry.Version.ToString());
                            _logger.Info(sb.ToString());
                            if (UpdateHandler.GetInfoLevel() > 0)
                            {
                                if (confirmProceedwithUpdate)
                                {
                                    result = System.Windows.Forms.MessageBox.Show(sb.ToString(), "Update?", System.Windows.Forms.MessageBoxButtons.YesNo);
                                }
                            }

                            if (result == System.Windows.Forms.DialogResult.Yes)
                            {
                                // The started metric is sent once, before the attempts; the
                                // applied metric below is sent only after a success.
                                Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.UpdateStartedEvent.ToString(), null);
                                bool applied = false;
                                for (int attempts = 0; attempts < 2; attempts++)
                                {
                                    // A second attempt re-queries with deltas ignored, so a
                                    // failure while applying deltas is retried with a full
                                    // package.
                                    if (attempts > 0)
                                    {
                                        updates = await manager.CheckForUpdate(true);
                                    }
                                    try
                                    {
                                        CurrentStatus = UpdateStatus.Updating;
                                        _logger.Info("Downloading updates");
                                        // No progress callback here, unlike the unknown-version
                                        // path above.
                                        await manager.DownloadReleases(updates.ReleasesToApply, null);
                                        _logger.Info("Appying updates");
                                        await manager.ApplyReleases(updates);
                                        _logger.Info("Updating the app");
                                        // UpdateApp downloads the installer from the CDN and leans on it being installed to deal with a corner case of installing as a new machine name.
                                        await manager.UpdateApp();
                                        CurrentStatus = UpdateStatus.NeedRestart;
                                        applied = true;
                                        break;
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.Error(e, "Failed to apply update.");
                                        // The failure dialog appears once per failed attempt, so
                                        // two failures show two dialogs.
                                        if (UpdateHandler.GetInfoLevel() > 0)
                                        {
                                            System.Windows.Forms.MessageBox.Show("Failed to apply update.");
                                        }
                                    }
                                }
                                // After two failures the run ends without the applied metric, the
                                // tray restart or the restart message.
                                if (!applied)
                                {
                                    return;
                                }
                                UpdateHandler.RestartTrayApp();

                                Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.UpdateAppliedEvent.ToString(), null);
                                _logger.Info("Update complete pending restart of application.");
                                if (UpdateHandler.GetInfoLevel() > 0)
                                {
                                    System.Windows.Forms.MessageBox.Show("The application has been updated - please close and restart.");
                                }
                            }
                        }
                        else if (currentVersion.Version > latestVersion.Version)
                        {
                            // An installed release newer than anything on the feed is still
                            // treated as UpToDate, but it is logged at error level.
                            CurrentStatus = UpdateStatus.UpToDate;
                            _logger.Error("Update Error.  Current version is newer than latest release.");
                            if (UpdateHandler.GetInfoLevel() > 0)
                            {
                                System.Windows.Forms.MessageBox.Show("Current is newer than released version.");
                            }
                        }
                        else
                        {
                            // Equal versions mean the installed release is already the newest.
                            CurrentStatus = UpdateStatus.UpToDate;
                            _logger.Info("No update needed on latest version.");
                            if (UpdateHandler.GetInfoLevel() > 0)
                            {
                                System.Windows.Forms.MessageBox.Show("Current is version is latest.");
                            }
                        }
                    }
                    else
                    {
                        // Reached when ReleasesToApply is empty, whether from the first check or
                        // from the full-package recheck.
                        CurrentStatus = UpdateStatus.UpToDate;
                        _logger.Info("No updates available.");
                        if (UpdateHandler.GetInfoLevel() > 0)
                        {
                            System.Windows.Forms.MessageBox.Show("No Updates are available at this time.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches errors from manager construction, CheckForUpdate and anything outside
                // the retry loops. CurrentStatus is not changed here.
                _logger.Error(e, "Caught exception while attempting update.");
                if (UpdateHandler.GetInfoLevel() > 0)
                {
                    System.Windows.Forms.MessageBox.Show("Update failed.  Possibly bad URL.");
                }
            }
        }

        // Returns disk space available in megabytes; returns 0 if we cannot determine the value.
        public static long GetDiskSpaceAvailableInMb()
        {
            // Stays 0 when no drive matches the executable's path; callers read 0 as "no space"
            // rather than "unknown".
            long availableSpace = 0;

            DriveInfo[] drives = DriveInfo.GetDrives();
            string path = Assembly.GetExecutingAssembly().Location;
            foreach (DriveInfo drive in drives)
            {
                if (path.StartsWith(drive.Name) && drive.AvailableFreeSpace > 0)
                {
                    // Converts bytes to whole megabytes by integer division, for example
                    // 5,368,709,120 bytes becomes 5120.
                    availableSpace = drive.AvailableFreeSpace / (1024 * 1024);
                    break;
                }
            }

            return availableSpace;
        }

        /// <summary>
        /// Squirrel update hook. It first blocks update checks, then copies cookies and stops the
        /// tray app so its files can be replaced. Next it rebuilds shortcuts, the uninstall entry,
        /// associations and the MAPI DLL, refreshes the cleaner in its own try block, and starts
        /// the tray app last.
        /// </summary>
        public static void OnAppUpdate(Version version)
        {
            _logger.Warn("UpdateHandler running OnAppUpdate");
            _UpdatingOrInstalling = true;
            CopyCookiesToCacheFolder();

            StopTrayApp();
            CreateShortcuts();
            AdjustUninstallValues();
            SetAsDefaultOptions();
            UpdateMapiDLL();

            // update the tool that cleans up installs.
            try
            {
                UpdateInstallCleaner();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while updating install cleaner");
            }

            StartupTrayApp();
        }
        /// <summary>
        /// Same steps as OnAppUpdate, but one try block covers the first group and the log is
        /// flushed so buffered entries are written out. A failure partway through still leaves the
        /// cleaner copy and the tray start to run.
        /// </summary>
        public static void OnInitialInstall(Version version)
        {
            _logger.Warn("UpdateHandler running OnInitialInstall");
            try
            {
                _UpdatingOrInstalling = true;

                CopyCookiesToCacheFolder();

                StopTrayApp();
                CreateShortcuts();
                AdjustUninstallValues();
                SetAsDefaultOptions();
                UpdateMapiDLL();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while doing initial install.");
                NLog.LogManager.Flush();
            }

            // update the tool that cleans up installs. (installation would be the first use of this - do it on its own
            // so it won't be hurt by the other items above crashing.)
            try
            {
                UpdateInstallCleaner();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while updating install cleaner");
                NLog.LogManager.Flush();
            }

            StartupTrayApp();
        }
        /// <summary>
        /// Uninstall runs in this order: stop the tray app, disable metrics and record the
        /// uninstall, delete the app's registry key, remove shortcuts, uninstall EntryProtect, and
        /// launch the cleaner. If shortcut removal throws, the EntryProtect uninstall and the
        /// cleaner are skipped.
        /// </summary>
        public static void OnAppUninstall(Version version)
        {
            _logger.Warn("UpdateHandler running OnAppUninstall");
            _UpdatingOrInstalling = true;

            StopTrayApp();
            string exeName = System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location);
            string trayExeName = UpdateHandler.TRAY_ICON_APP_NAME + ".exe";
            string updatesPath = null;

            // turn off datacommitted event and any other update events
            QuavaVex.Models.MetricsUserData.Instance.SetCookieStoreAvailable(false);
            Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.UninstallEvent.ToString(), null);

            // Passing false to DeleteSubKeyTree makes a missing key a no-op. This key holds the
            // cached release channel, so the channel is lost with it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software"))
            {
                key.DeleteSubKeyTree("DesktopGold", false);
            }

            try
            {
                using (var mgr = new UpdateManager("", APPLICATION_NAME, updatesPath)) // base url not needed on uninstall
                {
                    mgr.RemoveShortcutsForExecutable(exeName, DesktopLocations);
                    mgr.RemoveShortcutsForExecutable(trayExeName, TrayLocations);
                }
                RunEntryProtectUninstall();
                RunUninstallCleaner();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while Removing shortcuts.");
            }
        }
        /// <summary>
        /// Only notifies; nothing is cleaned up or changed here.
        /// </summary>
        public static void onAppObsoleted(Version version)
        {
            if (UpdateHandler.GetInfoLevel() > 0)
            {
                System.Windows.Forms.MessageBox.Show("App is obsolete.");
            }
            _logger.Warn("UpdateHandler running onAppObsoleted");
        }
        /// <summary>
        /// First-run hook: records the install metric, then does the same setup as an install
        /// without stopping the tray app first. The MAPI DLL step runs twice here, because
        /// SetAsDefaultOptions calls UpdateMapiDLL as well.
        /// </summary>
        public static void onFirstRun()
        {
            _logger.Warn("UpdateHandler running onFirstRun");

            Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.InstallEvent.ToString(), null);

            CreateShortcuts();
            AdjustUninstallValues();
            UpdateMapiDLL();
            SetAsDefaultOptions();

            StartupTrayApp();
        }
        /// <summary>
        /// Registers the mailto handler and refreshes MAPI, then web handlers. The http
        /// registration carries the .html and .htm file types, while https, ftp and the lanravex
        /// scheme reuse the "http" handler. A failure in any call skips every registration after
        /// it.
        /// </summary>
        public static void SetAsDefaultOptions()
        {
            try
            {
                AssociationsHandler.RegisterProtocol("mailto", "mailto", "Mail", null);

                UpdateMapiDLL();

                AssociationsHandler.RegisterProtocol("http", "http", "StartMenuInternet", new string[] { ".html", ".htm" });

                AssociationsHandler.RegisterProtocol("https", "http", "StartMenuInternet", null);

                AssociationsHandler.RegisterProtocol("ftp", "http", "StartMenuInternet", null);
                AssociationsHandler.RegisterProtocol("lanravex", "http", "StartMenuInternet", null);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while setting up defaults during first run.");
            }
        }

        /// <summary>
        /// Every message box in this class is gated on this being above zero; the default of 0
        /// keeps update runs silent. The stored long is cast to int.
        /// </summary>
        public static int GetInfoLevel()
        {
            return (int)PrefCache.Instance.GetPref("Pref.UpdateInfoLevel", 0L, true);
        }
        /// <summary>
        /// Default endpoint for update info, replaceable through the Pref.UpdateInfoURL preference.
        /// </summary>
        public static string GetUpdateWebseverURL()
        {
            return PrefCache.Instance.GetPref("Pref.UpdateInfoURL", "https://updateinfo.updates.example/client/updates", true);
        }
        /// <summary>
        /// Fetches update info asynchronously; ProcessNewUpdateURL handles the response when it
        /// arrives.
        /// </summary>
        public static void CheckForNewUpdateURL()
        {

            WebRequestor.Instance.GetAsynchronous(GetUpdateWebseverURL(), "", new WebRequestDataReader(ProcessNewUpdateURL), true);
        }

        /// <summary>
        /// Reads the JSON response and stores remoteFileLocation as the URL override preference,
        /// which the next RunUpdateAsync validates and, if it passes, prefers. Parse errors are
        /// swallowed, and the method returns false on every path.
        /// </summary>
        private static bool ProcessNewUpdateURL(StreamOrString responseJson, object context)
        {
            bool overwriteCachedResponse = false;

            var jsonSerializer = new JavaScriptSerializer();
            try
            {

                // parse data
                UpdateHandler.RootUpdateWebServiceObject ret = null;
                var responseJsonString = responseJson.GetString();

                ret = jsonSerializer.SafeDeserialize<UpdateHandler.RootUpdateWebServiceObject>(responseJsonString);

                if (ret != null)
                {
                    PrefCache.Instance.SetPref("pref.UpdateURLOverride", ret.remoteFileLocation, true);
                }
            }
            catch (Exception ex)
            {

            }

            return overwriteCachedResponse;
        }

        // Shut down the tray app or we can't replace the executables for it.
        public static void StopTrayApp()
        {
            _logger.Warn("Stopping tray app");
            // Calls Kill on every process with the tray app's name and returns without waiting for
            // them to exit.
            Process[] actualProcesses = Process.GetProcessesByName(TRAY_ICON_APP_NAME);
            foreach (Process p in actualProcesses)
            {
                p.Kill();
            }
        }
        public static void StartupTrayApp()
        {
            _logger.Warn("Running updated tray app");
            ProcessStartInfo psi = null;

            // Update.exe sits one folder above the version folder in Squirrel's layout. Launching
            // through it with --processStart starts the tray app from the current version folder
            // and passes "--installorupdate" on via --process-start-args.
            string updaterAppLocation = System.Windows.Forms.Application.StartupPath + "\\..\\Update.exe";
            string appLocation = System.Windows.Forms.Application.StartupPath + "\\" + TRAY_ICON_APP_NAME + ".exe";

            if (System.IO.File.Exists(updaterAppLocation))
            {
                // The path is quoted so a folder containing spaces stays a single argument.
                updaterAppLocation = string.Format("\"{0}\"", updaterAppLocation);
                psi = new ProcessStartInfo(updaterAppLocation);
                psi.Arguments = "--processStart " + UpdateHandler.TRAY_ICON_APP_NAME + ".exe --process-start-args \"--installorupdate\"";
            }
            else if (System.IO.File.Exists(appLocation))
            {
                appLocation = string.Format("\"{0}\"", appLocation);
                psi = new ProcessStartInfo(appLocation);
                psi.Arguments = "--installorupdate";
            }

            // If neither executable exists, nothing starts and only an error is logged.
            if (psi != null)
            {
                psi.WorkingDirectory = System.Windows.Forms.Application.StartupPath;
                Process.Start(psi);
            }
            else
            {
                _logger.Error("Failed to locate tray app.");
            }
        }

        /// <summary>
        /// Stops before starting, so a running tray app is replaced instead of running alongside a
        /// second copy.
        /// </summary>
        public static void RestartTrayApp()
        {
            StopTrayApp();
            StartupTrayApp();
        }

        public static bool MeetsMinOSVersionForUpgrade()
        {
            bool meetsMinVer = false;

            Version ver = Environment.OSVersion.Version;
            // Compares major first, then minor. 6.0 fails, while 6.1, 6.3 and 10.0 all pass.
            if (ver.Major > MinOSVersionMajor || (ver.Major == MinOSVersionMajor && ver.Minor >= MinOSVersionMinor))
            {
                meetsMinVer = true;
            }

            return meetsMinVer;
        }

        /// <summary>
        /// Passes true, so the manager only keeps existing shortcuts current instead of creating
        /// new ones.
        /// </summary>
        public static void UpdateShortcuts()
        {
            _logger.Warn("Updating shortcuts");
            SyncShortcuts(true); // args is update only
        }
        /// <summary>
        /// Passes false for a full sync that creates any missing shortcuts.
        /// </summary>
        public static void CreateShortcuts()
        {
            _logger.Warn("Creating shortcuts");
            SyncShortcuts(false); // args is full sync
        }

        // We need to remove old shortcuts in the event of a cobrand change.
        // Checks for both "QuavaVex Gold.lnk" and "QuavaVex.lnk" and 
        // if they both exist, we remove the old "QuavaVex.lnk".
        public static void RemoveOldShortcuts()
        {
            _logger.Warn("RemoveOldShortcuts called.");

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The Start menu check looks inside the Programs\Lanravex Inc subfolder, not at the
            // Start menu root.
            string startmenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Lanravex Inc");

            string currShortcutDesktop = Path.Combine(desktop, "QuavaVex Gold.lnk");
            string currShortcutStartMenu = Path.Combine(startmenu, "QuavaVex Gold.lnk");

            string oldShortcutDesktop = Path.Combine(desktop, "QuavaVex.lnk");
            string oldShortcutStartMenu = Path.Combine(startmenu, "QuavaVex.lnk");

            try
            {
                // Check for existence of old shortcut and remove both if the new shortcut also exists.
                if (File.Exists(oldShortcutDesktop) || File.Exists(oldShortcutStartMenu))
                {
                    _logger.Warn("Found old shortcuts.  Removing them if a new one exists.");
                    // Each location is handled on its own: an old shortcut is deleted only when
                    // the new one exists in that same folder, so a user never ends up with none.
                    if (File.Exists(oldShortcutDesktop) && File.Exists(currShortcutDesktop))
                    {
                        File.Delete(oldShortcutDesktop);
                    }

                    if (File.Exists(oldShortcutStartMenu) && File.Exists(currShortcutStartMenu))
                    {
                        File.Delete(oldShortcutStartMenu);
                    }
                    Win32API.SHChangeNotify(Win32API.SHCNE_ASSOCCHANGED, 0x1000, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED, SHCNF_FLUSH
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while removing old shortcuts.");
            }
        }

        // updateOnly = true means we are just making sure the shortcut is in place, false means just create it if it does not exist
        public static void SyncShortcuts(bool updateOnly)
        {
            _logger.Warn("UpdateHandler running OnAppUpdate");

            // Copies stub executables into place before any shortcut is created or updated.
            VerifyStubExecutables();

            string appName = System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location);
            string trayName = UpdateHandler.TRAY_ICON_APP_NAME + ".exe";
            string updatesPath = null;

            try
            {
                using (var mgr = new UpdateManager("", APPLICATION_NAME, updatesPath)) // base url not needed for shortcuts
                {
                    _logger.Warn("Syncing shortcuts");

                    // fix up the shortcuts for anything other than the main cobrand (just lanravex at 7/17/2015)
                    string quavavexIconLocation = null;
                    string shortcutName = null;

                    // Each of the three recognized codes swaps in its own icon, title and
                    // executable names. Any other value leaves the entry assembly and tray names
                    // in place with a null icon and name, so the manager's defaults apply.
                    string Cobrand = UpdateHandler.Cobrand;
                    if (!string.IsNullOrWhiteSpace(Cobrand) && Cobrand.Equals("en-us-cs", StringComparison.InvariantCultureIgnoreCase))
                    {
                        quavavexIconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\en-us-cs\ShortcutIcon.ico");
                        shortcutName = Properties.Resources.ApplicationTitle;
                        appName = "Cylezo.exe";
                        trayName = "CylezoTrayApp.exe";
                    }
                    else if (!string.IsNullOrWhiteSpace(Cobrand) && Cobrand.Equals("en-us-yo", StringComparison.InvariantCultureIgnoreCase))
                    {
                        quavavexIconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\en-us-yo\ShortcutIcon.ico");
                        shortcutName = Properties.Resources.ApplicationTitle;
                        appName = "Yahoo.exe";
                        trayName = "YahooTrayApp.exe";
                    }
                    else if (!string.IsNullOrWhiteSpace(Cobrand) && Cobrand.Equals("en-us-dg", StringComparison.InvariantCultureIgnoreCase))
                    {
                        quavavexIconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\en-us-dg\ShortcutIcon.ico");
                        shortcutName = Properties.Resources.ApplicationTitle;
                        appName = "DesktopGold.exe";
                        trayName = "DesktopGoldTrayApp.exe";
                    }

                    // Both shortcuts use the same icon and name, and updateOnly is passed through
                    // unchanged.
                    mgr.CreateShortcutsForExecutable("" + appName, DesktopLocations, updateOnly, null, quavavexIconLocation, shortcutName);
                    mgr.CreateShortcutsForExecutable("" + trayName, TrayLocations, updateOnly, null, quavavexIconLocation, shortcutName);

                    // Runs after the new shortcuts exist, because RemoveOldShortcuts deletes a
                    // legacy shortcut only when its replacement is present.
                    RemoveOldShortcuts();
                }

                // Runs outside the using block but inside the try, so a copy failure is logged by
                // the same catch.
                BackupDesktopShortcut();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while sync'ing shortcuts");
            }
        }

        /// <summary>
        /// Makes the Windows uninstall entry show the right title and icon. The icon is copied into
        /// the stub folder as app.ico, overwriting any earlier copy, and DisplayName is set under
        /// the per-user Uninstall key.
        /// </summary>
        public static void AdjustUninstallValues()
        {
            string quavavexIconLocation = null;
            string shortcutName = Properties.Resources.ApplicationTitle;
            string Cobrand = UpdateHandler.Cobrand;
            if (!string.IsNullOrWhiteSpace(Cobrand) && Cobrand.Equals("en-us-cs", StringComparison.InvariantCultureIgnoreCase))
            {
                quavavexIconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\en-us-cs\ShortcutIcon.ico");
            }
            else
            {
                quavavexIconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Resources\ShortcutIcon.ico");
            }
            // Requests the unquoted folder, since the result is used as a file path rather than a
            // command line.
            string lanravexStubPath = Path.Combine(UpdateHandler.GetStubExeFolder(wrapInQuotes: false), @"app.ico");

            try
            {
                if (File.Exists(quavavexIconLocation))
                {
                    File.Copy(quavavexIconLocation, lanravexStubPath, true);
                }

                // Opens or creates HKCU\...\Uninstall\QuavaVex with write access to the subtree.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (RegistryKey key = baseKey.CreateSubKey(UpdateHandler.currentVersionRegSubKey + "\\" + "QuavaVex", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    key.SetValue("DisplayName", shortcutName, RegistryValueKind.String);
                }

                // The shell refresh is posted to the UI dispatcher and runs later, after this
                // method has returned.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Win32API.SHChangeNotify(Win32API.SHCNE_ASSOCCHANGED, 0x1000, IntPtr.Zero, IntPtr.Zero); // SHCNE_ASSOCCHANGED, SHCNF_FLUSH
                }));
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while adjusting uninstall for Cobrand.");
            }
        }

        public static void UpdateMapiDLL()
        {
            _logger.Warn("Updating MAPI Dll");

            try
            {
                // The DLL goes to LocalAppData\QuavaVex\DesktopGoldMAPI.dll. It is copied from the
                // application folder, overwriting any existing copy, and only if the source file
                // exists.
                string mapiDllPath = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), UpdateHandler.APPLICATION_NAME);
                mapiDllPath = Path.Combine(mapiDllPath, "DesktopGoldMAPI.dll");
                string tmpFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopGoldMAPI.dll"); ;
                _logger.Info(mapiDllPath);
                _logger.Info(tmpFileName);

                if (File.Exists(tmpFileName))
                {
                    File.Copy(tmpFileName, mapiDllPath, true);
                    // Registration follows the copy, so it always points at the freshly copied
                    // DLL.
                    AssociationsHandler.RegisterMAPI(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while updating MAPI DLL");
            }
        }

        /// <summary>
        /// Makes sure the app and tray stub executables exist in the LocalAppData folder, then
        /// deletes leftover stubs that do not belong there. Any error is logged and the remaining
        /// steps are skipped.
        /// </summary>
        public static void VerifyStubExecutables()
        {
            _logger.Warn("Running VerifyStubExecutables");

            try
            {
                string localappFolder = Environment.GetEnvironmentVariable("LocalAppData");
                // Without LocalAppData there is no stub folder to work in, so the method returns
                // early.
                if (string.IsNullOrEmpty(localappFolder))
                {
                    return;
                }

                localappFolder = Path.Combine(localappFolder, UpdateHandler.APPLICATION_NAME);

                // check the quavavex stub.

                string pathToStubApp = Path.Combine(localappFolder, UpdateHandler.APPLICATION_NAME + ".exe");

                string pathToExecutableStub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateHandler.APPLICATION_NAME);
                pathToExecutableStub += "_ExecutionStub.exe";
                _logger.Info(pathToStubApp);
                _logger.Info(pathToExecutableStub);

                // Copies only when the target is missing and the bundled stub exists; an existing
                // stub is never overwritten.
                if (!File.Exists(pathToStubApp) && File.Exists(pathToExecutableStub))
                {
                    // this causes crashes because you cannot copy over a file that is in use (running on that exe even though the file is not present).
                    _logger.Warn("Stub exe missing for QuavaVex exe.");
                    File.Copy(pathToExecutableStub, pathToStubApp);
                }


                // do the same for the tray stub.
                string pathTotrayStub = localappFolder;
                pathTotrayStub = Path.Combine(pathTotrayStub, UpdateHandler.TRAY_ICON_APP_NAME + ".exe");

                string pathToTrayExecutableStub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateHandler.TRAY_ICON_APP_NAME);
                pathToTrayExecutableStub += "_ExecutionStub.exe";
                _logger.Info(pathTotrayStub);
                _logger.Info(pathToTrayExecutableStub);

                if (!File.Exists(pathTotrayStub) && File.Exists(pathToTrayExecutableStub))
                {
                    // this causes crashes because you cannot copy over a file that is in use (running on that exe even though the file is not present).
                    _logger.Warn("Stub exe missing for Tray exe.");
                    File.Copy(pathToTrayExecutableStub, pathTotrayStub);
                }

                // Clean up CEF stubs
                string cefLauncherExePath = Path.Combine(localappFolder, "CefSharp.BrowserSubprocess.exe");
                // Removes the CEF subprocess executable and its stub from the stub folder if
                // present.
                if (File.Exists(cefLauncherExePath))
                {
                    File.Delete(cefLauncherExePath);
                }

                string cefLauncherStubPath = Path.Combine(localappFolder, "CefSharp.BrowserSubprocess_ExecutionStub.exe");
                if (File.Exists(cefLauncherStubPath))
                {
                    File.Delete(cefLauncherStubPath);
                }

                // Clean up entryprotect stub
                string entryProtectStubPath = Path.Combine(localappFolder, "EntryProtect_Installer.exe");
                // Removes the EntryProtect installer stub from the same folder.
                if (File.Exists(entryProtectStubPath))
                {
                    File.Delete(entryProtectStubPath);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Caught exception while verifying stub exes.");
            }
        }

        /// <summary>
        /// Both constants hold the same per-user Uninstall path; AdjustUninstallValues uses
        /// currentVersionRegSubKey.
        /// </summary>
        private const string currentVersionRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string uninstallRegSubKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static string GetStubExeFolder(bool wrapInQuotes = true)
        {
            string localappFolder = Environment.GetEnvironmentVariable("LocalAppData");
            if (string.IsNullOrEmpty(localappFolder))
            {
                return "";
            }

            string dataFilePath = Path.Combine(localappFolder, @"QuavaVex\");

            if (wrapInQuotes)
            {
                dataFilePath = string.Format("\"{0}\"", dataFilePath);
            }

            return dataFilePath;
        }

        /// <summary>
        /// Builds the stub path from the unquoted folder, then quotes the whole path if asked.
        /// </summary>
        public static string GetStubExePath(bool wrapInQuotes = true)
        {
            string filePath = Path.Combine(GetStubExeFolder(false), "QuavaVex.exe");

            if (wrapInQuotes)
            {
                filePath = string.Format("\"{0}\"", filePath);
            }

            return filePath;
        }

        /// <summary>
        /// BaseDirectory ends with a separator, so GetDirectoryName returns that same folder. For
        /// example "...\app-1.2.3\" becomes "...\app-1.2.3", giving "...\app-1.2.3\QuavaVex.exe".
        /// </summary>
        public static string GetApplicationExePath(bool wrapInQuotes = true)
        {
            string filePath = System.IO.Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "QuavaVex.exe");

            if (wrapInQuotes)
            {
                filePath = string.Format("\"{0}\"", filePath);
            }

            return filePath;
        }

        public static void BackupDesktopShortcut()
        {
            // Backups go to LocalAppData\QuavaVex, the same folder as the stub executables.
            string localappFolder = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("LocalAppData"), UpdateHandler.APPLICATION_NAME);

            // iterate the files on the desktop to find the quavavex shortcut
            DirectoryInfo diDesktop = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

            FileInfo[] filesFound = diDesktop.GetFiles("*.lnk");
            foreach (FileInfo fi in filesFound)
            {
                // shortcut file name will have QuavaVex in it. I don't want to move it after it has been moved once. So only move it from the desktop to the appdata folder
                if (fi.Name.Contains("QuavaVex"))
                {
                    // Copies every desktop .lnk whose name contains "QuavaVex" (case-sensitive),
                    // overwriting earlier backups. Nothing here catches errors, so a failure
                    // propagates to the caller.
                    File.Copy(fi.FullName, Path.Combine(localappFolder, fi.Name), true);
                }
            }
        }

        public static void UpdateInstallCleaner()
        {
            // The bundled cleaner is stored under a different file name, JalriTia.exe, in the
            // QuavaVexData folder.
            string sourcePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "LanravexInstallCleaner.exe");
            string localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\");
            string destPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\JalriTia.exe");

            _logger.Info("InstallCleaner source: {0}", sourcePath);
            _logger.Info("InstallCleaner dest: {0}", destPath);

            FileInfo src = new FileInfo(sourcePath);
            FileInfo dest = new FileInfo(destPath);

            // sicne we are accessing the non-writen momory version of the EXE, copying is pretty memory intensive so only do it if
            // you have to.
            if (src.Exists)  // Sometimes false for VSTS
            {
                // create the folder if it does not exist
                if (!Directory.Exists(localDataPath))
                {
                    Directory.CreateDirectory(localDataPath);
                }

                // copy the file if it does not exist or if the source is newer than the local copy.
                if (!dest.Exists || src.LastWriteTime > dest.LastWriteTime)
                {
                    _logger.Warn("Copying over new InstallCleaner.");
                    src.CopyTo(dest.FullName, true);
                }
            }

            // Refresh is needed because FileInfo caches existence from before the copy; without it
            // a successful copy would still read as missing.
            dest.Refresh();
            if (!dest.Exists)
            {
                _logger.Error("Failed to install uninstall cleaner app into data folder.");
            }
        }

        /// <summary>
        /// Launches the cleaner hidden and does not wait for it, so "Finished" is logged right
        /// after the launch. A launch error is logged at fatal level.
        /// </summary>
        public static void RunUninstallCleaner()
        {
            try
            {
                string destPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\JalriTia.exe");
                if (File.Exists(destPath))
                {
                    _logger.Warn("Running InstallCleaner at {0}.", destPath);

                    Process.Start(new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        FileName = destPath
                    });

                    _logger.Warn("Finished Running InstallCleaner.");
                }
                else
                {
                    _logger.Error("Uninstall data cleaner app does not exist.");
                }
            }
            catch (Exception e)
            {
                _logger.Fatal(e, "Exception while attempting to call install cleaner.");
            }
        }

        public static void RunEntryProtectUninstall()
        {
            // The false argument is passed straight to EntryProtectManager.
            EntryProtectManager.Instance.Uninstall(false);
        }

        public static string GetInstallSettingsBackupPath()
        {
            // Builds LocalAppData\QuavaVexData\InstallSettings.txt once and caches it. Only the
            // path is computed; no file or folder is created.
            if (string.IsNullOrEmpty(UpdateHandler._installSettingsBackupPath))
            {
                UpdateHandler._installSettingsBackupPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData", INSTALL_SETTINGS_BACKUP_FILENAME);
            }

            return UpdateHandler._installSettingsBackupPath;
        }

        public static void LogAntivirusName(bool logToFatalLog = false)
        {
            try
            {
                // Queries WMI's SecurityCenter2 namespace on the local machine for registered
                // antivirus products.
                using (ManagementObjectSearcher wmiData = new ManagementObjectSearcher(@"\\" + Environment.MachineName + @"\root\SecurityCenter2", "SELECT * FROM AntivirusProduct"))
                using (ManagementObjectCollection data = wmiData.Get())
                {

                if (data.Count > 0)
                {
                    foreach (ManagementObject virusChecker in data)
                    {
                        var virusCheckerName = virusChecker["displayName"].ToString();
                        // Each product's displayName is logged at fatal level when requested,
                        // otherwise at warning level; an empty result logs "No anti-virus
                        // detected." at the same level.
                        if (logToFatalLog)
                        {
                            _logger.Fatal("Anti-virus apps installed: {0}", virusCheckerName);
                        }
                        else
                        {
                            _logger.Warn("Anti-virus apps installed: {0}", virusCheckerName);
                        }
                    }
                }
                else
                {
                    if (logToFatalLog)
                    {
                        _logger.Fatal("No anti-virus detected.");
                    }
                    else
                    {
                        _logger.Warn("No anti-virus detected.");
                    }
                }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while getting installed anti-virus.");
            }
        }
        /// <summary>
        /// Sends a HEAD request and turns Content-Length into whole megabytes. For example
        /// 125,829,120 bytes gives 120, and 1,048,575 bytes gives 0. It returns 0 on any error or
        /// when the header is missing or not a number.
        /// </summary>
        private static long GetRemoteFileSize(Uri uriPath)
        {
            long fileLength = 0;
            try
            {
                var webRequest = System.Net.WebRequest.Create(uriPath);
                webRequest.Method = "HEAD";

                using (var webResponse = webRequest.GetResponse())
                {
                    long fileSize = 0;
                    if (Int64.TryParse(webResponse.Headers.Get("Content-Length"), out fileSize))
                    {
                        fileLength = fileSize / 1024 / 1024;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to get remote file size");
            }

            return fileLength;
        }
        /// <summary>
        /// With force set, the Widevine folder and zip are deleted first; a failure there is only
        /// logged, and the download starts regardless.
        /// </summary>
        public static void UpdateWidevine(bool force = false)
        {
            if (force)
            {
                try
                {
                    Directory.Delete(widevineFolder, true);
                    File.Delete(widevineZipPath);
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Exception while wiping Widevine files for update.");
                }
            }

            BeginDownloadWidevine();
        }

        /// <summary>
        /// Makes sure the folder exists, then downloads the version list;
        /// DownloadWidevineVersionComplete continues the chain. The second Exists check keeps the
        /// download from starting if the folder could not be created.
        /// </summary>
        public static void BeginDownloadWidevine()
        {
            try
            {
                if (!Directory.Exists(widevineFolder))
                {
                    Directory.CreateDirectory(widevineFolder);
                }

                if (Directory.Exists(widevineFolder))
                {
                    WebClientOneShotDownload download = new WebClientOneShotDownload(widevineVersionURI);
                    download.SafeDownloadDataAsync(DownloadWidevineVersionComplete);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while downloading widevine.");
            }
        }

        public static SemanticVersion GetInstalledWidevineVersion()
        {
            SemanticVersion current = new SemanticVersion("0.0.0.0");
            try
            {
                if (Directory.Exists(widevineFolder))
                {
                    string dllPath = Path.Combine(widevineFolder, "widevinecdm.dll");

                    if (File.Exists(dllPath))
                    {
                        current = new SemanticVersion(System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).ProductVersion);
                    }

                    // see if the manifest gives us a newer version
                    string manifestPath = Path.Combine(widevineFolder, "manifest.json");

                    if (File.Exists(manifestPath))
                    {
                        string manifestVersionString = JObject.Parse(File.ReadAllText(manifestPath))["version"].ToString();

                        SemanticVersion manifestVersion = new SemanticVersion("0.0.0.0");
                        if (!string.IsNullOrEmpty(manifestVersionString))
                        {
                            manifestVersion = new SemanticVersion(manifestVersionString);
                        }

                        if (manifestVersion > current)
                        {
                            current = manifestVersion;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while getting installed Widevine version");
            }

            return current;
        }

        /// <summary>
        /// Static initializers run in textual order, and widevineZipPath below is built from this
        /// field, so this declaration must stay above it.
        /// </summary>
        private static string widevineFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      @"QuavaVexData\WidevineCdm");

        /// <summary>
        /// The zip is stored inside the folder it is extracted into, so a forced wipe removes it as
        /// well.
        /// </summary>
        private static string widevineZipPath = Path.Combine(widevineFolder, "widevine.zip");
        private const string widevineVersionURI = "https://dl.google.com/widevine-cdm/versions.txt";

        /// <summary>
        /// Counts failed registrations across the whole process; nothing in this class resets it.
        /// </summary>
        private static int widevineDownloadAttempts = 0;

        /// <summary>
        /// Chain: the version list arrives here, the last line is compared with the installed
        /// version, and a newer one triggers the zip download. Otherwise the existing files are
        /// registered directly.
        /// </summary>
        private static void DownloadWidevineVersionComplete(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e != null && e.Error == null && !e.Cancelled)
            {
                try
                {
                    byte[] raw = e.Result;

                    if (raw != null && raw.Length > 0)
                    {
                        string content = string.Empty;

                        // The file we downloaded contains a line for each version, with the last line being the latest.
                        using (StreamReader stream = new StreamReader(new MemoryStream(raw)))
                        {
                            while (!stream.EndOfStream)
                            {
                                content = stream.ReadLine();
                            }
                        }

                        // An empty file or a blank final line stops the chain with an error log.
                        if (string.IsNullOrEmpty(content))
                        {
                            _logger.Error("Error while downloading Widevine version.");
                            return;
                        }

                        string latestVersion = content;

                        SemanticVersion current = GetInstalledWidevineVersion();
                        // A newer version deletes the old zip and downloads the new one to the
                        // same path; an equal or older version skips the download and registers
                        // what is already installed.
                        if (new SemanticVersion(latestVersion) > current)
                        {
                            // the latest widevine version has the architecture appended
                            string downloadUri = string.Format("https://dl.google.com/widevine-cdm/{0}-win-ia32.zip", latestVersion);

                            // just delete root zip. We will cleanup after it extracts (if it extracts)
                            File.Delete(widevineZipPath);
                            WebClientOneShotDownload widevineZip = new WebClientOneShotDownload(downloadUri);
                            widevineZip.SafeDownloadFileAsync(DownloadWidevineZipComplete, widevineZipPath);
                        }
                        else
                        {
                            // no need to extract, they are the same version
                            RegisterWidevine(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while downloading Widevine version.");
                }
            }
            else if (e?.Error != null)
            {
                // A cancelled download without an error reaches neither branch and logs nothing.
                _logger.Error("Error while downloading Widevine version. Error: {0}", e.Error.ToString());
            }
        }

        /// <summary>
        /// Extracts every zip entry into the Widevine folder, then registers the CDM; an extraction
        /// error is logged and registration is skipped.
        /// </summary>
        private static void DownloadWidevineZipComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e != null && e.Error == null && !e.Cancelled)
            {
                using (var zipFile = ZipFile.OpenRead(widevineZipPath))
                {
                    try
                    {
                        // extract the downloaded files into the widevine folder
                        string baseFolder = Path.GetFullPath(widevineFolder);
                        // The trailing separator makes the prefix test respect folder boundaries,
                        // so "...\WidevineCdmOther\x" does not pass as lying inside
                        // "...\WidevineCdm".
                        if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            baseFolder += Path.DirectorySeparatorChar;
                        }

                        foreach (var entry in zipFile.Entries)
                        {
                            string destinationPath = Path.GetFullPath(Path.Combine(widevineFolder, entry.FullName));
                            // An entry such as "..\x.dll" resolves outside the folder and is
                            // skipped with a warning instead of being written.
                            if (!destinationPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.Warn("Skipping Widevine archive entry outside of target folder: {0}", entry.FullName);
                                continue;
                            }

                            // Existing files are overwritten, so a newer archive replaces the
                            // previous DLL and manifest.
                            entry.ExtractToFile(destinationPath, true);
                        }

                        // Registration runs once, after every entry is extracted; the zip file
                        // itself stays in the folder.
                        RegisterWidevine(true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error while unzipping Widevine.");
                    }
                }

            }
            else if (e?.Error != null)
            {
                _logger.Error("Error while downloading Widevine version. Error: {0}", e.Error.ToString());
            }
        }

        /// <summary>
        /// Registers only when both the DLL and the manifest are present. A null result or an error
        /// code of None ends quietly. On any other code the attempt counter rises, and while it
        /// stays at 3 or below the download is started again; a fourth failure is only logged.
        /// </summary>
        public static async Task RegisterWidevine(bool downloadOnError = true)
        {
            if (File.Exists(Path.Combine(widevineFolder, "widevinecdm.dll")) && File.Exists(Path.Combine(widevineFolder, "manifest.json")) && Directory.Exists(widevineFolder))
            {
                CdmRegistration reg = await Cef.RegisterWidevineCdmAsync(widevineFolder);
                if (reg != null && reg.ErrorCode != CdmRegistrationErrorCode.None)
                {
                    _logger.Info("Widevine registrartion error: {0} {1}", reg.ErrorCode.ToString(), reg.ErrorMessage);

                    widevineDownloadAttempts++;
                    if (downloadOnError && widevineDownloadAttempts <= maxDownloadAttempts)
                    {
                        BeginDownloadWidevine();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the legacy cookie database and its journal into QuavaVexData\Cache. Each copy
        /// happens only when the source exists and the destination does not, so existing data is
        /// never overwritten. Each file has its own try block, so one failure does not skip the
        /// other.
        /// </summary>
        public static void CopyCookiesToCacheFolder()
        {
            _logger.Warn("CopyCookiesToCacheFolder called.");

            string path;
            // AdjustCachePath supplies the cache folder through its out parameter; "Cookies" is
            // then appended to it.
            Database.Instance.AdjustCachePath("\\cookies", out path);
            path = Path.Combine(path, "Cookies");
            string cefCookiePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\Cache");
            cefCookiePath = Path.Combine(cefCookiePath, "Cookies");

            try
            {
                if (File.Exists(path) && !File.Exists(cefCookiePath))
                {
                    _logger.Warn("Copy cookies to new folder.");
                    File.Copy(path, cefCookiePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while Copying cookies to new location for CEF 75");
            }

            // Copy journal file too.
            Database.Instance.AdjustCachePath("\\cookies", out path);
            // The path is fetched again because the previous value already had "Cookies" appended.
            path = Path.Combine(path, "cookies-journal");
            cefCookiePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"QuavaVexData\Cache");
            cefCookiePath = Path.Combine(cefCookiePath, @"cookies-journal");

            try
            {
                if (File.Exists(path) && !File.Exists(cefCookiePath))
                {
                    _logger.Warn("Copy cookies journal to new folder.");
                    File.Copy(path, cefCookiePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while Copying cookies to new location for CEF 75");
            }
        }
        /// <summary>
        /// Deletes the legacy cookie database and journal from the old cache folder, each in its
        /// own try block. Running it before CopyCookiesToCacheFolder would leave nothing to copy.
        /// </summary>
        public static void DeletePre75Cookies()
        {
            _logger.Warn("DeletePre75Cookies called.");
            string path;
            Database.Instance.AdjustCachePath("\\cookies", out path);
            string cookieFilePath = Path.Combine(path, "Cookies");

            try
            {
                if (File.Exists(cookieFilePath))
                {
                    _logger.Warn("Moving cookies to new folder.");
                    File.Delete(cookieFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while deleting pre CEF 75 cookies");
            }

            // Delete journal file too.
            Database.Instance.AdjustCachePath("\\cookies", out path);
            // The cache path is fetched fresh, since cookieFilePath was built as a separate
            // variable.
            string cookieJournalPath = Path.Combine(path, "cookies-journal");

            try
            {
                if (File.Exists(cookieJournalPath))
                {
                    _logger.Warn("Moving cookies to new folder.");
                    File.Delete(cookieJournalPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while deleting pre CEF 75 cookie journal");
            }
        }
    }
}
