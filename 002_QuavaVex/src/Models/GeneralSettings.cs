/*
 * Lazily created singleton that exposes general preferences as bindable properties, each backed by
 * a DatabasePref with its own stored key and default. Each DatabasePref is given the list for its
 * GeneralPrefCategory. Reset walks one list to restore that category to defaults and raise change
 * notifications. Custom sounds are stored as JSON strings and turned back into SoundInfo objects
 * when read. The instance listens for active-user changes and keeps a copy of the custom goodbye
 * sound from just before sign-out. CustomGoodbye falls back to that copy when the stored value
 * yields no sound.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models.Sounds;
using QuavaVex.Properties;
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuavaVex.Models
{
    public class GeneralSettings : BindableBase
    {
        /// <summary>
        /// Values index _generalPrefs in this order. count equals the number of real categories (3)
        /// and has no list, so it must not be passed to Reset.
        /// </summary>
        public enum GeneralPrefCategory
        {
            main,
            startup,
            sounds,
            
            count
        }

        /// <summary>
        /// Created on the first read of Instance, without locking.
        /// </summary>
        private static GeneralSettings _instance;
        /// <summary>
        /// Snapshot of CustomGoodbye taken when sign-out begins. It is cleared when a user signs in
        /// with a token, and CustomGoodbye falls back to it.
        /// </summary>
        private SoundInfo _cachedGoodbye;

        public static GeneralSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GeneralSettings();
                }

                return _instance;
            }
        }

        /// <summary>
        /// One list per category, in enum order: main, startup, sounds. Each DatabasePref
        /// constructor in the constructor below is given the list for its category, which Reset
        /// later walks.
        /// </summary>
        private List<ResetablePref>[] _generalPrefs = new List<ResetablePref>[]
        {
            new List<ResetablePref>(),
            new List<ResetablePref>(),
            new List<ResetablePref>(),
        };

        private GeneralSettings()
        {
            // Subscribes to a static event, so the singleton follows every active-user change for
            // the rest of the run.
            UserAccount.ActiveUserChanged += UserAccount_ActiveUserChanged;
            this._ConfirmDownload = new DatabasePref<bool>("GeneralPref.ConfirmDownload", true, _generalPrefs[(int)GeneralPrefCategory.main]);
            this._disableHardwareAcceleration = new DatabasePref<bool>("BrowserPref.DisableHardwareAcceleration", false, _generalPrefs[(int)GeneralPrefCategory.main]);
            this._PlayWelcome = new DatabasePref<bool>("GeneralPref.SoundsPlayWelcome", true, _generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._PlayYGM = new DatabasePref<bool>("GeneralPref.SoundsPlayYGM", true,_generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._PlayGoodbye = new DatabasePref<bool>("GeneralPref.SoundsPlayGoodbye", true, _generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._PlaySoundOnNewMail = new DatabasePref<bool>("MailPref.PlaySoundOnReceive", true, _generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._soundsCustomWelcome = new DatabasePref<string>("GeneralPref.SoundsWelcome", "", _generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._soundsCustomYGM = new DatabasePref<string>("GeneralPref.SoundsYGM", "", _generalPrefs[(int)GeneralPrefCategory.sounds]);
            this._soundsCustomGoodbye = new DatabasePref<string>("GeneralPref.SoundsGoodbye", "", _generalPrefs[(int)GeneralPrefCategory.sounds]);        
            // The default is true only when the resource text is exactly "true". Ordinal == makes
            // "True" give false.
            this._SearchWindow = new DatabasePref<bool>("GeneralPref.ShowSearchWindow", Resources.GeneralSettingsWindoidDefaultOn == "true", _generalPrefs[(int)GeneralPrefCategory.main]);
            this._runLANRAVEXOnBoot = new DatabasePref<bool>("GeneralPref.RunLANRAVEXOnBoot", false, _generalPrefs[(int)GeneralPrefCategory.startup]);
           this._openMailboxOnStartup = new DatabasePref<bool>("GeneralPref.OpenMailboxOnStartup", false, _generalPrefs[(int)GeneralPrefCategory.startup]);
            this._openUrlOnStartup = new DatabasePref<bool>("GeneralPref.OpenUrlOnStartup", false, _generalPrefs[(int)GeneralPrefCategory.startup]);
            this._urlToOpenOnStartup = new DatabasePref<string>("GeneralPref.UrlToOpenOnStartup", "", _generalPrefs[(int)GeneralPrefCategory.startup]);           
        }

        void UserAccount_ActiveUserChanged(object sender, UserAccount.ActiveUserChangedEventArgs e)
        {
            // At the preSignedOut stage the departing user's goodbye sound is copied, so it can
            // still be found afterwards. A later sign-in with a token drops the copy, so that
            // user's own setting applies.
            if (e.Change == UserAccount.UserChange.preSignedOut)
            {
                _cachedGoodbye = CustomGoodbye;
            }
            else if (e.Change == UserAccount.UserChange.signedInHasToken)
            {
                _cachedGoodbye = null;
            }
        }
        
        private DatabasePref<bool> _SearchWindow;

        public bool SearchWindow
        {
            get
            {
                return _SearchWindow.Get();
            }
            set
            {
                _SearchWindow.Set(value);
                // Listeners get the name returned by GetSubKey, not a lambda-derived property
                // name. Bindings only refresh if that name matches the property.
                OnPropertyChanged(_SearchWindow.GetSubKey());
            }
        }

        /// <summary>
        /// Returns the full stored key, for callers that need to address the pref directly rather
        /// than through this property.
        /// </summary>
        public string SearchWindowKey()
        {
            return _SearchWindow.GetKey();
        }
        
        private DatabasePref<bool> _ConfirmDownload;

        public bool ConfirmDownload
        {
            get
            {
                return _ConfirmDownload.Get();
            }
            set
            {
                _ConfirmDownload.Set(value);
                OnPropertyChanged(_ConfirmDownload.GetSubKey());
            }
        }

        private DatabasePref<bool> _disableHardwareAcceleration;

        public bool DisableCYVINIXHardwareAcceleration
        {
            get
            {
                // True if either the PrefCache entry or the database pref is set. For example, a
                // cache value of true with a database value of false still gives true.
                return PrefCache.Instance.GetPref("Pref.DisableHardwareAcceleration", false) || _disableHardwareAcceleration.Get();
            }
            set
            {
                _disableHardwareAcceleration.Set(value);
                // Turning it off also deletes the PrefCache entry; otherwise the getter would keep
                // returning true from the cache. Turning it on leaves PrefCache unchanged.
                if (!value) PrefCache.Instance.DeletePref("Pref.DisableHardwareAcceleration");
                OnPropertyChanged(()=> DisableCYVINIXHardwareAcceleration);
            }
        }

        private DatabasePref<bool> _runLANRAVEXOnBoot;

        public bool RunLANRAVEXOnBoot
        {
            get
            {
                return _runLANRAVEXOnBoot.Get();
            }
            set
            {
                _runLANRAVEXOnBoot.Set(value);
                OnPropertyChanged(_runLANRAVEXOnBoot.GetSubKey());
            }
        }

        private DatabasePref<bool> _openMailboxOnStartup;

        public bool OpenMailboxOnStartup
        {
            get
            {
                return _openMailboxOnStartup.Get();
            }
            set
            {
                _openMailboxOnStartup.Set(value);
                OnPropertyChanged(_openMailboxOnStartup.GetSubKey());
            }
        }

        public string OpenMailboxOnStartupKey()
        {
            return _openMailboxOnStartup.GetKey();
        }

        private DatabasePref<bool> _openUrlOnStartup;
        public bool OpenUrlOnStartup
        {
            get
            {
                return _openUrlOnStartup.Get();
            }
            set
            {
                _openUrlOnStartup.Set(value);
                OnPropertyChanged(_openUrlOnStartup.GetSubKey());
            }
        }
        
        private DatabasePref<string> _urlToOpenOnStartup;
        public string UrlToOpenOnStartup
        {
            get
            {
                return _urlToOpenOnStartup.Get();
            }
            set
            {
                _urlToOpenOnStartup.Set(value);
                OnPropertyChanged(_urlToOpenOnStartup.GetSubKey());
            }
        }
        
        /// <summary>
        /// Returns the key of the on/off pref, not of the stored URL.
        /// </summary>
        public string OpenUrlOnStartupKey()
        {
            return _openUrlOnStartup.GetKey();
        }
        
        private DatabasePref<bool> _PlayYGM;

        /// <summary>
        /// Play/Mute the "You Got Mail" Sounds
        /// </summary>
        public bool PlayYGM
        {
            get
            {
                return _PlayYGM.Get();
            }
            set
            {
                _PlayYGM.Set(value);
                OnPropertyChanged(()=> PlayYGM);
            }
        }

        private DatabasePref<bool> _PlayGoodbye;

        /// <summary>
        /// Play/Mute the "Goodbye" Sounds
        /// </summary>
        public bool PlayGoodbye
        {
            get
            {
                return _PlayGoodbye.Get();
            }
            set
            {
                _PlayGoodbye.Set(value);
                OnPropertyChanged(() => PlayGoodbye);
            }
        }

        private DatabasePref<bool> _PlaySoundOnNewMail;
        /// <summary>
        /// Play/Mute the "You have new Mail"Sound
        /// </summary>
        public bool PlaySoundOnNewMail
        {
            get
            {
                return _PlaySoundOnNewMail.Get();
            }
            set
            {
                _PlaySoundOnNewMail.Set(value);
                OnPropertyChanged(() => PlaySoundOnNewMail);
            }
        }

        private DatabasePref<bool> _PlayWelcome;
        /// <summary>
        /// Play/Mute the "Welcome" Sounds
        /// </summary>
        public bool PlayWelcome
        {
            get
            {
                return _PlayWelcome.Get();
            }
            set
            {
                _PlayWelcome.Set(value);
                OnPropertyChanged(() => PlayWelcome);
            }
        }

        private DatabasePref<string> _soundsCustomWelcome;

        /// <summary>
        /// Stores the "Welcome" Sound
        /// </summary>
        public SoundInfo CustomWelcome
        {
            get
            {
                // The default and a cleared sound are both stored as an empty string, which is not
                // null. It goes on to FromJson, so the result for empty text depends on FromJson.
                string res = _soundsCustomWelcome.Get();
                if (res == null)
                    return null;
                return res.FromJson<SoundInfo>();
            }
            set
            {
                string valueAsJson = string.Empty;
                // A null sound is stored as an empty string, the same text as the default.
                valueAsJson = value != null ? value.ToJson() : null;

                _soundsCustomWelcome.Set(valueAsJson ?? string.Empty);
                OnPropertyChanged(() => CustomWelcome);
            }
        }

        private DatabasePref<string> _soundsCustomYGM;

        /// <summary>
        /// Stores the "You Got Mail" Sound
        /// </summary>
        public SoundInfo CustomYGM
        {
            get
            {
                string res = _soundsCustomYGM.Get();
                if (res == null)
                {
                    return null;
                }
                return res.FromJson<SoundInfo>();
            }
            set
            {
                string valueAsJson = string.Empty;
                valueAsJson = value != null ? value.ToJson() : null;
                _soundsCustomYGM.Set(valueAsJson ?? string.Empty);
                OnPropertyChanged(() => CustomYGM);
            }
        }

        private DatabasePref<string> _soundsCustomGoodbye;

        /// <summary>
        /// Stores the "Goodbye Sound" Sound
        /// </summary>
        public SoundInfo CustomGoodbye
        {
            get
            {
                string res = _soundsCustomGoodbye.Get();
                // The null-conditional skips FromJson only for a null string. Any result that is
                // not a SoundInfo falls back to the sign-out snapshot, so a goodbye sound can
                // still be found after sign-out.
                SoundInfo soundInfo = res?.FromJson<SoundInfo>();
                if (null == soundInfo)
                {
                    soundInfo = _cachedGoodbye;
                }
                return soundInfo;
            }

            set
            {
                string valueAsJson = string.Empty;
                valueAsJson = value != null ? value.ToJson() : null;
                // Clearing the sound stores an empty string. The getter can still return the
                // cached snapshot until the next signed-in-with-token change.
                _soundsCustomGoodbye.Set(valueAsJson ?? string.Empty);
                OnPropertyChanged(() => CustomGoodbye);
            }
        }
                        
        public void Reset(GeneralPrefCategory category)
        {
            // Resets each pref registered for the category and raises a change under its sub-key.
            // category must be main, startup or sounds.
            List<ResetablePref> geners = _generalPrefs[(int)category];
            foreach (ResetablePref pref in geners)
            {
                pref.Reset();
                OnPropertyChanged(pref.GetSubKey());
            }
        }

        /// <summary>
        /// Uses the property setters, so each flag is stored and notified. Custom sound choices are
        /// left as they are, and EnableAllSounds(false) mutes all four.
        /// </summary>
        public void EnableAllSounds(bool enable = true)
        {
            PlayWelcome = enable;
            PlaySoundOnNewMail = enable;
            PlayGoodbye = enable;
            PlayYGM = enable;
        }
    }
}
