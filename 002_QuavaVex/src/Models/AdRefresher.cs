/*
 * Decides when an ad slot should reload and signals it through RefreshAd with the slot's context
 * string. A refresh needs the view to be focused, active and displayed at once. The three trigger
 * methods update those flags, and a one-shot timer gives periodic refreshes while they hold. User
 * actions ask for a refresh through ActionTrigger, limited by a minimum gap since the last one,
 * and each successful refresh records its time and restarts the timer for a full interval.
 */
using NLog;
using System;
using System.Timers;
using System.Windows;

namespace QuavaVex.Models
{
    public class AdRefresher : IDisposable
    {
        private bool disposed = false;

        public event EventHandler<string> RefreshAd;

        public const int DefaultMinMsecsForTriggeredRefresh = 15000;
        public const int DefaultMinMsecsForAutoRefresh = 30000;

        /// <summary>
        /// An auto-refresh interval at or below this value means no timer is created.
        /// </summary>
        public const int MinMsecsForNoAutoRefresh = 0;

        int _minMsecsForTriggeredRefresh;
        int _minMsecsForAutoRefresh;

        bool _focused;
        bool _active;
        bool _displayed;
        string _context;
        Timer _refreshTimer;
        DateTime _lastRefreshTimestamp = DateTime.MinValue;

        public AdRefresher(string context, int minMsecsForAutoRefresh) : this(context, DefaultMinMsecsForTriggeredRefresh, minMsecsForAutoRefresh)
        {

        }
        public AdRefresher(string context,
            int minMsecsForTriggeredRefresh = DefaultMinMsecsForTriggeredRefresh,
            int minMsecsForAutoRefresh = DefaultMinMsecsForAutoRefresh,
            bool assumeInitialConditionsMet = true)
        {
            _context = context;
            // With auto refresh on, the triggered gap is capped at the auto interval: 15000 and
            // 10000 give 10000. With auto refresh off (0), the triggered gap stays 15000.
            _minMsecsForTriggeredRefresh = (minMsecsForAutoRefresh <= MinMsecsForNoAutoRefresh) ? minMsecsForTriggeredRefresh : Math.Min(minMsecsForTriggeredRefresh, minMsecsForAutoRefresh);
            _minMsecsForAutoRefresh = minMsecsForAutoRefresh;
            // Assuming the view is already shown sets all three flags and stamps the time as now,
            // so the first triggered refresh waits a full gap; otherwise the stamp stays at
            // MinValue and the first refresh once the flags hold is not held back.
            if (assumeInitialConditionsMet)
            {
                _lastRefreshTimestamp = DateTime.Now;
                _focused = _active = _displayed = true;
            }

            if (_minMsecsForAutoRefresh > MinMsecsForNoAutoRefresh)
            {
                // AutoReset false makes the timer fire once; Refresh and PassiveTrigger start it
                // again.
                _refreshTimer = new Timer()
                {
                    AutoReset = false,
                    Interval = _minMsecsForAutoRefresh,
                };
                _refreshTimer.Elapsed += _refreshTimer_Elapsed;
                if (assumeInitialConditionsMet)
                {
                    _refreshTimer.Start();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // A second Dispose returns here without touching the timer again.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_refreshTimer != null)
                {
                    _refreshTimer.Stop();
                    _refreshTimer.Elapsed -= _refreshTimer_Elapsed;
                    _refreshTimer.Dispose();
                    _refreshTimer = null;
                }
                // Dropping all handlers means no subscriber is called after disposal.
                RefreshAd = null;
            }
            disposed = true;
        }

        public void ActionTrigger()
        {
            _logger.Debug("AdRefresher::ActionTrigger context={0}", _context);
            // Only the time gap is checked here; Refresh still requires the three flags.
            if ((DateTime.Now - _lastRefreshTimestamp).TotalMilliseconds >= _minMsecsForTriggeredRefresh)
            {
                Refresh();
            }
        }

        public void FocusTrigger(bool focused)
        {
            if (_focused != focused)
            {
                _focused = focused;
                if (_focused)
                {
                    // Gaining focus also marks the view active, while losing focus leaves the
                    // active flag as it was.
                    _active = true;
                }
                PassiveTrigger();
            }
        }

        public void ActiveTrigger(bool active)
        {
            if (_active != active)
            {
                _active = active;
                PassiveTrigger();
            }
        }

        public void DisplayedTrigger(bool displayed)
        {
            if (_displayed != displayed)
            {
                _displayed = displayed;
                PassiveTrigger();
            }
        }

        void PassiveTrigger()
        {
            _logger.Debug("AdRefresher::PassiveTrigger context={0}", _context);
            // The timer is stopped on every change, so while any flag is false no auto refresh is
            // pending; once all hold, it restarts from a full interval and a triggered refresh is
            // attempted.
            _refreshTimer?.Stop();
            if (_focused && _active && _displayed)
            {
                if (_refreshTimer != null)
                {
                    _refreshTimer.Interval = _minMsecsForAutoRefresh;
                    _refreshTimer.Start();
                }
                ActionTrigger();
            }
        }

        private void _refreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Debug("AdRefresher::_refreshTimer_Elapsed context={0}", _context);
            // Timer events run on a worker thread; when a WPF application exists the refresh is
            // posted to its dispatcher so RefreshAd handlers run on the UI thread.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Refresh();
                }));
            }
            else
            {
                Refresh();
            }
        }

        void Refresh()
        {
            _logger.Debug("AdRefresher::Refresh context={0}", _context);
            _refreshTimer?.Stop();
            TimeSpan deltaTime = DateTime.Now - _lastRefreshTimestamp;
            // Needs half the triggered gap since the last refresh: with 15000 that is 7500 ms. A
            // timer firing after a full auto interval passes this time check, since that interval
            // is at least the triggered gap. When a check fails the timer stays stopped until the
            // next PassiveTrigger or successful refresh.
            if (_focused && _active && _displayed && deltaTime.TotalMilliseconds >= _minMsecsForTriggeredRefresh / 2)
            {
                RefreshAd?.Invoke(this, _context);
                _lastRefreshTimestamp = DateTime.Now;
                if (_refreshTimer != null)
                {
                    _refreshTimer.Interval = _minMsecsForAutoRefresh;
                    _refreshTimer.Start();
                }
            }
        }

        private static Logger _logger = LogManager.GetLogger("AdRefresher");
    }
}
