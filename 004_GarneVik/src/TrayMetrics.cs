/*
 * Sends usage beacons for the tray app as HTTP GET requests. TrackEvent, TrackView and TrackAction
 * each build a small dictionary of type-specific query parameters and pass it, with optional
 * custom parameters, to FireBeacon. FireBeacon adds shared parameters (space id, channel,
 * timestamp, locale, time-zone offset, version and a per-user id), then either sends the URL
 * through the browse provider or queues it when no provider is available. Queued URLs are sent
 * synchronously when the BrowseProvider setter runs. The single instance is reached through
 * Instance, and the locale, time-zone offset, user id and hardware details are each computed on
 * first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;

namespace GarneVik
{
    public class TrayMetrics
    {
        #region Data members
        private static Logger _logger = LogManager.GetLogger("TrayMetrics.cs");

        /// <summary>
        /// Created lazily by Instance on first access and kept for the life of the process.
        /// </summary>
        private static TrayMetrics _instance = null;

        /// <summary>
        /// Assigned once in the static constructor and used as the host of every beacon URL.
        /// </summary>
        private static readonly string _domain;
        /// <summary>
        /// All three beacon types share the same path, which is appended directly after the domain.
        /// </summary>
        private const string _eventPath = "/b";
        private const string _actionPath = "/b";
        private const string _viewPath = "/b";

        /// <summary>
        /// Read from resources once per instance and sent as the st_sec parameter.
        /// </summary>
        private string _channel = Properties.Resources.DataLayerChannel;
        private Random _rnd = new Random();

        private readonly HashSet<string> _supportedCustomParams = new HashSet<string> { "c_str1", "c_str2", "c_str3", "c_int1", "c_int2" };

        private const int _bytesPerMB = 1048576;

        /// <summary>
        /// An empty string means the value has not been computed yet; Locale and TimeZoneOffset
        /// fill these fields on first read.
        /// </summary>
        private string _locale = "";
        private string _timeZoneOffset = "";

        /// <summary>
        /// Holds URLs built while no browse provider exists. FireQueuedBeacons empties it after
        /// sending them.
        /// </summary>
        private List<string> _queuedBeacons;
        private DefaultBrowseProvider _browseProvider;

        private string _machineManufacturer = "";
        private string _machineModel = "";
        private string _processorName = "";
        private string _processorSpeed = "";
        /// <summary>
        /// Each flag is set at the start of its Populate method, so a failed WMI query is not
        /// retried.
        /// </summary>
        private bool _populatedSystemInfo;
        private bool _populatedProcessorInfo;

        private const string _sampledSuffix = "_Sampled";

        /// <summary>
        /// Process-wide cache of the user id; a blank value means AppID has not resolved it yet.
        /// </summary>
        private static String _appID = "";
        #endregion

        #region Properties
        /// <summary>
        /// Resolves the id once. It reads the value from the current user's registry key, creating
        /// the key if it is absent, and falls back to a new GUID when the value is missing or
        /// blank. The result is held in the static field for the rest of the process.
        /// </summary>
        public static string AppID
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_appID))
                {
                    using (var key = Registry.CurrentUser.CreateSubKey("Software\\DesktopGold"))
                    {
                        // The null-conditional guards against a null key, and the default "" makes
                        // a missing value behave like a blank one.
                        var value = key?.GetValue("Metrics.User.Id", "");
                        if (value != null)
                        {
                            _appID = value.ToString();
                        }

                        if (string.IsNullOrWhiteSpace(_appID))
                        {
                            _appID = Guid.NewGuid().ToString();
                        }
                    }
                }
                return _appID;
            }
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static TrayMetrics Instance
        {
            get
            {
                // The object is created on the first read; every later read returns the same
                // object.
                if (_instance == null)
                {
                    _instance = new TrayMetrics();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Used to prevent TrayMetrics instantiation by anyone except the derived class before singleton access.
        /// </summary>
        protected TrayMetrics()
        {
            // set up a default browse provider if one isn't provided
            UseDefaultBrowseProvider = true;

            // Starts empty. FireBeacon appends to it only when BrowseProvider yields null.
            _queuedBeacons = new List<string>();

            // Copied once at construction. FireBeacon throws if it is null or empty, so a version
            // must be available before the first beacon is sent.
            ApplicationVersion = TrayUpdateHandler.CurrentVersion;
        }

        /// <summary>
        /// The constructor sets this to true. When it is false and no provider has been set,
        /// BrowseProvider returns null and beacons are queued.
        /// </summary>
        public bool UseDefaultBrowseProvider { get; set; }

        /// <summary>
        /// The getter creates the default provider lazily when that is allowed. The setter stores
        /// the new provider and immediately flushes the queue, which throws if the getter still
        /// yields null.
        /// </summary>
        private DefaultBrowseProvider BrowseProvider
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
                FireQueuedBeacons();
            }
        }

        /// <summary>
        /// Applies sampling to diagnostic event and calls TrackEvent with a suffixed name
        /// </summary>
        public void TrackDiagnostic(string name, Dictionary<string, string> customParameters = null)
        {
            // sample out 99% of events
            int randomValue = _rnd.Next(1, 101);
            // Next(1, 101) returns 1 to 100 and only 1 passes, so about one call in a hundred is
            // sent, using the name with the sampled suffix.
            int MaxPercentageBucket = 1; // 1%
            if (randomValue <= MaxPercentageBucket) // only send events that fall in lowest 1% - this allows us to reconfigure which events are sampled without a new client release
            {
                TrackEvent(name + _sampledSuffix, customParameters);
            }
        }

        /// <summary>
        /// Prefixes the outcome with "Tray_", so DlBeaconEvents.LaunchApp yields outcm
        /// "Tray_LaunchApp". FireBeacon's Task is not awaited, so the call returns once FireBeacon
        /// reaches its first await or has queued the URL.
        /// </summary>
        public void TrackEvent(string name, Dictionary<string, string> customParameters = null)
        {
            var typeSpecificParameters = new Dictionary<string, string>
            {
                {"outcm", "Tray_" + name},
                {"etrg", "backgroundPost"}
            };
            FireBeacon(_eventPath, typeSpecificParameters, customParameters);
        }

        /// <summary>
        /// Tracks a View event in Beacon.
        /// </summary>
        /// <param name="viewID">The view ID that is changed to.</param>
        /// <param name="customParameters">An optional dictionary of name/value pairs to include in the Beacon URI. The values
        /// in the dictionary will be url-escaped using Uri.EscapeDataString().</param>
        public void TrackView(string viewID, Dictionary<string, string> customParameters)
        {
            var typeSpecificParameters = new Dictionary<string, string>
            {
                {"outcm", "view_" + viewID},
                {"sec", viewID},
                {"etrg", "change"}
            };
            FireBeacon(_viewPath, typeSpecificParameters, customParameters);
        }

        /// <summary>
        /// Tracks an Action event in Beacon.
        /// </summary>
        /// <param name="viewID">The view ID that is changed to.</param>
        /// <param name="elementID">The element ID that is clicked.</param>
        /// <param name="customParameters">An optional dictionary of name/value pairs to include in the Beacon URI. The values
        /// in the dictionary will be url-escaped using Uri.EscapeDataString().</param>
        public void TrackAction(string viewID, string elementID, Dictionary<string, string> customParameters)
        {
            // For view "home" and element "ok", the outcm value is "click_home_ok".
            var typeSpecificParameters = new Dictionary<string, string>
            {
                {"outcm", String.Format("click_{0}_{1}", viewID, elementID)},
                {"sec", viewID},
                {"slk", elementID},
                {"etrg", "click"}
            };
            FireBeacon(_actionPath, typeSpecificParameters, customParameters);
        }

        /// <summary>
        /// Returns whole seconds since the Unix epoch in UTC, truncated, so 90.7 elapsed seconds
        /// give 90.
        /// </summary>
        public static long UnixTimeNow()
        {
            var timeSpan = (DateTime.UtcNow - UnixEpochStart);
            return (long)timeSpan.TotalSeconds;
        }

        /// <summary>
        /// Runs before any static member of the class is first used, so _domain is set before any
        /// beacon URL is built.
        /// </summary>
        static TrayMetrics()
        {
            _domain = "beacon.metrics.example";
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this value is ready
        /// for UnixTimeNow.
        /// </summary>
        public static readonly DateTime UnixEpochStart = DateTime.SpecifyKind(new DateTime(1970, 1, 1), DateTimeKind.Utc);
        /// <summary>
        /// Builds the beacon URL in a fixed order: path, then shared parameters, then type-specific
        /// ones, then custom ones. Values are escaped with Uri.EscapeDataString, while
        /// type-specific keys are appended as they are.
        /// </summary>
        protected async Task FireBeacon(string beaconTypePath, Dictionary<string, string> typeSpecificParameters, Dictionary<string, string> customParameters)
        {
            var sb = new StringBuilder();

            sb.AppendFormat("https://{0}{1}", _domain, beaconTypePath);

            // The space id is looked up in resources by name on every call.
            sb.AppendFormat("?s={0}", Properties.Resources.ResourceManager.GetString("Rapid_SpaceId"));
            sb.AppendFormat("&st_sec={0}", _channel);
            sb.AppendFormat("&_ts={0}", UnixTimeNow());

            sb.AppendFormat("&lang={0}", Uri.EscapeDataString(Locale));
            sb.AppendFormat("&_tzoff={0}", Uri.EscapeDataString(TimeZoneOffset));
            if (String.IsNullOrEmpty(ApplicationVersion))
            {
                // Because the method is async, this exception is stored in the returned Task
                // rather than thrown at the call site.
                throw new Exception("Metrics has empty application version being sent in Beacon!");
            }
            sb.AppendFormat("&ver={0}", Uri.EscapeDataString(ApplicationVersion));
            sb.AppendFormat("&ap_id={0}", Uri.EscapeDataString(AppID));


            // type specific parameters
            if (typeSpecificParameters != null)
            {
                foreach (var param in typeSpecificParameters)
                {
                    sb.AppendFormat("&{0}={1}", param.Key, Uri.EscapeDataString(param.Value));
                }
            }

            if (customParameters != null)
            {
                foreach (KeyValuePair<string, string> param in customParameters)
                {
                    // A key counts as valid only if escaping leaves it unchanged. For example,
                    // "c_str1" passes, while "a b" escapes to "a%20b" and throws.
                    if (param.Key != Uri.EscapeDataString(param.Key))
                    {
                        throw new Exception(String.Format("Metrics custom key '{0}' is not a valid url parameter key", param.Key));
                    }
                    sb.AppendFormat("&{0}={1}", param.Key, Uri.EscapeDataString(param.Value));
                }
            }

            Dictionary<string, string> headers = new Dictionary<string, string> { { "User-Agent", "LANRAVEX/AIM/11.0 AOLBUILD/" + TrayUpdateHandler.CurrentVersion } };

            // BrowseProvider is null only when UseDefaultBrowseProvider is false and no provider
            // has been set. The URL then waits for the setter to flush it.
            if (BrowseProvider == null) // if we don't have a browse provider we can't send beacons yet, queue them
            {
                _queuedBeacons.Add(sb.ToString());
            }
            else
            {
                // The response body is read but not used. A failed request surfaces as a faulted
                // Task.
                await BrowseProvider.GetAsync(sb.ToString());
            }
        }

        /// <summary>
        /// Sends each queued URL synchronously with Get, blocking the caller, then clears the list.
        /// If a request throws, the exception leaves the method before Clear, so the whole list
        /// stays queued.
        /// </summary>
        protected void FireQueuedBeacons()
        {
            if (BrowseProvider == null)
            {
                throw new Exception("Metrics FireQueuedBeacons expects non-empty browseProvider");
            }
            foreach (var beacon in _queuedBeacons)
            {
                BrowseProvider.Get(beacon);
            }
            _queuedBeacons.Clear();
        }

        /// <summary>
        /// True when there is no version, when the version is the development version string, or
        /// when the release channel is alpha.
        /// </summary>
        public bool IsInternalVersion()
        {
            return
                String.IsNullOrEmpty(TrayUpdateHandler.CurrentVersion) ||
                TrayUpdateHandler.CurrentVersion == "11.0." + TrayUpdateHandler.DEV_VERSION ||
                TrayUpdateHandler.ReleaseChannel == "alpha";
        }



        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Caches the current thread's UI culture name, such as "en-US", on first read. If that
        /// name is empty, as for the invariant culture, the cache stays empty and the name is read
        /// again on each call.
        /// </summary>
        protected string Locale
        {
            get
            {
                if (_locale.Length == 0)
                {
                    _locale = Thread.CurrentThread.CurrentUICulture.Name;
                }
                return _locale;
            }
        }

        protected string TimeZoneOffset
        {
            get
            {
                if (_timeZoneOffset.Length == 0)
                {
                    // TimeSpan formatting drops the sign, so it is added by hand: an offset of −5
                    // hours gives "-05:00", and zero gives "+00:00". The offset is computed once,
                    // at the moment of first read, and then reused.
                    TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                    _timeZoneOffset = String.Format("{0}{1}", offset < TimeSpan.Zero ? "-" : "+", offset.ToString(@"hh\:mm"));
                }
                return _timeZoneOffset;
            }
        }

        /// <summary>
        /// Queries WMI for Win32_ComputerSystem and takes the first non-null instance. Any
        /// exception, including one from a null property value, is swallowed, which can leave the
        /// manufacturer set and the model still empty.
        /// </summary>
        private void PopulateSystemInfo()
        {
            _populatedSystemInfo = true;
            // gets machine manufacturer and model
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                foreach (var instance in mc.GetInstances())
                {
                    if (instance != null)
                    {
                        MachineManufacturer = instance.Properties["Manufacturer"].Value.ToString();
                        MachineModel = instance.Properties["Model"].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reading either this property or MachineModel triggers the one WMI query that fills both.
        /// </summary>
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

        /// <summary>
        /// Same pattern as PopulateSystemInfo, applied to Win32_Processor: the name and
        /// MaxClockSpeed come from the first non-null instance.
        /// </summary>
        private void PopulateProcessorInfo()
        {
            _populatedProcessorInfo = true;
            // gets processor name and speed
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                foreach (var instance in mc.GetInstances())
                {
                    if (instance != null)
                    {
                        ProcessorName = instance.Properties["Name"].Value.ToString();
                        ProcessorSpeed = instance.Properties["MaxClockSpeed"].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reading either this property or ProcessorSpeed triggers the single query. ProcessorSpeed
        /// holds the WMI value as a string.
        /// </summary>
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
            private set
            {
                _processorName = value;
            }
        }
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
            private set
            {
                _processorSpeed = value;
            }
        }
        #endregion
        /// <summary>
        /// These member names become event names through ToString in TrackEvent calls, for example
        /// "Tray_UserExited".
        /// </summary>
        public enum DlBeaconEvents
        {
            SysInfoEvent,
            UpdateStartedEvent,
            LaunchApp,
            CreateDesktopShortcut,
            UserExited
        }

        /// <summary>
        /// Performs the HTTP GET for beacons, in an async form used by FireBeacon and a blocking
        /// form used for queued beacons. Both forms set the same user agent, accept gzip and
        /// deflate responses, and return the response body as a string.
        /// </summary>
        private class DefaultBrowseProvider
        {
            public async Task<string> GetAsync(string uri)
            {
                // We may want a better way to get at Platform UA on apps that reference us. For now just hardcode here.
                string useragent = "LANRAVEX/AIM/11.0 AOLBUILD/" + TrayUpdateHandler.CurrentVersion;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.UserAgent = useragent;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // HttpWebRequest throws a WebException here for error status codes, which faults
                // the returned Task.
                var response = await request.GetResponseAsync();
                using (var httpResponse = (HttpWebResponse)response)
                using (var stream = httpResponse.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }

            public string Get(string uri)
            {
                // We may want a better way to get at Platform UA on apps that reference us. For now just hardcode here.
                string useragent = "LANRAVEX/AIM/11.0 AOLBUILD/" + TrayUpdateHandler.CurrentVersion;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.UserAgent = useragent;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Blocks the calling thread until the response arrives; errors reach
                // FireQueuedBeacons as a thrown WebException.
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var stream = httpResponse.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }

        }
    }
}
