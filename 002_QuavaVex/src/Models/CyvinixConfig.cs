/*
 * Holds percentage-based release settings and a downloaded JSON object of further settings, and
 * serves them through a lazily created singleton. Init registers a fixed set of named percentage
 * objects, whose starting values come from stored prefs or built-in defaults, and then starts an
 * asynchronous download of the JSON. When the download finishes, values under "config" and then
 * under the current cobrand's override replace the registered percentages and are written back to
 * prefs. Readers pick the alpha, beta or GM value according to UpdateHandler.ReleaseChannel,
 * either as a raw number or as an on/off answer from an AbTest.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace QuavaVex.Models
{


    public class CyvinixConfig
    {
        // CYVINIX configuration variables are loaded into this dictionary
        // so that they can be accessed quickly.

        public long GetGmPercent(string name, long defaultVal = 0)
        {
            // Returns defaultVal when name was never registered in Init. Registered names return
            // their current GM value, which already includes any stored or downloaded override.
            long val = defaultVal;
            CyvinixReleasePercentageConfigObject property;

            if (releaseConfigObjects.TryGetValue(name, out property))
            {
                var releaseVal = property?.GMPercentage;

                if (null != releaseVal)
                    val = (long)releaseVal;
            }

            return val;
        }

        public long GetBetaPercent(string name, long defaultVal = 0)
        {
            // Same lookup as GetGmPercent, but reads the beta value.
            long val = defaultVal;
            CyvinixReleasePercentageConfigObject property;

            if (releaseConfigObjects.TryGetValue(name, out property))
            {
                var releaseVal = property?.BetaPercentage;

                if (null != releaseVal)
                    val = (long)releaseVal;
            }

            return val;
        }

        public long GetAlphaPercent(string name, long defaultVal = 100L)
        {
            // Unlike the GM and beta readers, this one defaults to 100 for a name that was never
            // registered.
            long val = defaultVal;
            CyvinixReleasePercentageConfigObject property;

            if (releaseConfigObjects.TryGetValue(name, out property))
            {
                var releaseVal = property?.AlphaPercentage;

                if (null != releaseVal)
                    val = (long)releaseVal;
            }

            return val;
        }

        /// <summary>
        /// Returns the registered object, or for an unknown name builds a new one that is not added
        /// to the dictionary. Building it still reads that name's prefs and, when they are missing,
        /// writes the defaults through the constructor. The passed defaults therefore only matter
        /// for unregistered names.
        /// </summary>
        private CyvinixReleasePercentageConfigObject GetPercentageConfig
            (string name, int alphaDefaultVal, int betaDefaultVal, int gmDefaultVal)
        {
            CyvinixReleasePercentageConfigObject property = null;
            if (!releaseConfigObjects.TryGetValue(name, out property))
            {
                property = new CyvinixReleasePercentageConfigObject(name, alphaDefaultVal, betaDefaultVal, gmDefaultVal);
            }
            return property;
        }

        private CyvinixReleasePercentageConfigObject GetPercentageConfig(string name, int defaultVal = 0)
        {
            return GetPercentageConfig(name, defaultVal, defaultVal, defaultVal);
        }

        /// <summary>
        /// Channel "alpha" uses the alpha value, "beta" uses the beta value, and any other channel,
        /// including null, uses the GM value.
        /// </summary>
        public bool IsConfigOn(string testName, bool isRegisteryPref = false)
        {
            CyvinixReleasePercentageConfigObject property = GetPercentageConfig(testName);
            long testPercentage = property.GMPercentage;
            switch (UpdateHandler.ReleaseChannel)
            {
                case "alpha":
                    testPercentage = property.AlphaPercentage;
                    break;

                case "beta":
                    testPercentage = property.BetaPercentage;
                    break;
            }
            // The AbTest gets a single case "true" at testPercentage and a primary value "false",
            // and the string it returns is parsed with bool.Parse. UseRegistryPref and
            // InstallWideTest are always set opposite to each other from isRegisteryPref.
            AbTest t = new AbTest(testName)
            {
                DefaultPrimaryValue = "false",
                UseRegistryPref = isRegisteryPref,
                InstallWideTest = !isRegisteryPref,
            };
            t.AddTestCase(testPercentage, "true");
            return bool.Parse(t.GetValue());
        }

        /// <summary>
        /// Gets the configured percentage of the named test for the current release channel
        /// </summary>
        /// <param name="testName">name of the test</param>
        /// <param name="alphaDefaultVal">default value for the alpha channel</param>
        /// <param name="betaDefaultVal">default value for the beta channel</param>
        /// <param name="gmDefaultVal">default value for the GM channel</param>
        /// <returns>Returns value for percent for test</returns>
        public int GetConfigValue(string testName, int alphaDefaultVal = 0, int betaDefaultVal = 0, int gmDefaultVal = 0)
        {
            // Example: for the registered "daysBetweenDbOpt" with nothing stored or downloaded,
            // the beta channel returns 30 and the GM channel returns 60, whatever defaults the
            // caller passes.
            CyvinixReleasePercentageConfigObject property = GetPercentageConfig(testName, alphaDefaultVal, betaDefaultVal, gmDefaultVal);
            long val = property?.GMPercentage ?? gmDefaultVal;

            switch (UpdateHandler.ReleaseChannel)
            {
                case "alpha":
                    val = property?.AlphaPercentage ?? alphaDefaultVal;
                    break;
                case "beta":
                    val = property?.BetaPercentage ?? betaDefaultVal;
                    break;
            }

            // Values accepted by the percentage setters lie within 0–100, so the narrowing cast
            // keeps them intact.
            return (int)val;
        }

        /// <summary>
        /// Gets the metric value associated with the specified name.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="name">The metric name.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>Returns the metric value associated with the specified name.</returns>
        public T GetConfigObject<T>(string name, T defaultValue)
        {
            // Any failure yields defaultValue. That covers a null _jsonObj before the download
            // completes, a name found in neither place (ToObject on a null token throws), and a
            // value that cannot convert to T.
            T retVal;
            // The override path is cobrandOverrides.<cobrand>.<name>, e.g.
            // cobrandOverrides.en-us.someSetting when no cobrand is set and the UI culture is
            // en-US.
            try
            {
                // See if there's an applicable override value for this cobrand
                JToken val = _jsonObj.SelectToken(string.Format("cobrandOverrides.{0}.{1}", GetCobrand(), name));
                if (null == val)
                {
                    // No override value so look for the config object value
                    val = _jsonObj.GetValue(name);
                }
                retVal = val.ToObject<T>();
            }
            catch (Exception)
            {
                retVal = defaultValue;
            }
            return retVal;
        }

        public void DownloadComplete(object sender, DownloadDataCompletedEventArgs e)
        {
            // After Destroy, or once the singleton has been replaced, a late callback from an
            // earlier download leaves the current state alone.
            if (this != _instance)
            {
                // Noone cares anymore since this instance has been cleaned up
                return;
            }
            byte[] data = e.Result;

            // A null or empty result keeps the previously loaded JSON and percentages.
            if ((null != data) && (0 < data.Length))
            {
                string result = System.Text.Encoding.Default.GetString(data);
                // The cast requires the downloaded document's top level to be a JSON object.
                _jsonObj = (JObject)JsonConvert.DeserializeObject(result, ExtensionMethods.ExtensionMethods.CurrentJsonSettings());
                // Root values are applied first and cobrand overrides second, so for the same
                // setting the cobrand value wins.
                PreloadReleaseConfigObjects(_jsonObj);

                // If there's an override for this cobrand use those values instead
                var cobrand = _jsonObj?.SelectToken(string.Format("cobrandOverrides.{0}", GetCobrand()));
                if (null != cobrand)
                {
                    PreloadReleaseConfigObjects(cobrand);
                }
            }
        }

        private string GetCobrand()
        {
            // When UpdateHandler.Cobrand is null or empty, falls back to the lower-cased UI
            // culture name, e.g. "en-US" becomes "en-us".
            string cobrand = UpdateHandler.Cobrand;
            if (string.IsNullOrEmpty(cobrand))
            {
                cobrand = Thread.CurrentThread.CurrentUICulture.Name.ToLower();
            }
            return cobrand;
        }

        /// <summary>
        /// Reads only names already in releaseConfigObjects, so JSON keys that were never
        /// registered are ignored. Each of config.&lt;name&gt;.alphaPercent, betaPercent and
        /// gmPercent is optional, and a missing one leaves the current value. The paths are
        /// relative to token, so a cobrand override needs its own "config" object, e.g.
        /// cobrandOverrides.en-us.config.jwsConfig.gmPercent.
        /// </summary>
        private void PreloadReleaseConfigObjects(JToken token)
        {
            foreach (var item in releaseConfigObjects)
            {
                var val = (int?)token.SelectToken("config." + item.Key + ".alphaPercent");
                if (null != val)
                {
                    // Goes through the setter, so a value outside 0–100 or equal to the current
                    // one is dropped, and an accepted one is also saved to prefs. Example:
                    // betaPercent 25 for jwsConfig sets BetaPercentage to 25 and stores
                    // jwsConfig.betaPercent.
                    item.Value.AlphaPercentage = (long)val;
                }

                val = (int?)token.SelectToken("config." + item.Key + ".betaPercent");
                if (null != val)
                {
                    item.Value.BetaPercentage = (long)val;
                }

                val = (int?)token.SelectToken("config." + item.Key + ".gmPercent");
                if (null != val)
                {
                    item.Value.GMPercentage = (long)val;
                }
            }
        }

        private void DownloadJwsSettings()
        {
            // The download address comes from the TestConfig.CyvinixConfigUrl pref, with a
            // built-in address as the fallback.
            WebClientOneShotDownload jwsSettings = new WebClientOneShotDownload(
                PrefCache.Instance.GetPref("TestConfig.CyvinixConfigUrl", "https://cdn.desktop.example/updates/CyvinixConfig.JSON", true));
            jwsSettings.SafeDownloadDataAsync(DownloadComplete);
        }

        public static CyvinixConfig Init()
        {
            // Creates and registers only once; later calls return the existing instance until
            // Destroy clears it.
            if (null == _instance)
            {
                _instance = new CyvinixConfig();

                // Setup some main configuration settings from CYVINIX
                CyvinixReleasePercentageConfigObject jwsConfigObject
                    = new CyvinixReleasePercentageConfigObject("jwsConfig", 100, 0, 0);

                CyvinixReleasePercentageConfigObject alvavikConfigObject
                    = new CyvinixReleasePercentageConfigObject("alvavikConfig", 0, 0, 0);

                // Defaults are given as alpha, beta, GM; e.g. daysBetweenDbOpt starts at 1, 30 and
                // 60. All names are registered before the download starts, because only registered
                // names are filled in from the JSON.
                _instance.releaseConfigObjects.Add("jwsConfig", jwsConfigObject);
                _instance.releaseConfigObjects.Add("alvavikConfig", alvavikConfigObject);
                _instance.releaseConfigObjects.Add("allowDisableDbRepair",
                    new CyvinixReleasePercentageConfigObject("allowDisableDbRepair", 0, 0, 0));
                _instance.releaseConfigObjects.Add("daysBetweenDbOpt",
                    new CyvinixReleasePercentageConfigObject("daysBetweenDbOpt", 1, 30, 60));
                _instance.DownloadJwsSettings();
            }
            return _instance;
        }

        /// <summary>
        /// Every read goes through Init, so the first access anywhere creates the instance and
        /// starts the download.
        /// </summary>
        public static CyvinixConfig Instance
        {
            get { return Init(); }
        }

        /// <summary>
        /// Only drops the static reference. The next Instance access builds a new object and
        /// downloads again, and callbacks for the old object are ignored.
        /// </summary>
        public static void Destroy()
        {
            if (null != _instance)
            {
                _instance = null;
            }
        }

        private static Logger _logger = LogManager.GetLogger("CyvinixConfig");
        /// <summary>
        /// Null until a download succeeds; until then GetConfigObject returns the caller's default.
        /// </summary>
        private JObject _jsonObj;
        private static CyvinixConfig _instance;

        // This is where all of the CYVINIX configuration values are stored
        private Dictionary<string, CyvinixReleasePercentageConfigObject> releaseConfigObjects
            = new Dictionary<string, CyvinixReleasePercentageConfigObject>();

        // Definition for a configuration object that has ALPHA, BETA, and GM percentage values
        private class CyvinixReleasePercentageConfigObject
        {
            /// <summary>
            /// Prefix of the three pref keys, e.g. jwsConfig.alphaPercent.
            /// </summary>
            private string Name { get; set; }
            private long _alphaPercentage = 0;
            private long _betaPercentage = 0;
            private long _gmPercentage = 0;

            /// <summary>
            /// Each percentage starts from its stored pref, with -1 meaning nothing is stored. A
            /// missing value takes the default through the setter, which also saves it, so the next
            /// construction reads it back from prefs. A default outside 0–100 is refused by the
            /// setter, and the field keeps -1.
            /// </summary>
            public CyvinixReleasePercentageConfigObject(string inputName, int alpha = 100, int beta = 0, int gm = 0)
            {
                Name = inputName;
                _alphaPercentage = PrefCache.Instance.GetPref(Name + ".alphaPercent", -1L, true);
                _betaPercentage = PrefCache.Instance.GetPref(Name + ".betaPercent", -1L, true);
                _gmPercentage = PrefCache.Instance.GetPref(Name + ".gmPercent", -1L, true);

                // Set to defaults if values weren't loaded
                if (0 > _alphaPercentage)
                {
                    AlphaPercentage = alpha;
                }

                if (0 > _betaPercentage)
                {
                    BetaPercentage = beta;
                }

                if (0 > _gmPercentage)
                {
                    GMPercentage = gm;
                }
            }

            public long AlphaPercentage
            {
                get
                {
                    return _alphaPercentage;
                }

                set
                {
                    // Don't change if it's the same or out of range.
                    if (value == _alphaPercentage
                        || (0 > value || 100 < value))
                    {
                        return;
                    }
                    _alphaPercentage = value;
                    // Every accepted change is persisted, so any later construction for this name
                    // starts from it; the beta and GM setters below follow the same rule.
                    PrefCache.Instance.SetPref(Name + ".alphaPercent", value, true);
                }
            }

            public long BetaPercentage
            {
                get
                {
                    return _betaPercentage;
                }

                set
                {
                    // Don't change if it's the same or out of range.
                    if (value == _betaPercentage
                        || (0 > value || 100 < value))
                    {
                        return;
                    }
                    _betaPercentage = value;
                    PrefCache.Instance.SetPref(Name + ".betaPercent", value, true);
                }
            }

            public long GMPercentage
            {
                get
                {
                    return _gmPercentage;
                }

                set
                {
                    // Don't change if it's the same or out of range.
                    if (value == _gmPercentage
                        || (0 > value || 100 < value))
                    {
                        return;
                    }
                    _gmPercentage = value;
                    PrefCache.Instance.SetPref(Name + ".gmPercent", value, true);
                }
            }
        }


    }
}
