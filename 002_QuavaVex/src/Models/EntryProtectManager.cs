/*
 * Manages an external EntryProtect component for the premium security feature: it detects whether
 * the component is loaded by reading its version, runs bundled installers and uninstallers as
 * child processes, and pushes keyboard-protection and screen-capture settings into it. Each public
 * entry point first checks that the feature is enabled in PremiumSecuritySettings, and a version
 * read that throws or returns blank is treated as not installed. EnsureEntryProtectIsInstalled
 * calls InstallEntryProtectIfNeeded, whose result decides whether to warn, initialize and replay
 * settings, or do nothing. Installed and declined versions persist in PrefCache and feed
 * NeedsInitialInstall and NeedsUpdateInstall, and UpdateProperties re-raises those bindings after
 * an install attempt or a runtime uninstall.
 */
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.Views;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;

namespace QuavaVex.Models
{
    public class EntryProtectManager : BindableBase
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("EntryProtect");
        /// <summary>
        /// Outcome of an install attempt that EnsureEntryProtectIsInstalled acts on: None means
        /// nothing more to do, Initialize means a first install succeeded and the component must be
        /// set up and given current settings, and Restart means a warning is shown because a step
        /// failed or the installer exited with a non-zero code.
        /// </summary>
        public enum PostInstallAction
        {
            None,
            Initialize,
            Restart
        }

        /// <summary>
        /// Caches the installer's file version after the first read; while it is null or empty the
        /// installer file is read again on each access.
        /// </summary>
        private string _entryProtectVersionToInstall;

        private static EntryProtectManager _instance = null;
        /// <summary>
        /// Created lazily on first access, and only then does the private constructor attach the
        /// settings and sign-in handlers.
        /// </summary>
        public static EntryProtectManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EntryProtectManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Both subscriptions lead into PremiumSecuritySettings_PropertyChanged, which applies the
        /// current settings to the loaded component.
        /// </summary>
        private EntryProtectManager()
        {
            PremiumSecuritySettings.Instance.PropertyChanged +=
                PremiumSecuritySettings_PropertyChanged;
            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
        }

        public void Initialize()
        {
            //EntryProtect initialization.
            //init/protect must be called once at mail window load, based on user's protect keyboard setting.

            if (PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
            {
                string epVer = "";
                // An exception from reading the version is swallowed and leaves epVer empty, so a
                // missing or blocked DLL skips protect() instead of failing window load.
                try
                {
                    epVer = EntryProtect.version;
                }
                catch (Exception)
                {
                }

                if (!String.IsNullOrEmpty(epVer))
                {
                    try
                    {
                        EntryProtect.protect(false, false);
                    }
                    catch (Exception ex)
                    {
                        // A failing protect() is reported through Metrics and the log but not
                        // rethrown, so the caller continues.
                        Metrics.Instance.TrackEvent("EntryProtect_init_failure",
                            new Dictionary<string, string>
                                {
                                    { "c_str1", ex.Message },
                                    { "c_str2", "protect" },
                                    { "c_str3", epVer },
                                });
                        _logger.Error(ex, "EntryProtect_init_failure calling protect()");
                    }
                }
            }
        }

        //Check for EntryProtect.dll availability;
        //Prompt user to download EntryProtect or restart LANRAVEX software.
        //Returns one of three possible actions that should be taken afterwards in code.
        private PostInstallAction InstallEntryProtectIfNeeded(bool promptUser = true)
        {
            // Starts as None, so a disabled feature, nothing to install, a decline, or an
            // exception thrown before ret is assigned all return None.
            PostInstallAction ret = PostInstallAction.None;

            if (PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
            {
                try
                {
                    string currentVersion = "";
                    try
                    {
                        currentVersion = EntryProtect.version;
                    }
                    catch (Exception)
                    {
                    }

                    _logger.Warn("Currently running EntryProtect version: {0}",
                        String.IsNullOrEmpty(currentVersion) ? "(not installed)" : currentVersion);

                    //If the DLL isn't present (POSSIBLE AV BLOCKED), prompt the user to download it.
                    bool needsDownload = String.IsNullOrWhiteSpace(currentVersion);

                    // NeedsUpdateInstall returns false whenever NeedsInitialInstall is true, so at
                    // most one of the two holds and foundInstaller alone picks the out of date or
                    // initial install label used in the log and metrics.
                    bool foundInstaller = NeedsUpdateInstall;

                    if (NeedsInitialInstall || foundInstaller)
                    {
                        // The log says Prompting whenever promptUser is set, even when the dialog
                        // is later skipped because this installer version was already declined.
                        _logger.Warn("{0} EntryProtect install because {1}",
                                     promptUser ? "Prompting" : "Attempting",
                                     foundInstaller ? "out of date"
                                                    : "needs initial install");

                        // Without a prompt the selection stays OK and the install runs with no
                        // dialog; with a prompt it starts as Cancel, so a skipped dialog counts as
                        // a decline.
                        MessageBoxEx.SelectedButton selection = MessageBoxEx.SelectedButton.OK;
                        if (promptUser)
                        {
                            selection = MessageBoxEx.SelectedButton.Cancel;

                            // Falls back to the fixed version in the call when no decline has been
                            // stored.
                            string lastDeclinedVersion =
                                PrefCache.Instance.GetPref(
                                    "PremiumSecurity.EntryProtect.LastDeclinedVersion", "6.1.0.0",
                                    true);

                            if (new Version(EntryProtectVersionToInstall) >
                                new Version(lastDeclinedVersion))
                            {
                                selection = DialogHandler.ShowLanravexMessage(
                                    Properties.Resources.EntryProtectPreInstallTitle,
                                    Properties.Resources.EntryProtectPreInstallMessage,
                                    Properties.Resources.EntryProtectPreInstallCancel,
                                    true, false,
                                    Properties.Resources.EntryProtectPreInstallStart,
                                    Properties.Resources.LearnMoreLabel,
                                    Properties.Resources.PremiumSecurityLearnMoreUrl, "", false,
                                    null, null, false);
                            }
                        }

                        if (selection == MessageBoxEx.SelectedButton.OK)
                        {
                            // Stays true when no legacy uninstaller exists, so the new install
                            // proceeds directly.
                            bool oldUninstallSucceded = true;

                            string oldPath = OldEntryProtectPath;

                            // The legacy location lives under local application data; its
                            // uninstaller runs hidden and must finish before the new install
                            // starts.
                            string oldUninstaller = oldPath + "\\uninstall.exe";
                            if (File.Exists(oldUninstaller))
                            {
                                _logger.Info("Uninstalling EntryProtect at old unshared location {0}.",
                                             oldPath);

                                Process process = new Process();
                                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.FileName = oldUninstaller;

                                process.Start();
                                // Waiting is needed because the exit code decides whether the new
                                // install may proceed.
                                process.WaitForExit();

                                //Exit codes 0 (till reboot) or 4 (already uninstalled) are both success
                                oldUninstallSucceded = ((process.ExitCode == 0) |
                                                        (process.ExitCode == 4));

                                _logger.Warn("Uninstalled legacy EntryProtect from {0} with exitcode: {1}.",
                                             oldPath, process.ExitCode);

                                Metrics.Instance.TrackEvent("EntryProtect_uninstallLegacy",
                                    new Dictionary<string, string>
                                    {
                                        { "c_str1", currentVersion },
                                        { "c_int1", process.ExitCode.ToString() }
                                    });
                                process.Dispose();
                            }

                            // Any legacy exit code other than 0 or 4 skips the new install and
                            // makes the caller show the restart warning.
                            if (oldUninstallSucceded)
                            {
                                _logger.Info("Installing EntryProtect into: {0}.", EntryProtectPath);

                                Process process = new Process();
                                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                                process.StartInfo.CreateNoWindow = true;

                                // The installer is taken from the application's base directory and
                                // told to install into the per-user folder from EntryProtectPath,
                                // quoted so spaces in the path survive.
                                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "EntryProtect_Installer.exe";
                                process.StartInfo.Arguments = String.Format("/installdir=\"{0}\"", EntryProtectPath);

                                process.Start();
                                // Blocks the calling thread until the installer exits so its exit
                                // code can be read.
                                process.WaitForExit();

                                //Restart LANRAVEX after first install so EP is initialized for listening services.
                                //Also restart if there was an error installing.
                                //(Note: exit code clash on 10024 exit code for program reboot process pending;
                                //but that shouldn't be a problem with EP.)
                                if (process.ExitCode == 0)
                                {
                                    // Initialize is returned only when the component was not
                                    // loaded before; replacing a loaded version with exit code 0
                                    // needs no further step, and any non-zero code, including 4,
                                    // yields Restart.
                                    ret = needsDownload ? PostInstallAction.Initialize
                                                        : PostInstallAction.None;
                                }
                                else
                                {
                                    ret = PostInstallAction.Restart;
                                }

                                //Exit codes 0 (till reboot) or 4 (press ok to reboot) are both success
                                if ((process.ExitCode == 0) | (process.ExitCode == 4))
                                {
                                    // Recording the installed version stops NeedsUpdateInstall
                                    // from offering the same installer again even while the
                                    // running version still reads older; with exit code 4 the
                                    // version is stored while ret is Restart.
                                    PrefCache.Instance.SetPref(
                                        "PremiumSecurity.EntryProtect.LastInstalledVersion",
                                        EntryProtectVersionToInstall, true);
                                }

                                _logger.Warn("Installed EntryProtect into: {0} with exitcode: {1}.",
                                             EntryProtectPath, process.ExitCode);

                                Metrics.Instance.TrackEvent("EntryProtect_install",
                                    new Dictionary<string, string>
                                    {
                                        { "c_str1", currentVersion },
                                        { "c_str2", EntryProtectVersionToInstall },
                                        { "c_str3", foundInstaller ? "out of date"
                                                                   : "needs initial install" },
                                        { "c_int1", process.ExitCode.ToString() }
                                    });
                                process.Dispose();
                            }
                            else
                            {
                                ret = PostInstallAction.Restart;
                            }

                            // Runs after every install attempt, successful or not, so bound UI
                            // re-reads the install state.
                            UpdateProperties();
                        }
                        else
                        {
                            // Reached for any selection other than OK; nothing is installed and
                            // ret stays None.
                            _logger.Warn("Declined EntryProtect install.");

                            Metrics.Instance.TrackEvent("EntryProtect_install_declined",
                                new Dictionary<string, string>
                                {
                                        { "c_str1", currentVersion },
                                        { "c_str2", EntryProtectVersionToInstall },
                                });

                            // Only a No selection stores the declined version, which would
                            // suppress the prompt for this installer version on later checks.
                            if (selection == MessageBoxEx.SelectedButton.No)
                            {
                                // There's no "No" button any more, but may be useful later?
                                PrefCache.Instance.SetPref(
                                    "PremiumSecurity.EntryProtect.LastDeclinedVersion",
                                    EntryProtectVersionToInstall, true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged as fatal but swallowed, so the method returns ret as it stood when
                    // the exception was thrown.
                    _logger.Fatal(ex, "Exception while attempting to install EntryProtect.");
                }
            }

            return ret;
        }

        private static string EntryProtectPath
        {
            get
            {
                string lastUserNameComponent = "";
                try
                {
                    lastUserNameComponent = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
                }
                catch (Exception){}
                
                // An empty name or a failed lookup falls back to default so the folder name is
                // never empty.
                if (String.IsNullOrEmpty(lastUserNameComponent))
                {
                    lastUserNameComponent = "default";
                }

                // Each Windows user gets a separate install folder under the 32-bit Program Files
                // directory.
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) +
                       @"\LANRAVEX Premium Security\EntryProtect\" + lastUserNameComponent;
            }
        }

        private static string OldEntryProtectPath
        {
            get
            {
                // Resolves the legacy location by appending the folder name from resources to the
                // local application data path.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                       Resources.EntryProtectFolder;
            }
        }

        //Verify EntryProtect installation
        public void EnsureEntryProtectIsInstalled(bool promptUser = true)
        {
            if (PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
            {
                // Restart shows a warning dialog and stops there; Initialize sets the component
                // up; None returns without further work.
                switch (InstallEntryProtectIfNeeded(promptUser))
                {
                    case PostInstallAction.Restart:
                        DialogHandler.ShowLanravexMessage(Properties.Resources.EntryProtectWarnTitle,
                                                     Properties.Resources.EntryProtectWarnMessage,
                                                     null, false, false, "", "", "", "", false);
                        return;

                    case PostInstallAction.Initialize:
                        // After a first successful install the component is initialized and both
                        // settings are replayed through the change handler, so it takes on the
                        // user's current keyboard and screen-capture choices.
                        Initialize();
                        PremiumSecuritySettings_PropertyChanged(this,
                            new PropertyChangedEventArgs("ShowAntiKeylogWindow"));
                        PremiumSecuritySettings_PropertyChanged(this,
                            new PropertyChangedEventArgs("ProtectFromScreenCapture"));
                        return;

                    case PostInstallAction.None:
                        return;
                }
            }
        }

        /// <summary>
        /// Runs the legacy and then the per-user uninstaller, each in its own try block so a
        /// failure of the first does not stop the second; only with duringRuntime does it wait for
        /// each process, store a decline and refresh the bindings.
        /// </summary>
        public void Uninstall(bool duringRuntime = false)
        {
            try
            {
                //Cleanup abandoned old location installs when they become ready.
                string oldEntryProtectUninstallPath = OldEntryProtectPath + @"\uninstall.exe";
                if (File.Exists(oldEntryProtectUninstallPath))
                {
                    _logger.Warn("Running legacy EntryProtect uninstaller at {0}.",
                                 oldEntryProtectUninstallPath);

                    Process oldUninstallProcess = new Process();
                    oldUninstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    oldUninstallProcess.StartInfo.CreateNoWindow = true;
                    oldUninstallProcess.StartInfo.FileName = oldEntryProtectUninstallPath;
                    oldUninstallProcess.Start();
                    // Without duringRuntime the process is started and disposed without waiting,
                    // so the caller is not blocked.
                    if (duringRuntime)
                    {
                        oldUninstallProcess.WaitForExit();
                    }
                    oldUninstallProcess.Dispose();
                }
                else
                {
                    _logger.Warn("The legacy EntryProtect uninstaller does not exist.");
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Exception while attempting to uninstall legacy EntryProtect.");
            }

            try
            {
                //Uninstall this user's EP versions
                string uninstallPath = EntryProtectPath + @"\uninstall.exe";
                if (File.Exists(uninstallPath))
                {
                    _logger.Warn("Running the EntryProtect uninstaller at {0}.", uninstallPath);

                    Process uninstallProcess = new Process();
                    uninstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    uninstallProcess.StartInfo.CreateNoWindow = true;
                    uninstallProcess.StartInfo.FileName = uninstallPath;
                    uninstallProcess.Start();
                    if (duringRuntime)
                    {
                        uninstallProcess.WaitForExit();
                    }
                    uninstallProcess.Dispose();
                }
                else
                {
                    _logger.Warn("The EntryProtect uninstaller does not exist.");
                }

                // Runs even when no uninstaller was found; without a stored version
                // NeedsUpdateInstall compares the installer against the default version again.
                PrefCache.Instance.DeletePref(
                    "PremiumSecurity.EntryProtect.LastInstalledVersion", true);
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Exception while attempting to uninstall EntryProtect.");
            }

            //Set decline preference if manual uninstall during running software
            if (duringRuntime)
            {
                // Storing the bundled installer version as declined makes later prompted installs
                // skip the dialog until a strictly newer installer is bundled.
                PrefCache.Instance.SetPref(
                    "PremiumSecurity.EntryProtect.LastDeclinedVersion",
                    EntryProtectVersionToInstall, true);
                UpdateProperties();
            }
        }

        /// <summary>
        /// async void, so callers do not wait; the one-second delay lets the installer or
        /// uninstaller settle before the three properties are re-raised.
        /// </summary>
        private async void UpdateProperties()
        {
            // Fire properties again after EP install is complete and settles.
            await Task.Delay(1000);
            // With a WPF application present the notifications are marshalled to its dispatcher,
            // since the continuation after the delay may resume off the UI thread; without one
            // they are raised on the current thread.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    OnPropertyChanged(() => NeedsInitialInstall);
                    OnPropertyChanged(() => NeedsUpdateInstall);
                    OnPropertyChanged(() => CanUninstallEntryProtect);
                }));
            }
            else
            {
                OnPropertyChanged(() => NeedsInitialInstall);
                OnPropertyChanged(() => NeedsUpdateInstall);
                OnPropertyChanged(() => CanUninstallEntryProtect);
            }
        }

        /// <summary>
        /// True only when the feature is enabled and the component's version cannot be read or is
        /// blank.
        /// </summary>
        public bool NeedsInitialInstall
        {
            get
            {
                if (!PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
                {
                    return false;
                }

                string currentVersion = "";
                try
                {
                    currentVersion = EntryProtect.version;
                }
                catch (Exception)
                {
                }

                bool needsDownload = String.IsNullOrWhiteSpace(currentVersion);

                return needsDownload;
            }
        }

        /// <summary>
        /// For a loaded component, reports an update when the bundled installer is newer than both
        /// the running version and the last recorded install, or when the per-user uninstaller is
        /// missing; running 6.2, recorded 6.2 and installer 6.3 gives true, while installer 6.2
        /// gives true only if uninstall.exe is absent.
        /// </summary>
        public bool NeedsUpdateInstall
        {
            get
            {
                if (!PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
                {
                    return false;
                }

                // Returning here keeps the blank version from reaching the Version parse below and
                // keeps this property exclusive with NeedsInitialInstall.
                if (NeedsInitialInstall)
                {
                    return false;
                }

                string currentVersion = "";
                try
                {
                    currentVersion = EntryProtect.version;
                }
                catch (Exception)
                {
                }

                string lastInstalledVersion =
                    PrefCache.Instance.GetPref(
                        "PremiumSecurity.EntryProtect.LastInstalledVersion", "6.1.0.0", true);

                bool foundInstaller = ((new Version(EntryProtectVersionToInstall) >
                                        new Version(currentVersion)) &&
                                       (new Version(EntryProtectVersionToInstall) >
                                        new Version(lastInstalledVersion)));

                //If the uninstaller doesn't exist... install!
                string uninstallPath = EntryProtectPath + @"\uninstall.exe";
                // A component loaded only from the legacy location has no per-user uninstaller, so
                // this also forces an install into the per-user folder.
                bool uninstallerExists = File.Exists(uninstallPath);
                return foundInstaller || !uninstallerExists;
            }
        }

        public bool CanUninstallEntryProtect
        {
            get
            {
                // Stays false whenever the component is not loaded, even if uninstallers exist on
                // disk.
                bool canUninstall = false;

                //Only show uninstall option when EP is loaded.
                string currentVersion = "";
                try
                {
                    currentVersion = EntryProtect.version;
                }
                catch (Exception)
                {
                }

                if (!String.IsNullOrWhiteSpace(currentVersion))
                {
                    //Can uninstall EP if it's per-user and not in a shared location.
                    //(Old location should never show as having access to be seen as an option,
                    //but leave it for robustness.)
                    string uninstallPath = EntryProtectPath + @"\uninstall.exe";
                    canUninstall = File.Exists(uninstallPath);

                    if (!canUninstall)
                    {
                        //Legacy location - uninstallable when its files are present.
                        uninstallPath = OldEntryProtectPath + @"\uninstall.exe";
                        // The legacy location counts only when both its uninstaller and its
                        // entryprotect.inf file are present.
                        canUninstall = (File.Exists(uninstallPath) &&
                                        File.Exists(OldEntryProtectPath + @"\entryprotect.inf"));
                    }
                }

                return canUninstall;
            }
        }

        private string EntryProtectVersionToInstall
        {
            get
            {
                if (String.IsNullOrEmpty(_entryProtectVersionToInstall))
                {
                    // Reads the FileVersion resource of the bundled installer; if the file is
                    // missing GetVersionInfo throws, and the exception reaches whichever caller
                    // read this property.
                    FileVersionInfo fileInfo =
                        FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory +
                                                       "EntryProtect_Installer.exe");

                    _entryProtectVersionToInstall = fileInfo.FileVersion;
                }

                return _entryProtectVersionToInstall;
            }
        }

        /// <summary>
        /// Sign-in completion and sign-out are handled alike because the change handler reads
        /// IsSignedIn itself, so replaying the two setting names turns protection on after sign-in
        /// and off after sign-out; other user changes are ignored.
        /// </summary>
        private void UserAccount_ActiveUserChanged(Object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // We turn anti-keylogger (showScrambler) on when the user has PremiumSecurity, is signed in,
            // and has "stop other apps from reading what I type" setting checked on keyboard tab..
            if (e.Change == UserAccount.UserChange.signedInComplete)
            {
                PremiumSecuritySettings_PropertyChanged(this,
                    new PropertyChangedEventArgs("ShowAntiKeylogWindow"));
                PremiumSecuritySettings_PropertyChanged(this,
                    new PropertyChangedEventArgs("ProtectFromScreenCapture"));
            }
            else if (e.Change == UserAccount.UserChange.signedOut)
            {
                PremiumSecuritySettings_PropertyChanged(this,
                    new PropertyChangedEventArgs("ShowAntiKeylogWindow"));
                PremiumSecuritySettings_PropertyChanged(this,
                    new PropertyChangedEventArgs("ProtectFromScreenCapture"));
            }
        }
        /// <summary>
        /// Public so the install path and the user handler can replay setting changes; property
        /// names other than the two below are ignored, and nothing happens unless the feature is
        /// enabled and the component's version is readable.
        /// </summary>
        public void PremiumSecuritySettings_PropertyChanged(object sender,
                PropertyChangedEventArgs e)
        {
            if (PremiumSecuritySettings.Instance.EntryProtectFeatureEnabled)
            {
                string epVer = "";
                try
                {
                    epVer = EntryProtect.version;
                }
                catch (Exception)
                {
                }

                if (!String.IsNullOrEmpty(epVer))
                {
                    //If PropertyChanged was fired by the anti-keylogging setting, update
                    //whether the anti-keylogging window should be shown.
                    if (e.PropertyName == "ShowAntiKeylogWindow")
                    {
                        // The component is enabled only while a user is signed in, and the
                        // scrambler also needs the ShowAntiKeylogWindow setting; signed out gives
                        // false for both whatever the setting.
                        bool enable = UserAccount.Active.IsSignedIn;
                        bool showScrambler = enable &&
                                             PremiumSecuritySettings.Instance.ShowAntiKeylogWindow;
                        try
                        {
                            // enable is written only when it differs from the current value, while
                            // showScrambler below is written every time.
                            if (EntryProtect.enable != enable)
                                EntryProtect.enable = enable;
                        }
                        catch (Exception ex)
                        {
                            Metrics.Instance.TrackDiagnostic("EntryProtect_setting_failure",
                                new Dictionary<string, string>
                                {
                                    { "c_str1", ex.Message },
                                    { "c_str2", "enable" },
                                    { "c_str3", epVer },
                                    { "c_int1", enable ? "1" : "0" },
                                });
                            _logger.Error(ex,"EntryProtect_setting_failure setting antiKey enable in "+
                                             "MainWindow.PremiumSecuritySettings_PropertyChanged()");
                        }
                        // A separate try block lets showScrambler still be applied when setting
                        // enable failed.
                        try
                        {
                            EntryProtect.showScrambler = showScrambler;
                        }
                        catch (Exception ex)
                        {
                            Metrics.Instance.TrackDiagnostic("EntryProtect_setting_failure",
                                new Dictionary<string, string>
                                {
                                    { "c_str1", ex.Message },
                                    { "c_str2", "showScrambler" },
                                    { "c_str3", epVer },
                                    { "c_int1", showScrambler ? "1" : "0" },
                                });
                            _logger.Error(ex, "EntryProtect_setting_failure setting showScrambler in "+
                                              "MainWindow.PremiumSecuritySettings_PropertyChanged()");
                        }
                    }

                    if (e.PropertyName == "ProtectFromScreenCapture")
                    {
                        // Screenshots are blocked only for a signed-in user with
                        // ProtectFromScreenCapture on, and the same flag is passed as both
                        // arguments.
                        bool disableScreenshots = UserAccount.Active.IsSignedIn &&
                                                  PremiumSecuritySettings.Instance.ProtectFromScreenCapture;
                        try
                        {
                            EntryProtect.disableScreenshots(disableScreenshots, disableScreenshots);
                        }
                        catch (Exception ex)
                        {
                            Metrics.Instance.TrackDiagnostic("EntryProtect_setting_failure",
                                new Dictionary<string, string>
                                {
                                    { "c_str1", ex.Message },
                                    { "c_str2", "disableScreenshots" },
                                    { "c_str3", epVer },
                                    { "c_int1", disableScreenshots ? "1" : "0" },
                                });
                            _logger.Error(ex, "EntryProtect_setting_failure calling disableScreenshots() in "+
                                              "MainWindow.PremiumSecuritySettings_PropertyChanged()");
                        }
                    }
                }
            }
        }
    }
}
