/*
 * Decides whether an ad panel is shown and which URL it loads. Init reads a per-name AdConfig and
 * builds an AdDisplayStrategy, seeded from a stored preference, and an AdRefresher, then computes
 * ShowAd. Later signals, namely a 30-second activity check and view focus changes, go to both
 * helpers before the display state is recomputed. Setting ShowAd also notifies both helpers, and
 * the refresher's RefreshAd event produces a fresh AdUrl. Destroy stops the timer and drops both
 * helpers, sending the strategy a final not-displayed trigger.
 */
using System;
using Microsoft.Practices.Prism.Mvvm;
using QuavaVex.Models;
using QuavaVex.Util;
using System.Windows;

namespace QuavaVex.ViewModels
{
    public class AdViewModel : BindableBase, IAdViewEventHandler
    {
        /// <summary>
        /// Used as the default config when Init gets none; int.MaxValue minutes still fits a
        /// TimeSpan, since about 2.1 billion minutes times 60 is roughly 1.3e11 seconds.
        /// </summary>
        public static AdConfig FULLTIME_DISPLAY_CONFIG { get; private set; } = new AdConfig()
        {
            displayPercentage = 100,
            maxDisplayMinutes = int.MaxValue,
        };

        public static AdConfig NO_DISPLAY_CONFIG { get; private set; } = new AdConfig() { };

        private static NLog.Logger _logger = NLog.LogManager.GetLogger("AdViewModel");

        private AdDisplayStrategy _adDisplayStrategy;
        private AdRefresher _adRefresher;

        private System.Timers.Timer _adDisplayIdleTimer;


        private string _name;
        private string _context;
        private string _displaysPrefName;
        private AdConfig _defaultAdConfig;
        private string _configName;
        private string _baseAdUrl;

        /// <summary>
        /// For a name "Main", this yields the preference key "Ad.Main.Displays" and CONFIG_FORMAT
        /// yields the config name "MainAdConfig".
        /// </summary>
        private const string DISPLAYS_PREFNAME_FORMAT = "Ad.{0}.Displays";
        private const string CONFIG_FORMAT = "{0}AdConfig";

        private bool _showAd;

        System.Random randomGenerator = new System.Random();
        private string _adUrl = "";

        public AdViewModel()
        {
            // Started in the constructor, before Init runs, so ticks can arrive while both helpers
            // are still null; the handlers use null-conditional calls for that reason.
            _adDisplayIdleTimer = new System.Timers.Timer()
            {
                AutoReset = true,
                Interval = 30000
            };
            _adDisplayIdleTimer.Elapsed += _adDisplayIdleTimer_Elapsed;
            _adDisplayIdleTimer.Start();
        }

        public AdViewModel(string name, string context, string baseUrl, AdConfig defaultConfig = null) : this()
        {
            Init(name, context, baseUrl, defaultConfig);
        }

        public void Init(string name, string context, string baseUrl, AdConfig defaultConfig = null)
        {
            _logger.Debug("AdViewModel::Init");
            _baseAdUrl = baseUrl;

            _context = context;
            // Throws on a null or whitespace name before any existing helper is replaced.
            _name = string.IsNullOrWhiteSpace(name) ? throw new Exception("Ad name must not be empty") : name;
            _displaysPrefName = string.Format(DISPLAYS_PREFNAME_FORMAT, _name);
            _configName = string.Format(CONFIG_FORMAT, _name);
            _defaultAdConfig = defaultConfig ?? FULLTIME_DISPLAY_CONFIG;

            // Tearing down without saving lets Init be called again on the same instance without
            // leaving old event handlers attached.
            DestroyAdRefresher();
            DestroyAdDisplayStrategy();

            var config = CyvinixConfig.Instance.GetConfigObject<AdConfig>(_configName, _defaultAdConfig);
            // Disabled only when a contexts list exists and lacks this context; a null list makes
            // the comparison null == false, which is false, so the ad stays allowed.
            ForceDisabled = config.contexts?.Contains(_context) == false;

            _adDisplayStrategy = new AdDisplayStrategy(PrefCache.Instance.GetPref(_displaysPrefName, "", false), _name)
            {
                DisplayPercentage = config.displayPercentage,
                Lifetime = config.lifetime,
                MaxDisplayTime = new TimeSpan(0, config.maxDisplayMinutes, 0)
            };
            _adDisplayStrategy.StoreData += _adDisplayStrategy_StoreData;

            // Any autoRefreshMsecs of -1 or below falls back to the refresher's default
            // auto-refresh interval.
            _adRefresher = new AdRefresher(_name, 
                AdRefresher.DefaultMinMsecsForTriggeredRefresh, 
                (config.autoRefreshMsecs > -1) ? config.autoRefreshMsecs : AdRefresher.DefaultMinMsecsForAutoRefresh);
            _adRefresher.RefreshAd += _adRefresher_RefreshAd;

            RefreshDisplayState();
        }

        public void Destroy()
        {
            _logger.Debug("AdViewModel::Destroy");

            // After Destroy the timer is gone for good, and a later Init does not recreate it.
            if (!(_adDisplayIdleTimer is null))
            {
                _adDisplayIdleTimer.Stop();
                _adDisplayIdleTimer.Elapsed -= _adDisplayIdleTimer_Elapsed;
                _adDisplayIdleTimer = null;
            }

            DestroyAdRefresher();
            DestroyAdDisplayStrategy(saveData:true);
        }

        private void DestroyAdDisplayStrategy(bool saveData = false)
        {
            if (!(_adDisplayStrategy is null))
            {
                if (saveData)
                {
                    // Sent while the StoreData handler is still attached, so any data raised in
                    // response is still written to preferences.
                    _adDisplayStrategy.DisplayedTrigger(false);
                }

                _adDisplayStrategy.StoreData -= _adDisplayStrategy_StoreData;
                _adDisplayStrategy = null;
            }
        }

        private void DestroyAdRefresher()
        {
            if (!(_adRefresher is null))
            {
                _adRefresher.RefreshAd -= _adRefresher_RefreshAd;
                _adRefresher.Dispose();
                _adRefresher = null;
            }
        }

        private bool ForceDisabled { get; set; }

        public string AdUrl
        {
            get
            {
                return _adUrl;
            }
            private set
            {
                SetProperty(ref _adUrl, value);
            }
        }

        public virtual bool AdEnabled
        {
            get
            {
                // All four must hold; a missing strategy counts as not displayable.
                return (!ForceDisabled
                    && UserAccount.Active.IsAdSupported
                    && (_adDisplayStrategy?.ShouldDisplay() ?? false)
                    && !string.IsNullOrWhiteSpace(_baseAdUrl));
            }
        }

        public virtual bool ShowAd
        {
            get
            {
                return _showAd;
            }
            private set
            {
                // SetProperty notifies only on a change, but both helper triggers below run on
                // every assignment, including the same value repeated on each 30-second check.
                SetProperty(ref _showAd, value);
                _adDisplayStrategy?.DisplayedTrigger(value);
                _adRefresher?.DisplayedTrigger(value);
            }
        }


        public virtual void RefreshDisplayState()
        {
            ShowAd = AdEnabled;
        }

        private void _adDisplayStrategy_StoreData(object sender, AdDisplayStrategy.StoreDataEventArgs e)
        {
            _logger.Debug($"AdViewModel::_adDisplayStrategy_StoreData data={e.Data}");
            PrefCache.Instance.SetPref(_displaysPrefName, e.Data, false);
        }

        private void _adRefresher_RefreshAd(object sender, string e)
        {
            // The random query makes each refresh a distinct string, for example base +
            // "?rn=123456", so SetProperty raises a change even though the base URL is unchanged.
            AdUrl = _baseAdUrl + "?rn=" + randomGenerator.Next().ToString();
        }

        private void _adDisplayIdleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.Debug("AdViewModel::_adDisplayIdleTimer_Elapsed");

            // Timers.Timer raises Elapsed on a thread-pool thread, so the work is queued to the
            // WPF dispatcher when an Application exists and runs inline otherwise.
            if (!(Application.Current is null))
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    idleTimerElapsedAction();
                }));
            }
            else
            {
                idleTimerElapsedAction();
            }
        }

        private void idleTimerElapsedAction()
        {
            // Active means user input within the last 30,000 ms, the same span as the timer
            // interval.
            bool active = !Win32API.IsIdle(30000L);
            _adDisplayStrategy?.ActiveTrigger(active);
            _adRefresher?.ActiveTrigger(active);
            RefreshDisplayState();
        }

        public void OnAdViewFocusChange(bool isFocused)
        {
            _logger.Debug("AdViewModel::OnAdViewFocusChange");
            _adDisplayStrategy?.FocusTrigger(isFocused);
            _adRefresher?.FocusTrigger(isFocused);
            RefreshDisplayState();
        }

        public void OnAdViewClosed()
        {
            _logger.Debug("AdViewModel::OnAdViewClosed");
            Destroy();
        }
    }
}
