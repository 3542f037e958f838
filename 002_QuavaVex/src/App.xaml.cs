/*
 * Starts the single desktop client instance and hosts it until exit. The constructor and OnStartup
 * claim a named mutex; a later launch forwards its link or mail arguments over a mailslot and
 * shuts itself down. OnStartup samples crash reporting, restores or parses install arguments for
 * language and release channel, runs the Squirrel install hooks, and starts timers for update
 * polling, mailslot polling and heap compaction. HandleIncomingMessages holds the state lock while
 * it orders messages around the preload states. OnExit stops the timers, may relaunch a hidden
 * preload copy, and kills leftover child processes. Crash files written by
 * UnhandledExceptionHandler are read back on a later launch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using QuavaVex.Events;
using QuavaVex.ExtensionMethods;
using QuavaVex.Ext;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using QuavaVex.ViewModels;
using BugSplat;
using CefSharp;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using Squirrel;
using Timer = System.Timers.Timer;

namespace QuavaVex {
  /// <summary>
  ///   Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application {
    #region Private Fields.

    /// <summary>
    /// Named per machine rather than per process, so every launch competes for the same mutex; it
    /// is set to null in a process that lost the race, and OnExit checks that to decide whether to
    /// release it.
    /// </summary>
    private static Mutex _singleInstanceMutex = new Mutex(false, "QuavaVexSingleInstanceMutex");

    private static Logger _logger = NLog.LogManager.GetLogger("App.xaml.cs");

    /// <summary>
    /// Handed to Splat's locator in OnStartup so Squirrel's messages go to this logger at Info
    /// level and above; it is disposed in both OnExit and the unhandled-exception handler.
    /// </summary>
    private static SquirrelLogLogger _squirrelSplatWrapper = new SquirrelLogLogger
    {
      Level = Splat.LogLevel.Info
    };

    private Microsoft.ApplicationInsights.TelemetryClient _telemetryClient;

    /// <summary>
    /// Receives messages from later launches; it is created in EnsureSingleInstance, or on the
    /// first mailslot timer tick if that attempt failed.
    /// </summary>
    private static MailslotServer _serverMailSlot = null;
    /// <summary>
    /// True only when this launch was sampled in for crash reports; it governs ordinary crash
    /// reports.
    /// </summary>
    private bool bugsplatEnabled;

    /// <summary>
    /// Tracks whether CrashReporter.Init already ran, so a forced crash can initialize it first
    /// when sampling left it off.
    /// </summary>
    private bool bugSplatInited;

    private string AppName = string.Empty;
    private string bugsplatDatabase = string.Empty;
    private Timer _shutdownTimer;
    private Timer _updatePollingTimer;
    private Timer _lohCompactionTimer;
    private Timer _mailSlotTimer;
    /// <summary>
    /// Milliseconds between mailslot polls, so a forwarded command waits at most about half a
    /// second before it is picked up.
    /// </summary>
    private readonly int mailslotPollInterval = 500;

    /// <summary>
    /// Both files live beside the executable and gain one timestamp line per matching crash; the
    /// delayed post-launch checks read them on a later run.
    /// </summary>
    private const string _duceAbortFileName = "DUCEaborts.txt";
    private const string _cancelAbortFileName = "TaskCancelAborts.txt";
    /// <summary>
    /// Default limit: hardware rendering is turned off only once the DUCE file holds more than this
    /// many lines, i.e. on the fourth recorded abort.
    /// </summary>
    private const long _duceMaxAborts = 3;
    /// <summary>
    /// Set by the constructor when another instance owns the mutex; OnStartup then returns before
    /// any setup.
    /// </summary>
    private bool _exitOnStartup;

    /// <summary>
    /// Commands waiting for the main window; it is filled from command-line arguments or while a
    /// preloaded window is being shown, drained one item per mailslot tick, and reset to null once
    /// empty.
    /// </summary>
    private static System.Collections.Generic.List<string> pendingMsgQueue = null;
    /// <summary>
    /// Guards both _appState and pendingMsgQueue, so a state change and a queue operation never
    /// interleave between the setter and the mailslot handler.
    /// </summary>
    private readonly object _appStateAndPendingMsgLock = new object();
    /// <summary>
    /// Starts as Loading; a --preload argument moves it to Preloading in ParseCommandLineArgs.
    /// </summary>
    private ApplicationState _appState = ApplicationState.Loading;
    /// <summary>
    /// Cached result of the mutex attempt; once true, CheckMutex skips further WaitOne calls.
    /// </summary>
    private static bool _acquireMutexWasSuccessful = false;
    private SessionTracker _sessionTracker;

    /// <summary>
    /// Accepts "load" exactly, "---KILL---" anywhere, strings starting with the listed schemes or
    /// with readmail or newbrowser, and any string containing .htm, .html or .pdf. For example
    /// "C:\docs\a.pdf" matches, while "--preload" and "lang_en_gb" do not.
    /// </summary>
    private static Regex commandLineCommandRegex = new Regex(@"^load$|---KILL---|^lanravex:\/\/|^https?:\/\/|^ftp:\/\/|^mailto:|^readmail|^newbrowser|^.*\.(html?|pdf)|^file:\/\/\/[^\s]+\.(html?|pdf)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    #endregion Private Fields.

    #region Constructors

    /// <summary>
    ///   Shows the splash screen and makes sure only one instance of the app runs.
    /// </summary>
    public App() {
      // Taking the tracker instance here lets the preload flag below be recorded on it before any
      // window exists.
      PerformanceTracker tracker = PerformanceTracker.Instance;
      // Stays null on a --preload launch, so no splash is shown and nothing is closed at the end.
      SplashScreen splash = null;

      // This helps the JIT compiler target the most important bits of the app (i.e. startup)
      ProfileOptimization.SetProfileRoot(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVexData\\"));
      // Profiles recorded in the QuavaVexData folder under local app data are replayed by the JIT
      // on later launches.
      ProfileOptimization.StartProfile("profile");
      // Enables TLS 1.0, 1.1 and 1.2 for every outgoing HttpWebRequest-based call in the process.
      System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                                      | System.Net.SecurityProtocolType.Tls11
                                                      | System.Net.SecurityProtocolType.Tls12;

      // Raises how many simultaneous connections a single host may receive through
      // ServicePointManager.
      System.Net.ServicePointManager.DefaultConnectionLimit = 12;

      // The check looks for " --preload" with a leading space, so it only matches the flag as a
      // separate argument after the executable.
      if (Environment.CommandLine.IndexOf(" --preload") == -1) {
        // The cobrand chooses the splash image folder; any value other than the three listed codes
        // falls back to the default image.
        string cobrand = UpdateHandler.Cobrand;

        if (cobrand.Equals("en-us-cs", StringComparison.InvariantCultureIgnoreCase)) {
          splash = new SplashScreen("imageresources/en-us-cs/splashscreen.png");
        }
        else if (cobrand.Equals("en-us-yo", StringComparison.InvariantCultureIgnoreCase)) {
          splash = new SplashScreen("imageresources/en-us-yo/splashscreen.png");
        }
        else if (cobrand.Equals("en-us-dg", StringComparison.InvariantCultureIgnoreCase)) {
          splash = new SplashScreen("imageresources/en-us-dg/splashscreen.png");
        }
        else {
          splash = new SplashScreen("imageresources/splashscreen.png");
        }

        // With autohide off, the splash stays up until the explicit Close at the end of the
        // constructor.
        splash.Show(false /*autohide*/);
      }
      else {
        // A preloaded start is marked so the performance tracker can time the later show
        // separately.
        tracker.IsPreloaded = true;
      }

      // During Squirrel install or update hooks the check is postponed until after HandleEvents in
      // OnStartup, so those hooks can run even when another copy holds the mutex.
      if (CommandLineContainsSquirrelCalls() == false) {
        if (EnsureSingleInstance() == false) {
          // EnsureSingleInstance has already forwarded the arguments and requested shutdown; this
          // flag keeps OnStartup from initializing anything.
          _exitOnStartup = true;
        }
      }

      if (splash != null) {
        // A 1 ms fade effectively closes the splash at once, before OnStartup creates the main
        // window.
        splash.Close(TimeSpan.FromMilliseconds(1));
      }
    }

    /// <summary>
    /// Logs and flushes when the App object is finalized, so the log records how late in teardown
    /// that happened.
    /// </summary>
    ~App() {
      _logger.Warn("App finalized.");
      NetTracer.Stop();
      LogManager.Flush();
    }

    /// <summary>
    /// </summary>
    /// <value>The app state.</value>
    public ApplicationState AppState {
      // Reads without the lock; writers and the mailslot handler take _appStateAndPendingMsgLock.
      get { return _appState; }

      set {
        // The compare-and-set happens under the lock, but the event is raised outside it, so
        // subscribers never run while holding the lock.
        var changedAppState = false;
        lock (_appStateAndPendingMsgLock) {
          if (_appState != value) {
            _appState = value;
            changedAppState = true;
          }
        }
        if (changedAppState) {
          // AppStateEvent is published through StartOnUiThread with the field's value at that
          // moment, and only when the state actually changed; setting the same value twice raises
          // no event.
          this.StartOnUiThread(new Action(() => {
            GlobalEventHandler.Instance.GetEvent<AppStateEvent>().Publish(_appState);
          }), true);
        }
      }
    }

    /// <summary>
    /// Compares each argument in lower case, so "--Squirrel-Install" and "--squirrel-firstrun" both
    /// count.
    /// </summary>
    public static bool CommandLineContainsSquirrelCalls() {
      foreach (var arg in Environment.GetCommandLineArgs()) {
        if (arg.ToLower().Contains("--squirrel-")) {
          return true;
        }
      }
      return false;
    }

      /// <summary>
      ///   The application can be in Preloading, Preloaded or Loaded state.
      /// </summary>
      public enum ApplicationState {

      /// <summary>The preload state signifies that the main window has not been shown.</summary>
      Preloading,
      
      /// <summary>The preloaded stat signifies that the main window has been preloaded and hidden.</summary>
      Preloaded,

      /// <summary>The load state signifies that the main window is about to be shown.</summary>
      Loading,
      
      /// <summary>The loaded state signifies that the main window is currently shown.</summary>
      Loaded,

      ColdStart = Preloading,

      Startup = Preloaded
    }

    #endregion Constructors

    #region Overrides of Application

    /// <summary>Raises the <see cref="OnStartup" /> event.</summary>
    /// <param name="e">A <see cref="T:System.Windows.StartupEventArgs" /> that contains the event data.</param>
    protected override void OnStartup(StartupEventArgs e) {
      // Returning before base.OnStartup means no main window is created for a second instance,
      // which has already asked to shut down.
      if (_exitOnStartup) {
        _logger.Warn($"Application already running, exiting.");
        LogManager.Flush();
        return;
      }

      // These two exact version strings get the second database name, and the sampling test below
      // also excludes them, so BugSplat is never initialized for them.
      var startingVersion = UpdateHandler.CurrentVersion;

      // No BugSplat for 11.0.65535 or 11.0.65534
      if (startingVersion == "11.0.65535" || startingVersion == "11.0.65534") {
        bugsplatDatabase = "YOUR_BUGSPLAT_DEV_DATABASE";
      }
      else {
        bugsplatDatabase = "YOUR_BUGSPLAT_DATABASE";
      }
      AppName = Assembly.GetExecutingAssembly().GetName().Name;

      var releaseChannel = UpdateHandler.ReleaseChannel;

      // Rates stay 0 for any channel other than alpha, beta or gm, and since randomNumber is at
      // least 0, crash reporting is then never enabled.
      long bugsplatRate = 0;
      long bugSplatQuietRate = 0;
      var rnd = new Random();
      // Random.Next(0, 100) yields 0 to 99, so a rate of 100 always enables reporting, and a quiet
      // rate of 90 turns off the dialog for about 90 of every 100 sampled launches.
      int randomNumber = rnd.Next(0, 100);
      int bugSplatQuietModeRandomNumber = rnd.Next(0, 100);
      string description = "";
      bool extraLogging = false;

      if ("alpha" == releaseChannel) {
        bugsplatRate = PrefCache.Instance.GetPref("Config.BetaSampleRate", (long) 100, true);
        bugSplatQuietRate = PrefCache.Instance.GetPref("Config.BetaNoUIRate", (long) 10, true);
        description = "Alpha crash: ";
        extraLogging = true;
      }
      else if ("beta" == releaseChannel) {
        bugsplatRate = PrefCache.Instance.GetPref("Config.BetaSampleRate", (long) 100, true);
        bugSplatQuietRate = PrefCache.Instance.GetPref("Config.BetaNoUIRate", (long) 10, true);
        description = "Beta crash: ";
      }
      else if ("gm" == releaseChannel) {
        bugsplatRate = PrefCache.Instance.GetPref("Config.GMSampleRate", (long) 100, true);
        bugSplatQuietRate = PrefCache.Instance.GetPref("Config.GMNoUIRate", (long) 90, true);
        description = "Crash: ";
      }

      // Only the alpha channel gets this extra debugger output.
      if (extraLogging) {
        // Step 1. Create configuration object
        LoggingConfiguration config = LogManager.Configuration;

        // Step 2. Create targets and add them to the configuration
        var outputDebugTarget = new OutputDebugStringTarget("target1");
        // Adds an OutputDebugString target for Trace through Info on every logger, so the output
        // appears in an attached debugger or a debug viewer.
        outputDebugTarget.Layout = "${date:format=HH\\:mm\\:ss} ${level} ${message} ${exception}";
        var logfile = outputDebugTarget;
        config.AddTarget(logfile);

        // Step 3. Define rules

        config.AddRule(LogLevel.Trace, LogLevel.Info, logfile, "*");

        // Step 4. Activate the configuration
        LogManager.Configuration = config;
      }

      // SetObserved and a Handle callback that returns true for each inner exception mark every
      // faulted task as handled after it is logged, so none of them reaches the crash path.
      TaskScheduler.UnobservedTaskException += (sender, eventArgs) => {
        eventArgs.SetObserved();
        eventArgs.Exception.Handle(ex => {
          _logger.Error(ex, "Caught unobserved task exception.");
          return true;
        });
      };

      // If not disabled, setup BugSplat.
      if (randomNumber < bugsplatRate && !string.IsNullOrWhiteSpace(bugsplatDatabase) && startingVersion != "11.0.65535" && startingVersion != "11.0.65534") {
        // Only launches sampled in by randomNumber initialize BugSplat; the description prefix set
        // here tags every report with its channel.
        _logger.Warn("BugSplat enabled.");
        bugsplatEnabled = true;
        CrashReporter.Init(bugsplatDatabase, AppName, startingVersion);
        bugSplatInited = true;
        BugSplat.CrashReporter.UserDescription = description;
      }
      else {
        _logger.Warn("BugSplat disabled.");
      }

      // Quiet mode uses a second, independent random draw and only applies when reporting is
      // enabled; for example on gm with 90, a draw of 42 suppresses the dialog and a draw of 95
      // does not.
      if (bugsplatEnabled == true && bugSplatQuietModeRandomNumber < bugSplatQuietRate) {
        _logger.Warn("BugSplat GUI disabled.");
        CrashReporter.QuietMode = true;
      }

      var arguments = Environment.GetCommandLineArgs();
      // Replacing the local app data path with "[LocalAppData]" keeps the user profile folder name
      // out of the logged and reported command line.
      if (arguments != null && arguments.FirstOrDefault() != null)
        // Clean user name out for telemetry.
      { arguments[0] = arguments[0].Replace(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "[LocalAppData]"); }

      string command_line = "Command Line and arguments: " + String.Join("|", arguments);

      // Logged at both Fatal and Warn so the line appears whichever minimum level the
      // configuration keeps.
      _logger.Fatal($"Application started with command line: {command_line}");
      _logger.Warn($"Application started with {command_line}");
      LogManager.Flush();

      // Check for antivirus early execution
      UpdateHandler.LogAntivirusName(true);
      LogManager.Flush();

      // Need this defensive coding for when we launch the app and the current directory is wrong
      if (Directory.GetCurrentDirectory() != Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)) {
        _logger.Warn("Default current directory does not match exe directory.");
        Directory.SetCurrentDirectory(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory));
      }

      // Check for a missing database file and load settings from backup if such a backup is available
      try {
        // The backup is only consulted when the database file is missing and argument 1 is not
        // "--squirrel-install"; an error here is logged and startup continues.
        if (Database.Instance != null) {
          if (!File.Exists(Database.Instance.FileFullPath)) {
            if (arguments.Count() < 2 || arguments[1] != "--squirrel-install") // Restore settings from backup only when we are not doing an install.
              LoadSettingsFromBackup();
          }
        }
      }
      catch (Exception backupException) {
        _logger.Error(backupException, "Exception while loading settings from backup.");
      }

      // Set Language, Cobrand, Dev Mode Menu,etc
      ParseCommandLineArgs(arguments);

      try {
        _logger.Info(command_line);

        // Registration must come before HandleEvents so Squirrel's logging during the hooks
        // already reaches this logger.
        Splat.Locator.CurrentMutable.Register(() => _squirrelSplatWrapper, typeof(Splat.ILogger));
        Action<Version> onInitialInstall = UpdateHandler.OnInitialInstall;
        Action<Version> onAppUpdate = UpdateHandler.OnAppUpdate;
        Action<Version> onAppUninstall = UpdateHandler.OnAppUninstall;

        // Actual install/update notifications, as expected by Squirrel.Windows.
        SquirrelAwareApp.HandleEvents(onInitialInstall, onAppUpdate, UpdateHandler.onAppObsoleted, onAppUninstall, UpdateHandler.onFirstRun);
      }
      catch (Exception exception) {
        _logger.Fatal(exception, $"Caught exception while starting up or install/update with command line: {command_line}");
        LogManager.Flush();
        // Silent failure over exception or UI result.
      }

      // The postponed single-instance check: a hook launch that finds another instance marks the
      // cookie store unavailable and returns without base.OnStartup.
      if (CommandLineContainsSquirrelCalls() == true) {
        if (EnsureSingleInstance() == false) {
          MetricsUserData.Instance.SetCookieStoreAvailable(false);
          return;
        }
      }

      // Attached only after the install hooks and the instance check, so failures earlier in
      // OnStartup don't reach UnhandledExceptionHandler.
      AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
      _logger.Warn($"App starting in mode:{AppState}");

      try {
        UpdateHandler.UpdateShortcuts();
      }
      catch (Exception update_exception) {
        _logger.Error(update_exception, $"Caught exception while doing an update to app shortcuts.");
      }

      // The logged value is the cobrand, which is also passed to SetLanguage; an empty cobrand
      // leaves the current culture in place.
      var language = UpdateHandler.Cobrand;
      _logger.Warn($"Release channel set to {language}.");

      SetReleaseChannelItems();

      if (!string.IsNullOrWhiteSpace(language)) {
        SetLanguage(language);
      }

      // Initialize our telemetry client with unique to session data.
      TelemetryConfiguration.Active.TelemetryInitializers.Add(new UserSessionInitializer());
      // The session initializer is added to TelemetryConfiguration.Active before the client
      // exists, so every item this client sends carries the session, user, OS and version fields.
      _telemetryClient = new TelemetryClient();

      // Preloading and Preloaded starts begin inactive, so a hidden preload window opens no usage
      // session until it is activated.
      _sessionTracker = new SessionTracker((int)AppState > (int)ApplicationState.Preloaded);
      SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

      // Handle app level Timer tasks here
      // 1) Update (http call to a URL) polling.
      if (PrefCache.Instance.GetPref<bool>("Feature.EnableUpdatePolling", true, true)) {
        // The preference is in hours; the default 6 becomes 6 × 3,600,000 = 21,600,000 ms.
        long updatePollingHourInterval = PrefCache.Instance.GetPref<long>("Pref.UpdatePollingInterval", 6, true);
        updatePollingHourInterval = updatePollingHourInterval * 3600000;
        _updatePollingTimer = new Timer(updatePollingHourInterval);
        _updatePollingTimer.Elapsed += CallCheckForUpdates;
        _updatePollingTimer.Start();
      }

      // 2) Mailslot server polling
      _mailSlotTimer = new Timer(mailslotPollInterval);
      // Polling continues for the whole process lifetime; HandleIncomingMessages decides on each
      // tick whether messages may be processed yet.
      _mailSlotTimer.Elapsed += HandleIncomingMessages;
      _mailSlotTimer.Start();

      // 3) Periodic compaction of the LOH.
      long lohCompactionMinuteInterval = PrefCache.Instance.GetPref<long>("Pref.LohCompactionInterval", 2, true);

      // A value of 0 or less turns compaction off; the default 2 becomes 120,000 ms.
      if (lohCompactionMinuteInterval > 0) {
        lohCompactionMinuteInterval = lohCompactionMinuteInterval * 60000;
        _lohCompactionTimer = new Timer(lohCompactionMinuteInterval);
        _lohCompactionTimer.Elapsed += LohCompactionCheck;
        _lohCompactionTimer.Start();
      }

      long delayedPostLaunchOpsTime = PrefCache.Instance.GetPref<long>("Pref.delayedPostLaunchOpsTime", 2, true);

      // Also in minutes; the default 2 runs update checks, DUCE counting, crash metrics and
      // temp-file cleanup 120,000 ms after startup, and 0 or less skips them for this run.
      if (delayedPostLaunchOpsTime > 0) {
        delayedPostLaunchOpsTime = delayedPostLaunchOpsTime * 60000;
        RunDelayedPostLaunchOpsAsync(delayedPostLaunchOpsTime);
      }

      // Check and update Widevine
      UpdateHandler.UpdateWidevine(false);

      // base.OnStartup runs after all setup, so the StartupUri window is created only once
      // culture, cobrand and timers are in place.
      base.OnStartup(e);
      EntryProtectManager.Instance.Initialize();
    }

    /// <summary>Raises the <see cref="OnExit" /> event.</summary>
    /// <param name="e">An <see cref="T:System.Windows.ExitEventArgs" /> that contains the event data.</param>
    protected override void OnExit(ExitEventArgs e) {
      _logger.Warn($"App::OnExit started.");

      // Hides an active, visible main window first, so it disappears from view before the slower
      // cleanup below.
      if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsActive && Application.Current.MainWindow.Visibility == Visibility.Visible) {
        Application.Current.MainWindow.Visibility = Visibility.Hidden;
      }

      try {
        // Passing false ends the usage session at once instead of waiting for the reactivation
        // buffer.
        _sessionTracker?.OnDeactivated(false);
        // CEF is shut down before the database closes and before child processes are killed below.
        CefHandler.ShutdownAndCleanupCache(false, true);

        // A null mutex means this process lost the instance race, so there is nothing to release
        // and no preload relaunch.
        if (_singleInstanceMutex != null) {
          _singleInstanceMutex.ReleaseMutex();
          bool usePreload = PrefCache.Instance.GetPref("Config.UsePreload", true, true);
          Database.Instance.CloseDatabase(false, false);

          PrintPreviewViewModel.CleanPreviewFile();

          // make sure we are not in preload state
          if (usePreload && AppState > ApplicationState.Preloaded) {
            string stubExePath = UpdateHandler.GetStubExePath(true);
            Process.Start(stubExePath, "--preload");
          }
        }
        else {
          Database.Instance.CloseDatabase(false, false);
        }
      }
      catch (Exception exception) {
        _logger.Error(exception, $"exception during OnExit.");
      }

      _squirrelSplatWrapper.Dispose();

      if (_updatePollingTimer != null) {
        _updatePollingTimer.Stop();
      }

      if (_lohCompactionTimer != null) {
        _lohCompactionTimer.Stop();
      }

      if (_mailSlotTimer != null) {
        _mailSlotTimer.Stop();
      }

      // Watchdog: if base.OnExit does not return within 5000 ms, StopHungShutdownHanging kills
      // child processes and this process.
      _shutdownTimer = new Timer(5000);
      _shutdownTimer.Elapsed += StopHungShutdownHanging;
      _shutdownTimer.Start();

      base.OnExit(e);

      // Stopping the watchdog after base.OnExit returns keeps it from firing during the remaining
      // cleanup.
      if (_shutdownTimer != null) {
        _shutdownTimer.Stop();
      }

      // Runs last so CEF has already had its chance to end its helper processes itself.
      KillChildProcesses();

      SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
      _logger.Warn($"App::OnExit finished.");
    }

    #endregion Overrides of Application

    #region Private Methods

    /// <summary>
    /// The three cobrand codes map to the en-us culture plus a resource cobrand; any other string
    /// must be a culture name CultureInfo accepts, or the constructor throws
    /// CultureNotFoundException.
    /// </summary>
    private static void SetLanguage(string input) {
      CultureInfo culture = null;

      if (input.Equals("en-us-cs", StringComparison.OrdinalIgnoreCase)) {
        culture = new CultureInfo("en-us");
        CustomResourceManager.SetCobrand(CustomResourceManager.Cobrand.Cylezo);
      }
      else if (input.Equals("en-us-yo", StringComparison.OrdinalIgnoreCase)) {
        culture = new CultureInfo("en-us");
        CustomResourceManager.SetCobrand(CustomResourceManager.Cobrand.Yahoo);
      }
      else if (input.Equals("en-us-dg", StringComparison.OrdinalIgnoreCase)) {
        culture = new CultureInfo("en-us");
        CustomResourceManager.SetCobrand(CustomResourceManager.Cobrand.DesktopGold);
      }
      else {
        culture = new CultureInfo(input);
      }

      // Setting both the current thread and the process defaults makes threads created later
      // format and look up resources with the same culture.
      Thread.CurrentThread.CurrentCulture = culture;
      Thread.CurrentThread.CurrentUICulture = culture;
      CultureInfo.DefaultThreadCurrentCulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Returns false only when another same-named process in the same session exists and the mutex
    /// was not acquired; in that case the arguments are forwarded and shutdown is requested before
    /// returning.
    /// </summary>
    private bool EnsureSingleInstance() {
      var acquiredMutex = CheckMutex();

      if (Current is App) {
        if (acquiredMutex) {
          try {
            // A failure to create the server is ignored here; the mailslot timer retries on its
            // first tick.
            _serverMailSlot = new MailslotServer("DesktopGold");
          }
          catch (Exception e) { }
        }
        else {
          // Clearing the mutex tells OnExit this process does not own it and must not release it
          // or relaunch a preload copy.
          _singleInstanceMutex = null;
          // The ".vshost" suffix is removed so a copy running under the Visual Studio hosting
          // process is found by the plain name; only live processes in the same Windows session
          // count.
          IEnumerable<Process> others = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName.Replace(".vshost", "")).Where(p => p.Id != Process.GetCurrentProcess().Id && p.SessionId == Process.GetCurrentProcess().SessionId && !p.HasExited);

          // Already a process with this name took the mutex so we let it know about what we are doing and close ourselves
          if (others != null) {
            if (others.Any()) {
              try {
                using (MailslotClient them = new MailslotClient("DesktopGold")) {
                  bool heardCommand = false;
                  var arguments = Environment.GetCommandLineArgs();

                  // Start with 2nd element, 1st is the executable path
                  IEnumerable<string> commandLineArgumentWeCareAbout = arguments.Skip(1).Where(a => IsValidCommandLineCommand(a));

                  foreach (var s in commandLineArgumentWeCareAbout) {
                    them.SendMessage(s.Trim()); //trim just in case
                    heardCommand = true;
                  }

                  // With nothing to forward, "load" asks the running copy to show its window,
                  // unless this launch was itself a --preload launch.
                  if (!heardCommand) {
                    if (arguments.All(a => string.Compare(a, "--preload", StringComparison.OrdinalIgnoreCase) != 0)) {
                      them.SendMessage("load");
                    }
                  }
                }
              }
              catch (Exception e) {
                // Couldn't connect to the other process through the intended channel. This shouldn't happen in general but
                // if it does, just exit after logging.
                _logger.Warn(e, $"Unable to forward the command line to the process with the \"DesktopGold\" Mailslot.");
              }

              // Shutdown is requested even when forwarding failed, so a second copy never keeps
              // running.
              Current.Shutdown();
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// This attribute pair lets the handler also run for corrupted-state exceptions, which the .NET
    /// Framework otherwise does not pass to managed handlers.
    /// </summary>
    [HandleProcessCorruptedStateExceptions, SecurityCritical]
    private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args) {
      try {
        // Special handling for a TaskCanceledException thrown while shutting down.
        var cancelTask = args.ExceptionObject as TaskCanceledException;

        // A TaskCanceledException whose stack mentions OnShutDown only appends a timestamp line,
        // logs and shuts CEF; it returns before any telemetry or crash report.
        if (cancelTask != null && !string.IsNullOrEmpty(cancelTask.StackTrace) && cancelTask.StackTrace.Contains("OnShutDown")) {
          string abortData = DateTime.Now.ToString() + Environment.NewLine;
          File.AppendAllText(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), _cancelAbortFileName), abortData);

          LogManager.GetCurrentClassLogger().Error(cancelTask, "Caught TaskCanceledException while shutting down.");
          LogManager.Flush();

          Cef.Shutdown();
          return;
        }
      }
      catch (Exception exceptionLogging) {
      }

      try {
        var exception = args.ExceptionObject as Exception;

        if (exception != null) {
          // Either the exception or its inner exception carrying the exact message
          // "MissingCefFiles" records a shutdown with the crash-rate tracker and returns without a
          // crash report.
          if ((!string.IsNullOrWhiteSpace(exception.Message) && exception.Message == "MissingCefFiles") || (!string.IsNullOrWhiteSpace(exception?.InnerException?.Message) && exception?.InnerException?.Message == "MissingCefFiles")) {
            CrashRateTracker.Instance.ShutdownEvent();
            LogManager.GetCurrentClassLogger().Fatal(exception, "Exiting because of missing CEF files.");
            LogManager.Flush();
            Cef.Shutdown();
            return;
          }
        }
      }
      catch (Exception exceptionLogging) {
      }

      // Record the time of the last exception in the registry.
      try {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\DesktopGold")) {
          // The UTC tick count of the last unhandled exception is stored as a QWORD under the
          // current user's key.
          key.SetValue("LastException.TS", DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
        }
      }
      catch (Exception ex) {
        // Swallow it. It's a completely optional registry key write.
      }

      var exceptionTelemetry = new ExceptionTelemetry(((Exception)args.ExceptionObject)) {
        SeverityLevel = SeverityLevel.Critical,
        HandledAt = ExceptionHandledAt.Unhandled
      };

      // Every entry of Exception.Data is copied into the telemetry properties as text, with null
      // values stored as empty strings.
      foreach (DictionaryEntry data in ((Exception)args.ExceptionObject).Data) {
        exceptionTelemetry.Properties[data.Key.ToString()] = data.Value != null ? data.Value.ToString() : string.Empty;
      }

      _telemetryClient.TrackException(exceptionTelemetry);
      // Flush sends the item right away, because the process is about to terminate.
      _telemetryClient.Flush();

      // A forced crash is always reported silently, initializing BugSplat first if sampling left
      // it off; other exceptions are reported only when this launch was sampled in.
      if (args.ExceptionObject is ForcedCrashException) {
        CrashReporter.UserDescription = "Forced Crash.";

        if (!bugSplatInited) {
          CrashReporter.Init(bugsplatDatabase, AppName, UpdateHandler.CurrentVersion);
        }

        CrashReporter.QuietMode = true;
        CrashReporter.createReport((ForcedCrashException)args.ExceptionObject);
      }
      else {
        if (bugsplatEnabled == true) {
          CrashReporter.createReport((Exception)args.ExceptionObject);
        }
      }

      try {
        // Special handling to note DUCE scenarios, used later to disable hardware acceleration
        var duceException = args.ExceptionObject as Exception;

        // Any stack trace mentioning DUCE, in any letter case, adds one line to the DUCE file;
        // CheckDUCEaborts counts those lines on a later launch.
        if (duceException != null && !string.IsNullOrEmpty(duceException.StackTrace) && duceException.StackTrace.IndexOf("DUCE", StringComparison.InvariantCultureIgnoreCase) != -1) {
          string abortData = DateTime.Now.ToString() + Environment.NewLine;
          File.AppendAllText(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), _duceAbortFileName), abortData);
        }
      }
      catch (Exception) {
        // Force quiting, silent failure okay. 
      }

      _squirrelSplatWrapper.Dispose();

      try {
        LogManager.GetCurrentClassLogger().Fatal((Exception)args.ExceptionObject, "Caught Unhandled App exception");
        LogManager.Flush();
        Cef.Shutdown();
      }
      catch (Exception e) {
      }
    }

    /// <summary>
    /// On resume, a previously signed-on user gets the token renewed once connectivity returns; if
    /// it never does, the user is logged out with the OS-event reason.
    /// </summary>
    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e) {
      if (e.Mode == PowerModes.Resume) {
        Logger logger = LogManager.GetCurrentClassLogger();
        logger.Warn($"Resuming from sleep.");

        if (UserAccount.Active.WasSignedOn) {
          Task.Run(
              () => {
                var didConnect = false;
                var j = 0;

                // The j++ <= 5 test allows seven checks (j from 0 to 6) with a 350 ms pause before
                // each retry, roughly 2.1 s of waiting at most.
                do {
                  // Insert a little delay when retrying a connection
                  if (j > 0) { Thread.Sleep(350); }

                  didConnect = Win32API.InternetCheckConnection(QuavaVex.Properties.Resources.NetworkConnectionTestUrl, 1, 0);
                }
                while (didConnect == false && j++ <= 5);

                if (didConnect) {
                  UserAccount.Active.RenewTokenIfExpired(null);

                  if (UserAccount.Active.IsSignedIn) {
                    // The email refresh timer is killed and restarted so its schedule begins after
                    // the resume rather than from before sleep.
                    EmailModel.Instance.KillRefreshTimer();
                    EmailModel.Instance.RestartRefreshTimer();
                  }
                }
                else {
                  logger.Warn($"Failed to renew token after resume from sleep due to connectivity issues.");
                  CommandHandler.Instance.HandleCommand(new CommandData("logout"), UserAccount.SignOutReason.OsEvent);
                }
              }
          );
        }
      }
      else if (e.Mode == PowerModes.Suspend) {
        NLog.LogManager.GetCurrentClassLogger().Info($"OS is about to suspend.");
      }
    }

    /// <summary>
    /// Returns the cached flag; the WaitOne attempt with zero timeout is handed to StartOnUiThread
    /// and only runs while the cached flag is still false.
    /// </summary>
    public static bool CheckMutex() {
      if (Current is App) {
        ExtensionMethods.ExtensionMethods.StartOnUiThread(new Action(() => {
          if (_acquireMutexWasSuccessful) {
            return;
          }

          try {
            _acquireMutexWasSuccessful = _singleInstanceMutex.WaitOne(TimeSpan.Zero, true);
          }
          catch (AbandonedMutexException e) {
            // An abandoned mutex means its previous owner exited without releasing it; the wait
            // still grants ownership, so this counts as acquired.
            _acquireMutexWasSuccessful = true;
          }
          catch (Exception e) {
            _acquireMutexWasSuccessful = false;
          }
        }), true);
      }

      return _acquireMutexWasSuccessful;
    }

    /// <summary>
    /// Timer callback for the 5000 ms exit watchdog; it kills child processes and then this
    /// process.
    /// </summary>
    private static void StopHungShutdownHanging(Object source, ElapsedEventArgs e) {
      _logger.Error($"Shutdown has hung.  Killing the process by force.");
      LogManager.Flush();
      KillChildProcesses();

      int currentPID = Process.GetCurrentProcess().Id;

      try {
        Process currentApp = Process.GetProcessById(currentPID);

        if (currentApp != null) {
          currentApp.Kill();
        }
      }
      catch (ArgumentException exception) {
        // Shutdown cleanly already did happen
      }
      catch (Exception exception) {
        _logger.Error(exception, $"Exception while killing current process");
        LogManager.Flush();
      }
    }

    /// <summary>
    /// Update polling timer callback, fired every polling interval for the life of the process.
    /// </summary>
    private static void CallCheckForUpdates(Object source, ElapsedEventArgs e) {
      // Checks if a new update is availible and calls for download and install if so.
      UpdateHandler.checkForUpdates();
    }

    private static void LohCompactionCheck(Object source, ElapsedEventArgs e) {
      // CompactOnce applies to the next full blocking collection, which the GC.Collect call forces
      // at once, and then the setting returns to its default.
      GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
      GC.Collect();
    }

    /// <summary>
    /// async void: the caller does not wait for it, and an exception thrown by the delayed
    /// operations goes to the dispatcher's unhandled-exception path. The delay is cast to int, so
    /// it must stay at or below Int32.MaxValue milliseconds.
    /// </summary>
    public async void RunDelayedPostLaunchOpsAsync(long delayInMilliseconds) {
      await Task.Delay((int)delayInMilliseconds);
      delayedPostLaunchOps();
    }

    /// <summary>
    /// Runs the four post-launch checks in order; each one below catches and logs its own
    /// exceptions.
    /// </summary>
    private void delayedPostLaunchOps() {
      // This is the actual function that checks if new app update is availible and find and apply
      InitialCheckForUpdate();

      // Check for repeated DUCE crashes
      CheckDUCEaborts();

      // Report delayed crash metrics
      CheckDelayedCrashMetrics();

      // Clean temporary accessory files
      AccessoryDownloader.CleanAllTempFiles();
    }

    private static void InitialCheckForUpdate() {
      try {
        // Skipped when the start-up check preference is off or the -DISABLE_AUTO_UPDATE- flag is
        // present; the check for a new update URL still runs in both cases.
        if (PrefCache.Instance.GetPref("Pref.CheckForUpdateOnStart", true, true) &&
            !FeatureFlags.Instance.HasFeatureFlag("-DISABLE_AUTO_UPDATE-")) {
          UpdateHandler.checkForUpdates();
        }
        else
          _logger.Info("Auto update check disabled");

        UpdateHandler.CheckForNewUpdateURL();
      }
      catch (Exception exception) {
        _logger.Error(exception, "Caught exception while running update or checking for update URL");
      }
    }

    private static void CheckDUCEaborts() {
      long maxDuceAborts = _duceMaxAborts;
      maxDuceAborts = PrefCache.Instance.GetPref<long>("Pref.MaxDUCEaborts", maxDuceAborts, true);

      // A negative limit disables the check; it is also written as -1 once hardware rendering has
      // been turned off, so the file is not counted again.
      if (maxDuceAborts < 0) {
        // Feature is disabled if it is below 0
        return;
      }

      long abortCount = 0;
      bool disableHardwareAcceleration = PrefCache.Instance.GetPref("Pref.DisableHardwareAcceleration", false, true);

      // Once the preference is set, every later launch switches the whole process to software
      // rendering on the dispatcher without counting the file again.
      if (disableHardwareAcceleration) {
        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
              // Disable hardware acceleration!
              RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }));
      }
      else if (File.Exists(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), _duceAbortFileName))) {
        try {
          using (var reader = new StreamReader(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), _duceAbortFileName))) {
            // Each line is one recorded abort; with the default limit of 3, the fourth line pushes
            // the count past the limit.
            while (reader.ReadLine() != null) {
              abortCount++;
            }
          }

          // Both preferences are saved before the switch, so later launches go through the
          // preference branch above.
          if (abortCount > maxDuceAborts) {
            PrefCache.Instance.SetPref("Pref.DisableHardwareAcceleration", true, true);
            PrefCache.Instance.SetPref("Pref.MaxDUCEaborts", -1L, true);

            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                  // Disable hardware acceleration!
                  RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }));

            Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.DisableHWAccelDueToDuce.ToString(), null);
          }
        }
        catch (Exception exception) {
          _logger.Error(exception, "Caught exception while testing for DUCE aborts.");
        }
      }
    }

    /// <summary>
    /// The TaskCanceled abort file is deleted and reported as a single event, however many lines it
    /// held.
    /// </summary>
    private static void CheckDelayedCrashMetrics() {
      // Post process other delayed crash occurences..

      // Check for known crash cases events
      var cancelTaskAbortFilePath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), _cancelAbortFileName);

      if (File.Exists(cancelTaskAbortFilePath)) {
        try {
          File.Delete(cancelTaskAbortFilePath);
          Metrics.Instance.TrackEvent(Metrics.DlBeaconEvents.ShutdownTaskCanceledException.ToString(), null);
        }
        catch (Exception exception) {
          _logger.Error(exception, "Caught exception while checking for cancel abort .");
        }
      }
    }

    private void HandleIncomingMessages(Object source, ElapsedEventArgs e) {
      try {
        // The first tick after a failed server creation only creates the server; messages are read
        // from the next tick on.
        if (_serverMailSlot == null) {
          _serverMailSlot = new MailslotServer("DesktopGold");
          return;
        }

        lock (_appStateAndPendingMsgLock) {
          var app = (App)Current;

          // Messages wait until the app is neither preloading nor loading
          if (app.AppState == ApplicationState.Preloading || app.AppState == ApplicationState.Loading) {
            return;
          }

          string msg = string.Empty;

          // Messages queued from the command line go first
          if (pendingMsgQueue != null && pendingMsgQueue.Count > 0) {
            msg = pendingMsgQueue[0];
            pendingMsgQueue.RemoveAt(0);
          }

          if (pendingMsgQueue != null && pendingMsgQueue.Count == 0) {
            pendingMsgQueue = null;
          }

          if (string.IsNullOrWhiteSpace(msg)) {
            msg = _serverMailSlot.GetNextMessage();
          }

          // Surrounding quotes are removed before validation, so a quoted URL argument still
          // matches the regex.
          msg = StringUtil.UnquoteString(msg);

          if (!IsValidCommandLineCommand(msg)) {
            return;
          }

          if (msg == "---KILL---") {
            // Throwing on a new thread makes the exception unhandled, which sends it through
            // UnhandledExceptionHandler as a forced crash.
            var crashThread = new Thread(() => { throw new ForcedCrashException(); });
            crashThread.Start();
          }

          // A preloaded app gets shown first and handles the message once it is loaded
          if (app.AppState == ApplicationState.Preloaded) {
            PerformanceTracker.Instance.Restart();
            app.AppState = ApplicationState.Loading;

            if (msg != "load") {
              if (pendingMsgQueue == null)
                pendingMsgQueue = new System.Collections.Generic.List<string>();

              pendingMsgQueue.Add(msg);
            }

            return;
          }

          // Command routing and window activation run on the dispatcher; a mailto link with
          // attach= or attachment= in it opens the attachment compose path.
          Current.Dispatcher.BeginInvoke((Action)(() => {
            if (msg.StartsWith("mailto")) {
              string lowerMsg = msg.ToLower();
              bool hasAttachment = lowerMsg.Contains("attachment=") || lowerMsg.Contains("attach=");
              var composeCommand = new CommandData(msg) {
                command = hasAttachment ? "composeMailWithAttachment" : "composeMail",
                forceNewWindow = true,
                source = "mapi"
              };
              CommandHandler.Instance.HandleCommand(composeCommand, null);
            }
            else if (msg == "readmail") {
              CommandHandler.Instance.HandleCommand(new CommandData("mailbox"), null);
            }
            else if (msg == "newbrowser") {
              var browserCommand = new CommandData("newBrowserPage") { target = "_blank", url = msg };
              CommandHandler.Instance.HandleCommand(browserCommand, null);
            }
            else if (msg != "load") {
              var openCommand = new CommandData() { target = "_blank", url = msg };
              CommandHandler.Instance.HandleCommand(openCommand, null);
            }

            // Bring the main window to the front
            Window mainWindow = Current.MainWindow;

            if (mainWindow.WindowState == WindowState.Minimized) {
              mainWindow.WindowState = WindowState.Normal;
            }

            mainWindow.Activate();
            // Setting Topmost true and then false raises the window above others without leaving
            // it pinned on top.
            mainWindow.Topmost = true;
            mainWindow.Topmost = false;

            if (!mainWindow.IsFocused) {
              mainWindow.Focus();
            }
          }));
        }
      }
      catch (Exception exception) {
        _logger.Error(exception, "Exception while handling server mailslot.");
      }
    }

    /// <summary>
    /// Lists the direct children of this process through WMI and kills each one, except those whose
    /// name contains LanravexTrayApp or QuavaVex.
    /// </summary>
    private static void KillChildProcesses() {
      // Workaround to keep QuavaVex.exe child processes (chrome) from living after we (the parent) exit
      try {
        int ParentPID = Process.GetCurrentProcess().Id;
        ManagementObjectSearcher mosProcess = new ManagementObjectSearcher(@"Select * From Win32_Process Where ParentProcessID=" + ParentPID);

        if (mosProcess != null) {
          ManagementObjectCollection childProcesses = mosProcess.Get();

          if (childProcesses.Count > 0) {
            // A 500 ms pause when children exist gives them a moment to exit by themselves before
            // they are killed.
            Thread.Sleep(500);
          }

          foreach (ManagementObject childProcess in childProcesses) {
            int childPID = Convert.ToInt32(childProcess["ProcessID"]);
            string childProcessName = childProcess["Name"].ToString();

            // Manually 'whitelist' some child processes we don't want to kill here.
            if (!childProcessName.Contains("LanravexTrayApp") && !childProcessName.Contains("QuavaVex")) {
              try {
                Process childProc = Process.GetProcessById(childPID);

                if (childProc != null && childProc.Id != ParentPID) {
                  var killingMessage = "Killing child process ";
                  killingMessage += childProcessName;
                  killingMessage += "[";
                  killingMessage += childPID;
                  killingMessage += "]";
                  _logger.Warn(killingMessage);
                  childProc.Kill();
                }
              }
              catch (ArgumentException exception) {
                // Already exited or pid doesn't exist
              }
              catch (Exception exception) {
                _logger.Error(exception, $"Exception while killing child process");
              }
            }
          }
        }
      }
      catch (Exception exception) {
        _logger.Error(exception, $"Exception while killing child process");
      }
    }

    /// <summary>
    /// Null, empty or whitespace input is rejected before the regex runs.
    /// </summary>
    public static bool IsValidCommandLineCommand(string command) {
      if (string.IsNullOrWhiteSpace(command)) {
        return false;
      }

      Match match;
      match = commandLineCommandRegex.Match(command);

      return match != null && match.Success;
    }

    /// <summary>
    /// The first argument other than --option is skipped as the executable path. Recognized
    /// language and channel arguments set the cobrand, channel and backup file, --preload sets the
    /// state, and any other valid command is queued for the mailslot handler.
    /// </summary>
    protected static void ParseCommandLineArgs(string[] arguments) {
      bool gotReleaseArguement = false;
      bool processingExePath = true;

      // Record settings in backup to allow cleanup of database restore if all user data is lost and database is recreated
      bool recordInstallSettings = false;
      installBackupStarted = false;

      foreach (string arg in arguments) {
        if (string.Equals(arg, "--option", StringComparison.OrdinalIgnoreCase)) {
          continue;
        }

        // Handle the very first exeAppPath here
        if (processingExePath) {
          processingExePath = false;
          continue;
        }

        _logger.Info($"Checking arguement: {arg}");

        // A fresh install removes the old settings backup, provided the file exists.
        if (string.Equals(arg, "--squirrel-install", StringComparison.OrdinalIgnoreCase) == true && File.Exists(UpdateHandler.GetInstallSettingsBackupPath())) {
          // Remove the existing install settings backup.
          File.Delete(UpdateHandler.GetInstallSettingsBackupPath());
        }
        else if (string.Equals(arg, "lang_en_us", StringComparison.OrdinalIgnoreCase) == true) {
          // default 
          UpdateHandler.Cobrand = "";
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_en_gb", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "en-gb";
          SetLanguage("en-GB");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_en_ca", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "en-ca";
          SetLanguage("en-CA");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_de_de", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "de-de";
          SetLanguage("de-DE");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_en_us_cs", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "en-us-cs";
          SetLanguage("en-US-cs");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_en_us_yo", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "en-us-yo";
          SetLanguage("en-US-yo");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "lang_en_us_dg", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.Cobrand = "en-us-dg";
          SetLanguage("en-US-dg");
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "release_alpha", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.ReleaseChannel = "alpha";
          gotReleaseArguement = true;
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "release_beta", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.ReleaseChannel = "beta";
          gotReleaseArguement = true;
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "release_gm", StringComparison.OrdinalIgnoreCase) == true) {
          UpdateHandler.ReleaseChannel = "gm";
          gotReleaseArguement = true;
          BackupInstallArguement(arg);
          recordInstallSettings = true;
        }
        else if (string.Equals(arg, "--preload", StringComparison.OrdinalIgnoreCase) == true) {
          ((App)Current).AppState = ApplicationState.Preloading;
        }
        else if (IsValidCommandLineCommand(arg)) {
          // Capturing multiple lanravex:// and other protocol commands from an app already installed
          if (pendingMsgQueue == null)
            pendingMsgQueue = new System.Collections.Generic.List<string>();

          if (pendingMsgQueue != null) {
            pendingMsgQueue.Add(arg);
          }
        }
      }

      // Without a release argument, a channel that is still empty defaults to gm, and that choice
      // is saved as well.
      if (!gotReleaseArguement) {
        if (string.IsNullOrEmpty(UpdateHandler.ReleaseChannel)) {
          UpdateHandler.ReleaseChannel = "gm";
          recordInstallSettings = true;
        }
      }

      // Preferences are flushed only when this pass changed install settings.
      if (recordInstallSettings) {
        PrefCache.Instance.Flush();
      }
    }

    private static bool installBackupStarted = false;

    protected static void BackupInstallArguement(string arguement) {
      // The first argument of a pass replaces the file and later ones are appended, so every
      // recognized argument of the run remains in the backup.
      if (installBackupStarted) File.AppendAllText(UpdateHandler.GetInstallSettingsBackupPath(), arguement + Environment.NewLine);
      else File.WriteAllText(UpdateHandler.GetInstallSettingsBackupPath(), arguement + Environment.NewLine);
      installBackupStarted = true;
    }

    /// <summary>
    /// The backup lines are fed through ParseCommandLineArgs behind an empty placeholder, which its
    /// first-argument skip consumes in place of the executable path.
    /// </summary>
    protected static void LoadSettingsFromBackup() {
      if (File.Exists(UpdateHandler.GetInstallSettingsBackupPath())) {
        string[] arguements = File.ReadAllLines(UpdateHandler.GetInstallSettingsBackupPath());

        if (arguements.Count() > 0) {
          ParseCommandLineArgs(new[] { string.Empty }.Concat(arguements).ToArray());
        }
      }
    }

    /// <summary>
    /// The debug menu is on only for alpha; gm and beta turn it off, and any other channel leaves
    /// the preference unchanged.
    /// </summary>
    protected static void SetReleaseChannelItems() {
      /* Determine the context of the app by the release channel
       This will determine what menu items and which widgets to show/hide */
      string channel = UpdateHandler.ReleaseChannel;

      if (channel == "gm") {
        PrefCache.Instance.SetPref("TestConfig.ShowDebugMenu", false, true);
      }
      else if (channel == "beta") {
        PrefCache.Instance.SetPref("TestConfig.ShowDebugMenu", false, true);
      }
      else if (channel == "alpha") {
        PrefCache.Instance.SetPref("TestConfig.ShowDebugMenu", true, true);
      }
    }

    /// <summary>
    /// Activation and deactivation events drive the session tracker; the tracker is null until
    /// OnStartup creates it, so early events are ignored.
    /// </summary>
    private void Application_Activated(object sender, EventArgs e) {
      _sessionTracker?.OnActivated();
    }

    private void Application_Deactivated(object sender, EventArgs e) {
      _sessionTracker?.OnDeactivated(true);
    }

    #endregion Private Methods

    #region Session helpers

    /// <summary>
    /// The session id and version are set once in the static constructor, so every telemetry item
    /// in one process shares the same session id.
    /// </summary>
    private class UserSessionInitializer : ITelemetryInitializer {
      private static readonly string _sessionId;
      private static readonly string _appVersion;

      static UserSessionInitializer() {
        _sessionId = Guid.NewGuid().ToString();
        _appVersion = UpdateHandler.CurrentVersion;
      }

      public void Initialize(ITelemetry telemetry) {
        telemetry.Context.Session.Id = _sessionId;
        telemetry.Context.User.Id = ApplicationInfo.Id;
        telemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
        telemetry.Context.Component.Version = _appVersion;
      }
    }

    /// <summary>
    /// Tracks usage sessions from app activation. A deactivation followed by reactivation within
    /// the finalize buffer (default 10,000 ms) continues the same session, and a session longer
    /// than the maximum (default one day) is ended and restarted.
    /// </summary>
    public class SessionTracker {
      private bool _isActivated;
      private Timer _finalizeEndSessionTimer;
      private Timer _maxLengthSessionTimer;
      private object _instanceLock = new object();
      private DateTime _lastActivatedTimestamp = DateUtil.UnixEpochStart;
      private TimeSpan _lastSessionSpan = TimeSpan.MinValue;

      public SessionTracker(bool initiallyActivated = true) {
        _finalizeEndSessionTimer = new Timer() {
          AutoReset = false,
          Interval = PrefCache.Instance.GetPref("TestConfig.CrashRate.FinalizeEndSessionTimeout", 10000L, true)
        };
        // AutoReset is false, so each timer fires once per Start.
        _finalizeEndSessionTimer.Elapsed += (s, e) => FinalizeEndSession();

        _maxLengthSessionTimer = new Timer() {
          AutoReset = false,
          Interval = PrefCache.Instance.GetPref("TestConfig.CrashRate.MaxLengthSessionTimeout", TimeSpan.FromDays(1).TotalMilliseconds, true)
        };
        _maxLengthSessionTimer.Elapsed += (s, e) => CycleSession();

        if (initiallyActivated) {
          OnActivated();
        }
      }

      /// <summary>Cycles the session.</summary>
      public void CycleSession() {
        // Cycling happens only while active: the current session is ended at once, without the
        // buffer, and a new one starts with a new start event.
        lock (_instanceLock) {
          if (!_isActivated) {
            return;
          }

          OnDeactivated(false);
          OnActivated();
        }
      }

      protected void FinalizeEndSession() {
        lock (_instanceLock) {
          // Reports the last span in whole seconds; for example a deactivation 300 s after
          // activation sends "300" in c_int1.
          Metrics.Instance.TrackEvent("AppSessionEnd", new Dictionary<string, string> {
            {"c_int1", ((int)_lastSessionSpan.TotalSeconds).ToString()}
          });
        }
      }

      public void OnActivated() {
        lock (_instanceLock) {
          if (!_isActivated) {
            _isActivated = true;

            // A pending finalize timer means the previous deactivation is still within the buffer;
            // stopping it continues that session, keeps its original start time, and sends no new
            // start event.
            if (_finalizeEndSessionTimer.Enabled) {
              _finalizeEndSessionTimer.Stop();
            }
            else {
              _lastActivatedTimestamp = DateTime.UtcNow;

              _maxLengthSessionTimer.Stop();
              // Stop then Start restarts the maximum-length countdown from this activation.
              _maxLengthSessionTimer.Start();

              Metrics.Instance.TrackEvent("AppSessionStart", null);
            }
          }
        }

        // Uses InstanceNoCreate, so activation never creates the email model; deactivation below
        // uses Instance.
        EmailModel.InstanceNoCreate?.SetActive(true);
      }

      public void OnDeactivated(bool allowSessionContinueWithinBuffer = true) {
        _logger.Warn("Starting deactivation");
        lock (_instanceLock) {
          if (_isActivated) {
            _isActivated = false;
            // The span runs from the session's first activation; after a buffered reactivation it
            // includes the time spent inactive.
            _lastSessionSpan = DateTime.UtcNow - _lastActivatedTimestamp;

            // With the buffer allowed, the end event waits for the finalize timer, and a
            // reactivation before it fires cancels the end.
            if (allowSessionContinueWithinBuffer) {
              _finalizeEndSessionTimer.Stop();
              _finalizeEndSessionTimer.Start();
            }
            else {
              FinalizeEndSession();
            }
          }
          else if (_finalizeEndSessionTimer.Enabled && allowSessionContinueWithinBuffer == false) {
            _finalizeEndSessionTimer.Stop();
            FinalizeEndSession();
          }
        }

        EmailModel.Instance?.SetActive(false);
        _logger.Warn("Deactivation complete.");
      }
    }

    #endregion Session helpers
  }
}
