/*
 * Keeps the premium security switches in one shared instance that is created on first use. Each of
 * its three boolean settings is a DatabasePref<bool> with a default of true. Each pref is
 * constructed with the main category list from _premiumSecurityPrefs, and Reset walks that list to
 * restore defaults and raise change notifications. A pref therefore takes part in Reset only
 * through the list it was given. Property setters write through to their pref and then notify
 * bindings through Prism's BindableBase.
 */
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace QuavaVex.Models
{
    public class PremiumSecuritySettings : BindableBase
    {
        #region Singleton Implementation

        private static PremiumSecuritySettings _instance;
        /// <summary>
        /// Built on the first read and reused afterwards; the constructor is private, so this
        /// getter is the only way to obtain an instance.
        /// </summary>
        public static PremiumSecuritySettings Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new PremiumSecuritySettings();

                return _instance;
            }
        }
        public enum PremiumSecurityPrefCategory
        {
            main,

            /// <summary>
            /// Number of categories.
            /// </summary>
            count
        }

        #endregion
        /// <summary>
        /// The array length comes from count, and C# requires the initializer to supply exactly
        /// that many lists. A new category therefore needs both an enum member placed before count
        /// and a list here. As a field initializer it runs before the constructor body, so the
        /// lists already exist when the prefs receive them.
        /// </summary>
        private List<ResetablePref>[] _premiumSecurityPrefs = new List<ResetablePref>[(int)PremiumSecurityPrefCategory.count]
        {
            new List<ResetablePref>()
        };

        private DatabasePref<bool> _showAntiKeylogWindow;
        private PremiumSecuritySettings()
        {
            _showAntiKeylogWindow = new DatabasePref<bool>("PremiumSecurityPref.ShowAntiKeylogWindow", true, _premiumSecurityPrefs[(int)PremiumSecurityPrefCategory.main]);
            _protectFromScreenCapture = new DatabasePref<bool>("PremiumSecurityPref.ProtectFromScreenCapture", true, _premiumSecurityPrefs[(int)PremiumSecurityPrefCategory.main]);
            _protectFromPhishing = new DatabasePref<bool>("PremiumSecurityPref.ProtectFromPhishing", true, _premiumSecurityPrefs[(int)PremiumSecurityPrefCategory.main]);
        }

        /// <summary>
        /// Enables or disables the anti-keylog UI.
        /// </summary>
        public bool ShowAntiKeylogWindow
        {
            get { return _showAntiKeylogWindow.Get(); }
            // The value is stored before the notification so that handlers reading the getter see
            // the new value.
            set { _showAntiKeylogWindow.Set(value); OnPropertyChanged(() => ShowAntiKeylogWindow); }
        }

        private DatabasePref<bool> _protectFromScreenCapture;
        /// <summary>
        /// Enables or disables screen capture protection.
        /// </summary>
        public bool ProtectFromScreenCapture
        {
            get { return _protectFromScreenCapture.Get(); }
            set { _protectFromScreenCapture.Set(value); OnPropertyChanged(() => ProtectFromScreenCapture); }
        }

        /// <summary>
        /// Whether the EntryProtect product is enabled via configuration.
        /// </summary>
        public bool EntryProtectFeatureEnabled
        {
            // Both conditions must hold; IsSupportedEntryProtectConfig returns true, so the result
            // follows the Feature.EnableEntryProtect preference alone.
            get => PrefCache.Instance.GetPref($"Feature.EnableEntryProtect", true, true) && IsSupportedEntryProtectConfig();
        }

        /// <summary>
        /// Enables or disables protect-from-phishing services.
        /// </summary>
        private DatabasePref<bool> _protectFromPhishing;
        public bool ProtectFromPhishing
        {
            get { return _protectFromPhishing.Get(); }
            set { _protectFromPhishing.Set(value); OnPropertyChanged(() => ProtectFromPhishing); }
        }

        /// <summary>
        /// Resets all preferences back to their default values for the given category.
        /// </summary>
        /// <param name="category"></param>
        public void Reset(PremiumSecurityPrefCategory category)
        {
            // Iterates only the prefs registered in the chosen category's list; an empty list
            // resets nothing and raises no notifications.
            foreach (var pref in _premiumSecurityPrefs[(int)category])
            {
                pref.Reset();
                // The notification uses the name GetSubKey returns, so a bound property refreshes
                // only when that name matches the property's name.
                OnPropertyChanged(pref.GetSubKey());
            }
        }

        private bool IsSupportedEntryProtectConfig()
        {
            return true;
        }
    }
}
