using Newtonsoft.Json;
using QuavaVex.Models;

namespace QuavaVex.Jws
{
    /// <summary>
    /// Keeps server-side settings (blocked senders, message filters) as JSON preferences.
    /// </summary>
    public static class SettingsManager
    {
        /// <summary>
        /// Stores value as JSON under ssid, or removes the entry when value is null.
        /// A scope of 0 keeps it with the signed-on user, any other value globally.
        /// </summary>
        public static void WriteSetting(string ssid, object value, int scope)
        {
            bool isGlobal = scope != 0;
            if (value == null)
                PrefCache.Instance.DeletePref(ssid, isGlobal);
            else
                PrefCache.Instance.SetPref(ssid, JsonConvert.SerializeObject(value), isGlobal);
        }
    }
}
