/*
 * Builds telemetry beacons as HTTPS GET URLs and sends them. Each Track method makes a small
 * dictionary holding an outcome name (outcm) and a trigger, then passes it to FireBeacon.
 * FireBeacon adds the shared fields, then the type-specific and custom parameters, each sanitized
 * and escaped, and then two user-data values when they are available. The finished URL goes to
 * BrowseProvider, or waits in _queuedBeacons while there is no provider; assigning a provider
 * sends the queue. Machine, processor, locale, time-zone and release-channel values are computed
 * on first read and then cached, and callers reach the class through the lazily created Instance.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Ext;
using QuavaVex.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuavaVex.Models
{
    public class Metrics : IMetricsProvider
    {
        /// <summary>
        /// Divisor that turns the byte counts from the memory status into whole megabytes by
        /// integer division, so 8589934592 bytes becomes 8192.
        /// </summary>
        private const int _bytesPerMB = 1048576; // 2 ^ 20 = 1048576
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("Metrics.cs");

        /// <summary>
        /// Sent as st_sec in every beacon URL.
        /// </summary>
        private string _channel = QuavaVex.Properties.Resources.DataLayerChannel;
        /// <summary>
        /// The three path constants hold the same value, so events, views and actions reach the
        /// same endpoint and differ only in their outcm text.
        /// </summary>
        private const string _eventPath = "/b";
        private const string _actionPath = "/b";
        private const string _viewPath = "/b";
        // Disclaimer: the beacon service likes the domain to be "geo.*.***
        // in the case of region specific domains (esp. china)
        private static readonly string _domain = PrefCache.Instance.GetPref("TestConfig.BeaconDomain", "geo.metrics.example", true);
        /// <summary>
        /// Used only for the sampling roll in TrackDiagnostic.
        /// </summary>
        private Random _rnd = new Random();
        /// <summary>
        /// Holds the full URLs of beacons built while BrowseProvider is null; FireQueuedBeacons
        /// sends them and then empties the list.
        /// </summary>
        private List<string> _queuedBeacons;

        public enum DlBeaconEvents
        {
            InstallEvent,
            UninstallEvent,
            PreloadEvent,
            AppLaunchEvent,
            AppExitEvent,
            SessionStartEvent,
            SessionEndEvent,
            UpdateAppliedEvent,
            UpdateStartedEvent,
            LegacyLANRAVEXProtocolKeyword,
            LegacyLANRAVEXProtocolUnhandled,
            CookieVisitorException,
            CookieSetPathException,
            DisableHWAccelDueToDuce,
            FlashNotInstalled,
            FlashUserRequestedInstall,
            FlashUserDeclinedInstall,
            FlashVersionInstalled,
            ShutdownTaskCanceledException,
            FlashNewerVersion
        }

        /// <summary>
        /// The constructor sets this to true, so the first read of BrowseProvider creates a
        /// DefaultBrowseProvider; beacons are queued only when this is false and no provider has
        /// been assigned.
        /// </summary>
        public bool UseDefaultBrowseProvider { get; set; }
        private IBrowseProvider _browseProvider;
        public IBrowseProvider BrowseProvider
        {
            get
            {
                if (_browseProvider == null && UseDefaultBrowseProvider)
                {
                    _browseProvider = new DefaultBrowseProvider();
                }
                return _browseProvider;
            }
            set
            {
                _browseProvider = value;
                // Assigning a provider sends the pending beacons at once. If null is assigned
                // while UseDefaultBrowseProvider is false, FireQueuedBeacons throws out of this
                // setter.
                FireQueuedBeacons();
            }
        }

        private readonly HashSet<string> _supportedCustomParams = new HashSet<string>
        {
            "c_str1",
            "c_str2",
            "c_str3",
            "c_int1",
            "c_int2"
        };

        private static Metrics _instance = null;
        /// <summary>
        /// Creates the object on the first read and returns that same object after that; the
        /// constructor is protected, so outside code reaches the class through this property.
        /// </summary>
        public static Metrics Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Metrics();
                }
                return _instance;
            }
        }

        protected Metrics()
        {
            UseDefaultBrowseProvider = true;
            _queuedBeacons = new List<string>();
            // FireBeacon refuses to build any beacon while this is empty, so a missing current
            // version stops all telemetry.
            ApplicationVersion = QuavaVex.Util.UpdateHandler.CurrentVersion;
            // Prime the metrics user data object since it uses async methods to create itself
            var _tmp = MetricsUserData.Instance;
        }

        /// <summary>
        /// Sends the event only for a sampled share of calls. Next(1, 101) gives a value from 1 to
        /// 100, so a rate of 1 sends about one call in a hundred, 100 or more sends every call, and
        /// 0 or less sends none. The name gets a suffix, so "Crash" is sent as "Crash_Sampled".
        /// </summary>
        public void TrackDiagnostic(string name, Dictionary<string, string> customParameters = null)
        {
            // The preference is read as Int64 and then cast down to int.
            int diagnosticSampleRate = (int)PrefCache.Instance.GetPref("TestConfig.Metrics.TrackDiagnosticSampleRate", (Int64)1, true);
            int randomRoll = _rnd.Next(1, 101);

            if (randomRoll <= diagnosticSampleRate)
            {
                TrackEvent($"{name}{_sampledSuffix}", customParameters);
            }
        }

        /// <summary>
        /// The name is sent as outcm unchanged. FireBeacon is started without being awaited, so
        /// this method returns before the URL is sent, and any errors are logged inside FireBeacon.
        /// </summary>
        public void TrackEvent(string name, Dictionary<string, string> customParameters = null)
        {
            var eventParams = new Dictionary<string, string>()
            {
                { "outcm", name },
                { "etrg", "backgroundPost" }
            };
            FireBeacon(_eventPath, eventParams, customParameters);
        }

        public void TrackView(string viewID, Dictionary<string, string> customParameters = null)
        {
            // A view with id "Home" is sent with outcm "view_Home".
            var viewParams = new Dictionary<string, string>()
            {
                { "outcm", "view_" + viewID },
                { "etrg", "backgroundPost" }
            };
            FireBeacon(_actionPath, viewParams, customParameters);
        }

        public void TrackAction(string viewID, string elementID, Dictionary<string, string> customParameters = null)
        {
            var actionParams = new Dictionary<string, string>()
            {
                { "outcm", string.Format("click_{0}_{1}", viewID, elementID)},
                { "etrg", "backgroundPost" }
            };

            FireBeacon(_viewPath, actionParams, customParameters);
        }

        public void TrackTypedAction(string actionType, string viewID, string elementID, Dictionary<string, string> customParameters = null)
        {
            var actionParams = new Dictionary<string, string>()
            {
                { "outcm", string.Format("{0}_{1}_{2}", actionType, viewID, elementID)},
                { "etrg", "backgroundPost" }
            };

            FireBeacon(_viewPath, actionParams, customParameters);
        }

        /// <summary>
        /// Sends one "Config" beacon with OS, hardware, memory, screen and disk values, then the
        /// two extra events from TrackExtendedConfig.
        /// </summary>
        public void TrackConfig()
        {
            //Memory
            Win32API.MEMORYSTATUSEX ms = new Win32API.MEMORYSTATUSEX();
            // This call fills ms, and the memory fields below are read from it.
            Win32API.GlobalMemoryStatusEx(ms);

            var parameters = new Dictionary<string, string>()
            {
                { "outcm", "Config" },
                { "etrg", "backgroundPost" },
                { "_os", Environment.OSVersion.Platform.ToString() },
                { "_osv", Environment.OSVersion.Version.ToString() },
                { "oem", MachineManufacturer },
                { "model", MachineModel },
                { "flapi_13", ProcessorName},
                { "flapi_14", ProcessorSpeed},
                { "flapi_12", Environment.ProcessorCount.ToString() },
                { "c_os64", Environment.Is64BitOperatingSystem ? "1" : "0" },
                { "pkgv", Environment.OSVersion.ServicePack },
                { "mtotal", $"{ms.ullTotalPhys / _bytesPerMB}"},
                { "Memory", $"{ms.ullAvailPhys / _bytesPerMB}"},
                { "mFlSize", $"{ms.ullAvailPageFile / _bytesPerMB}"},
                { "a_sr", $"{SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}"},
                { "c_int1", QuavaVex.Util.UpdateHandler.GetDiskSpaceAvailableInMb().ToString() }
            };
            FireBeacon(_eventPath, parameters, null);
            TrackExtendedConfig();


        }
        /// <summary>
        /// Sends the number of files in the temp folder, or sends TempFolderNotAccessible if that
        /// folder cannot be listed. The DotNetVersion event is sent in both cases, because it sits
        /// after the try/catch.
        /// </summary>
        public void TrackExtendedConfig()
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(Path.GetTempPath());
                // GetFiles lists only the top level of the folder, so files in subfolders are not
                // counted.
                int count = info.GetFiles().Length;
                QuavaVex.Models.Metrics.Instance.TrackEvent("TempFolderFileCount", new Dictionary<string, string>() { { "c_int1", count.ToString() } });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Caught exception while trying to get temp file count.");
                QuavaVex.Models.Metrics.Instance.TrackEvent("TempFolderNotAccessible");
            }

            Instance.TrackEvent("DotNetVersion", new Dictionary<string, string>(){{"c_int1", ExtensionMethods.ExtensionMethods.GetNetV4Release().ToString()}});
        }
        protected async Task FireBeacon(string beaconTypePath, Dictionary<string, string> typeSpecificParameters, Dictionary<string, string> customParameters)
        {
            try
            {
                // The user-data request starts here so it can run while the URL is being built; it
                // is awaited further down.
                var userDataTask = MetricsUserData.Instance.GetUserData();

                var beaconUrl = new StringBuilder();
                beaconUrl.AppendFormat("https://{0}{1}", _domain, beaconTypePath);
                beaconUrl.AppendFormat("?s={0}", QuavaVex.Properties.Resources.Rapid_SpaceId_DownloadManager);
                beaconUrl.AppendFormat("&st_sec={0}", _channel);
                // Every beacon carries the shared fields in this fixed order before any parameters
                // that depend on the beacon type.
                beaconUrl.AppendFormat("&_ts={0}", DateUtil.UnixTimeNow());
                beaconUrl.AppendFormat("&lang={0}", Locale.SafeEscapeDataString());
                beaconUrl.AppendFormat("&_tzoff={0}", TimeZoneOffset.SafeEscapeDataString());
                if (string.IsNullOrEmpty(ApplicationVersion))
                {
                    // The catch at the end of this method logs this exception, so no beacon is
                    // queued or sent when the version is empty.
                    throw new Exception("Metrics has empty application version being sent in Beacon!");
                }
                beaconUrl.AppendFormat("&ver={0}", ApplicationVersion.SafeEscapeDataString());
                beaconUrl.AppendFormat("&ap_id={0}", ApplicationInfo.Id.SafeEscapeDataString());
                beaconUrl.AppendFormat("&tmpspent={0}", UserAccount.Active.CurrentSessionLength);
                beaconUrl.AppendFormat("&_li={0}", UserAccount.Active.IsSignedIn ? 1 : 0);
                if (UserAccount.Active.IsSignedIn && ! string.IsNullOrEmpty(UserAccount.Active.Guid))
                {
                    beaconUrl.AppendFormat("&_lGUID={0}", UserAccount.Active.Guid.SafeEscapeDataString());
                }

                // Type-specific parameters are added before custom ones, and a key present in both
                // dictionaries appears twice in the query string.
                if (typeSpecificParameters != null)
                {
                    foreach (var param in typeSpecificParameters)
                    {
                        // A null value is sent as "UNDEFINED", and the user profile path is masked
                        // before the value is escaped.
                        beaconUrl.AppendFormat("&{0}={1}", param.Key, SanitizeParameter(param.Value).SafeEscapeDataString());
                    }
                }

                if (customParameters != null)
                {
                    foreach (var param in customParameters)
                    {
                        // A key must stay the same after escaping. "c_str1" passes, but "my key"
                        // does not, and the exception drops the whole beacon.
                        if (param.Key != param.Key.SafeEscapeDataString())
                        {
                            throw new Exception(string.Format("Metrics custom key '{0}' is not a valid url parameter key", param.Key));
                        }
                        beaconUrl.AppendFormat("&{0}={1}", param.Key, SanitizeParameter(param.Value).SafeEscapeDataString());
                    }
                }

                // These headers are used only when the beacon is sent through Browse. Queued URLs
                // are later sent through Ping, which takes no headers.
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("User-Agent", string.Format("LANRAVEX/AIM/11.0 AOLBUILD/{0}", QuavaVex.Util.UpdateHandler.CurrentVersion));

                MetricsUserData.UserData userData = null;
                // The user data is awaited only when a WPF Application exists. Without one,
                // userData stays null and bx and _a1s are left out.
                if(Application.Current != null)
                {
                    userData = await userDataTask;
                }
                if (userData != null && userDataTask.Status == TaskStatus.RanToCompletion)
                {
                    var bx = userData.GetItemValue("BX");
                    var a1s = userData.GetItemValue("A1");
                    if (!string.IsNullOrEmpty(bx))
                    {
                        beaconUrl.AppendFormat("&bx={0}", bx.SafeEscapeDataString());
                    }
                    if (!string.IsNullOrEmpty(a1s))
                    {
                        beaconUrl.AppendFormat("&_a1s={0}", a1s.SafeEscapeDataString());
                    }
                }
                // Reading the getter here may create the default provider, so in the usual setup
                // beacons are sent straight away.
                if (BrowseProvider == null)
                {
                    _queuedBeacons.Add(beaconUrl.ToString());
                }
                else
                {
                    BrowseProvider.Browse(beaconUrl.ToString(), headers, null);
                }
                // This message is logged whether the beacon was sent or queued.
                _logger.Debug("Beacon Fired: " + beaconUrl);
            }
            catch (Exception ex)
            {
                _logger.Error(ex); // We are already catching here to prevent breaking the UI thread
            }
        }

        /// <summary>
        /// Sends each queued URL through Ping and then clears the list. Calling this without a
        /// provider throws an exception.
        /// </summary>
        protected void FireQueuedBeacons()
        {
            if (BrowseProvider == null)
            {
                throw new Exception("Metrics FireQueuedBeacons expects non-empty browseProvider");
            }
            foreach (var beacon in _queuedBeacons)
            {
                BrowseProvider.Ping(beacon);
            }
            _queuedBeacons.Clear();
        }

        const string _sampledSuffix = "_Sampled";
        /// <summary>
        /// Replaces null with "UNDEFINED". Outside internal builds it also replaces the user
        /// profile path, ignoring case, so C:\Users\x\a.txt becomes %USERPROFILE%\a.txt. If
        /// anything fails, it returns an empty string.
        /// </summary>
        protected string SanitizeParameter(string input)
        {
            string sanitizedInput = "UNDEFINED";

            if (input != null)
            {
                sanitizedInput = input;
            }

            try
            {
                if (!IsInternalVersion())
                {
                    // The profile path is looked up once and stored in a static field shared by
                    // all later calls.
                    if (string.IsNullOrWhiteSpace(_userProfilePath))
                    {
                        _userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    }

                    if (sanitizedInput.ToLower().Contains(_userProfilePath.ToLower()))
                    {
                        // Regex.Escape is needed because the backslashes in a Windows path are
                        // regex metacharacters.
                        sanitizedInput = Regex.Replace(sanitizedInput, Regex.Escape(_userProfilePath), "%USERPROFILE%", RegexOptions.IgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception while sanitizing for user info.");
                return string.Empty;
            }

            return sanitizedInput;
        }
        
        /// <summary>
        /// Returns false when there is no WPF Application or dispatcher. Otherwise it returns true
        /// when the current version is empty, when it equals the listed version string, or when the
        /// release channel is "alpha".
        /// </summary>
        public bool IsInternalVersion()
        {
            if (Application.Current == null
                || Application.Current.Dispatcher == null)
            {
                return false;
            }

            return string.IsNullOrEmpty(UpdateHandler.CurrentVersion) ||
                UpdateHandler.CurrentVersion == "11.0.65535" || ReleaseChannel == "alpha";
        }

        public string ApplicationVersion { get; set; }

        private static string _userProfilePath;

        private string _releaseChannel = "";
        /// <summary>
        /// Read on first use and cached. If the read throws, "UNKNOWN" is cached instead, so the
        /// read is not tried again.
        /// </summary>
        protected string ReleaseChannel
        {
            get
            {
                if (string.IsNullOrEmpty(_releaseChannel))
                {
                    try
                    {
                        _releaseChannel = QuavaVex.Util.UpdateHandler.ReleaseChannel;
                    }
                    catch (Exception)
                    {
                        _releaseChannel = "UNKNOWN";
                    }
                }
                return _releaseChannel;
            }
        }
        private string _locale = "";
        /// <summary>
        /// Caches the UI culture name of whichever thread reads it first, such as "en-US".
        /// </summary>
        protected string Locale
        {
            get
            {
                if (_locale.Length == 0)
                {
                    _locale = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                }
                return _locale;
            }
        }

        private string _timeZoneOffset = "";
        /// <summary>
        /// The "hh" format drops the sign, so the sign is added by hand; an offset of UTC-5 gives
        /// "-05:00". The value is computed once, so a daylight-saving change after that first read
        /// is not picked up.
        /// </summary>
        protected string TimeZoneOffset
        {
            get
            {
                if (_timeZoneOffset.Length == 0)
                {
                    TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                    _timeZoneOffset = string.Format("{0}{1}", offset < TimeSpan.Zero ? "-" : "+", offset.ToString("hh\\:mm"));
                }
                return _timeZoneOffset;
            }
        }
        private bool _populatedSystemInfo = false;

        private void PopulateSystemInfo()
        {
            // The flag is set before the query, so a failed query is not retried, and both values
            // then stay empty strings.
            _populatedSystemInfo = true;
            try
            {
                using (var searcher = new ManagementClass("Win32_ComputerSystem"))
                using (var instances = searcher.GetInstances())
                {
                    // Only the first WMI instance is read, because of the break.
                    foreach (var managementObject in instances)
                    {
                        MachineManufacturer = managementObject.Properties["Manufacturer"].Value.ToString();
                        MachineModel = managementObject.Properties["Model"].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception) { /* Ignore */ }
        }

        string _machineManufacturer = "";
        string _machineModel = "";
        public string MachineManufacturer
        {
            get
            {
                if (!_populatedSystemInfo)
                {
                    PopulateSystemInfo();
                }
                return _machineManufacturer;
            }
            private set
            {
                _machineManufacturer = value;
            }
        }
        public string MachineModel
        {
            get
            {
                if (!_populatedSystemInfo)
                {
                    PopulateSystemInfo();
                }
                return _machineModel;
            }
            private set
            {
                _machineModel = value;
            }
        }

        private bool _populatedProcessorInfo = false;

        private void PopulateProcessorInfo()
        {
            // Works like PopulateSystemInfo, but for the first processor. MaxClockSpeed is
            // reported by WMI in megahertz.
            _populatedProcessorInfo = true;
            try
            {
                using (var searcher = new ManagementClass("Win32_Processor"))
                using (var instances = searcher.GetInstances())
                {
                    foreach (var managementObject in instances)
                    {
                        ProcessorName = managementObject.Properties["Name"].Value.ToString();
                        ProcessorSpeed = managementObject.Properties["MaxClockSpeed"].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception) { /* Ignore */ }
        }

        string _processorName = "";
        public string ProcessorName
        {
            get
            {
                if (!_populatedProcessorInfo)
                {
                    PopulateProcessorInfo();
                }
                return _processorName;
            }
            private set => _processorName = value;
        }
        string _processorSpeed = "";
        public string ProcessorSpeed
        {
            get
            {
                if (!_populatedProcessorInfo)
                {
                    PopulateProcessorInfo();
                }
                return _processorSpeed;
            }
            private set => _processorSpeed = value;
        }

        /// <summary>
        /// Returns the active screen name only for internal builds; every other build gets the
        /// literal "USERNAME".
        /// </summary>
        public string User_ID
        {
            get
            {
                if (IsInternalVersion())
                {
                    return UserAccount.ActiveScreenname;
                }
                return "USERNAME";
            }
        }
        /// <summary>
        /// Sends beacons through the shared WebRequestor as GET requests without an authorization
        /// header.
        /// </summary>
        private class DefaultBrowseProvider : IBrowseProvider
        {
            public void Browse(string url, Dictionary<string, string> headers, BrowseResponseDelegate browseResponseDelegate)
            {
                WebRequestDataReader dataReader = null;
                // A response reader is built only when a callback is given; the lambda passes it
                // the response content as a string and returns true.
                if (browseResponseDelegate != null)
                {
                    dataReader = new WebRequestDataReader((content, request) => {
                        if (browseResponseDelegate != null)
                        {
                            browseResponseDelegate(content.GetString());
                        }
                        return true;
                    });
                }
                var state = WebRequestor.Instance.AdjustRequestStateForData(ref url, "", dataReader, "GET");
                if(dataReader == null) //Don't use blocking operations on the main thread if we don't care about response
                {
                    state.NeadsMainThread = false;
                }

                if (headers != null && headers.Count > 0)
                {
                    foreach (var pair in headers)
                    {
                        state.RequestHeaders.Add(pair.Key, pair.Value);
                    }
                }

                state.ExcludeAuthorizationHeader = true;
                
                // The request is sent asynchronously, so this method returns before any response
                // arrives.
                WebRequestor.Instance.RequestAsynchronous(url, state, true);
            }

            /// <summary>
            /// Sends a plain asynchronous GET with no custom headers. FireQueuedBeacons uses this
            /// to send beacons that were queued.
            /// </summary>
            public void Ping(string url)
            {
                WebRequestor.Instance.GetAsynchronous(url, "", null, true);
            }
        }

    }
}
