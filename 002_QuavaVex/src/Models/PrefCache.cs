/*
 * Keeps user and common preferences in memory, keyed as "user:name" in one dictionary, and writes
 * changes back to each user's prefs table later. Reads go through Load, which pulls a user's whole
 * prefs table into the cache on first use; typed GetPref overloads then convert the cached object,
 * with bools and DateTimes kept as longs. SetPref and DeletePref change the cache at once, record
 * the name in a per-user change or delete set, and restart a timer whose tick calls Flush. Flush
 * snapshots and clears the pending sets under _prefAccessLock and runs the database writes outside
 * it. Unload and UnloadUsers flush before dropping cached users, so pending edits are written
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using QuavaVex.Util;
using NLog;

namespace QuavaVex.Models
{
    /// <summary>
    /// One shared instance, reached through Instance; most access to the cache and the pending sets
    /// happens under _prefAccessLock.
    /// </summary>
    public class PrefCache
    {
        /// <summary>
        /// Created lazily by Instance and discarded by ForceRemovePrefs; null means the next
        /// Instance access initializes the database again.
        /// </summary>
        private static PrefCache _instance = null;

        /// <summary>
        /// Guards _prefsCache, _cachedUsers and the pending change and delete maps; Monitor locks
        /// are reentrant, so DeletedNoLock can take it while InternalDeletePrefs already holds it.
        /// </summary>
        private object _prefAccessLock = new object();
        /// <summary>
        /// Values keyed "user:name" as built by MakePrefKey; a key present with a null value is
        /// returned as null by GetPrefUntyped rather than the default.
        /// </summary>
        private Dictionary<string, object> _prefsCache = new Dictionary<string, object>();
        /// <summary>
        /// Users whose prefs table has been read into _prefsCache; a user is added even when its
        /// context could not be opened, so a failed load is not retried until that user is
        /// unloaded.
        /// </summary>
        private HashSet<string> _cachedUsers = new HashSet<string>();
        /// <summary>
        /// Created on the first RestartFlushTimer call; AutoReset keeps its default of true, so it
        /// keeps ticking until Flush or StopFlushTimer stops it.
        /// </summary>
        private System.Timers.Timer _flushTimer = null;
        /// <summary>
        /// Pref names set since the last Flush, per user; the values are not held here but read
        /// from _prefsCache at flush time.
        /// </summary>
        private Dictionary<string, HashSet<string>> _prefChangesByUser = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Pref names deleted since the last Flush, per user; a later set of the same name takes it
        /// out of here through Modified.
        /// </summary>
        private Dictionary<string, HashSet<string>> _prefDeletesByUser = new Dictionary<string, HashSet<string>>();
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("PrefCache");
        /// <summary>
        /// Static cache of the mail refresh pref; 0 means not read yet, so a stored value of 0 is
        /// read again on each access.
        /// </summary>
        private static long _mailRefreshMs = 0;
        /// <summary>
        /// 0 means derive from MailRefreshMs on the next read of PrefFlushMs.
        /// </summary>
        private long _prefFlushMs = 0;
        /// <summary>
        /// Consecutive timer ticks skipped because the SQL wrapper held its lock; every Flush
        /// resets it.
        /// </summary>
        private int _skippedTimedFlushCalls = 0;
        private const int MaxSkippedFlushCalls = 10;
        /// <summary>
        /// Set by SetPrefFlushCountdown, signalled once per CommitToDB and released by Wait.
        /// </summary>
        private System.Threading.CountdownEvent _countDownHandler = null;

        public static PrefCache Instance
        {
            get
            {
                // Database.Instance.Init(true) runs before the instance is created, and only on
                // this first access.
                if (_instance == null)
                {
                    Database.Instance.Init(true);
                    _instance = new PrefCache();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Does nothing when the singleton was never created, so calling it does not start database
        /// initialization the way reading Instance would.
        /// </summary>
        public static void UnloadIfInitialized(bool keepCommon = false, bool keepActive = false)
        {
            if (_instance != null)
            {
                Instance.Unload(keepCommon, keepActive);
            }
        }

        /// <summary>
        /// With the default empty key this yields the "user:" prefix used to find all of a user's
        /// entries; e.g. ("u1","Theme") gives "u1:Theme".
        /// </summary>
        private string MakePrefKey(string user, string key = "")
        {
            return String.Format("{0}:{1}", user, key);
        }

        /// <summary>
        /// Reports only whether Load has run for this exact name; unlike Load, a null or empty name
        /// is not mapped to the common user.
        /// </summary>
        public bool IsUserCached(string user)
        {
            bool bIsUserCached = false;

            lock (_prefAccessLock)
            {
                bIsUserCached = _cachedUsers.Contains(user);
            }

            return bIsUserCached;
        }

        /// <summary>
        /// Null or empty user means the common store. Reads every row of that user's or the global
        /// prefs table into _prefsCache once; later calls for a cached user only take the lock and
        /// return.
        /// </summary>
        public void Load(string user)
        {
            if (String.IsNullOrEmpty(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            lock (_prefAccessLock)
            {
                if (!_cachedUsers.Contains(user))
                {
                    _logger.Info("PrefCache Loading {0}", user);

                    // The common user reads the global context; any other name opens that user's
                    // own context.
                    using (var ctx = Database.COMMON_USER_NAME == user ? Database.Instance.OpenGlobalContext() : Database.Instance.OpenUserContext(user, true))
                    {
                        if (ctx != null)
                        {
                            foreach (Database.Pref pref in Database.Instance.GetTable<Database.Pref>(ctx))
                            {
                                _prefsCache[MakePrefKey(user, pref.Name)] = pref.Value;
                            }
                        }
                        else
                        {
                            _logger.Error("PrefCache unable to load: {0}", Database.COMMON_USER_NAME == user ? "common" : "user");
                        }
                    }

                    // Marked cached even when ctx was null, so the error is logged once and the
                    // user then sees only defaults and values set in memory.
                    _cachedUsers.Add(user);
                }
            }

            // Runs outside the lock on every Load of the common user, not only the first, and only
            // when an Application object exists.
            if (Database.COMMON_USER_NAME == user && Application.Current != null)
            {
                CyvinixConfig.Init();
            }
        }

        /// <summary>
        /// Flushes first so pending writes reach the database before their values are dropped from
        /// memory.
        /// </summary>
        private void InternalUnloadUsers(IEnumerable<string> users)
        {
            Flush();

            foreach (var user in users)
            {
                var u = string.IsNullOrEmpty(user) ? Database.COMMON_USER_NAME : user;
                _logger.Info("PrefCache Unloading {0}", u);

                lock (_prefAccessLock)
                {
                    // A user with changes recorded after the Flush above keeps its entries,
                    // because Flush reads values from the cache and a dropped entry would never be
                    // written.
                    if (_cachedUsers.Contains(u) && !_prefChangesByUser.ContainsKey(u))
                    {
                        // Matching on "user:" rather than the bare name keeps user "u1" from
                        // removing entries of "u10".
                        var userPrefix = u + ":";
                        foreach (var key in _prefsCache.Keys.Where(k => k.StartsWith(userPrefix)).ToList())
                        {
                            _prefsCache.Remove(key);
                        }
                        _cachedUsers.Remove(u);
                    }
                }
            }
        }
        /// <summary>
        /// Each name, with empty meaning the common user, is dropped only if it was loaded.
        /// </summary>
        public void UnloadUsers(params string[] users)
        {
            InternalUnloadUsers(users);
        }
        /// <summary>
        /// keepCommon and keepActive keep those users' entries only if they were already loaded;
        /// everything else is flushed and dropped.
        /// </summary>
        public void Unload(bool keepCommon = false, bool keepActive = false)
        {
            Flush();

            lock (_prefAccessLock)
            {
                bool bIsCommonCached = _cachedUsers.Contains(Database.COMMON_USER_NAME);
                bool bIsActiveCached = _cachedUsers.Contains(UserAccount.ActiveScreenname);

                _cachedUsers.Clear();

                if (bIsCommonCached && keepCommon)
                {
                    _cachedUsers.Add(Database.COMMON_USER_NAME);
                }
                if (bIsActiveCached && keepActive)
                {
                     _cachedUsers.Add (UserAccount.ActiveScreenname);
                }

                // A key's user part is the text before its first colon; entries whose user is not
                // in the rebuilt _cachedUsers are removed. E.g. with keepCommon only, "u1:Theme"
                // goes and the common user's entries stay.
                if (keepCommon || keepActive)
                {
                    foreach (var key in _prefsCache.Keys.Where(
                            k => {
                                    var user = k.Substring(0, k.IndexOf(':'));
                                    return !(_cachedUsers.Contains(user));
                                }
                            ).ToList())
                    {
                        _prefsCache.Remove(key);
                    }
                }
                else
                {
                    // Nothing is kept, so the whole cache goes; _cachedUsers is already empty and
                    // the next Load reads from the database again.
                    _prefsCache.Clear();
                }
            }
        }

        public static long MailRefreshMs
        {
            get
            {
                if (_mailRefreshMs == 0)
                {
                    // Read as a global long with default 5000; a stored value of another type
                    // makes GetPref return 5000.
                    _mailRefreshMs = Instance.GetPref("TestConfig.NewMailRefreshTime", 5000L, true);
                }

                return _mailRefreshMs;
            }
        }

        /// <summary>
        /// The getter derives 70% of MailRefreshMs when unset: with the default 5000 ms that is
        /// 5000*7/10 = 3500 ms, integer division dropping any fraction. Setting 0 returns to the
        /// derived value; the setter only restarts a timer that is already running.
        /// </summary>
        public long PrefFlushMs
        {
            get
            {
                // Default value if never set
                if (_prefFlushMs == 0) { _prefFlushMs = (MailRefreshMs * 7) / 10; }
                return _prefFlushMs;
            }
 
            set 
            { 
                _prefFlushMs = value;

                // Stop and start the timer
                ExtendFlushTimer();
            }
        }

        /// <summary>
        /// Stopping, changing Interval and starting again restarts the countdown, so each set or
        /// delete pushes the next timed flush a full PrefFlushMs away. The Elapsed handler is
        /// attached only when the timer is created, so once per instance.
        /// </summary>
        public void RestartFlushTimer()
        {
            if (_flushTimer != null)
            {
                _flushTimer.Stop();
                _flushTimer.Interval = PrefFlushMs;
                _logger.Info(String.Format ("_flushTimer reset to {0} ms.", PrefFlushMs));
            }
            else
            {
                _flushTimer = new System.Timers.Timer(PrefFlushMs);
                _flushTimer.Elapsed += TimedFlush;
                _logger.Info(String.Format("_flushTimer started for {0} ms.", PrefFlushMs));
            }
            
            _flushTimer.Start();
        }

        /// <summary>
        /// Unlike RestartFlushTimer this never creates or starts a stopped timer; it only restarts
        /// the countdown with the current interval when one is running.
        /// </summary>
        public void ExtendFlushTimer()
        {
            if (_flushTimer != null && _flushTimer.Enabled)
            {
                _flushTimer.Stop();
                _flushTimer.Interval = PrefFlushMs;
                _logger.Info(String.Format("_flushTimer extended for an other {0} ms.", PrefFlushMs));
                _flushTimer.Start();
            }
        }

        /// <summary>
        /// When true, timer ticks do nothing and pending changes wait for an explicit Flush, Unload
        /// or UnloadUsers.
        /// </summary>
        public bool NoPrefTimedFlush { get; set; } = false;


        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread, so it can run alongside callers
        /// of the cache.
        /// </summary>
        private void TimedFlush(Object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!NoPrefTimedFlush)
            {
                bool doFlush = !SqlTransactionWrapper.SqlTransactionWrapperHasLock;
                if (!doFlush)
                {
                    // Post-increment compares the old count: busy ticks with counts 0 through 9
                    // are skipped, and the eleventh consecutive busy tick flushes anyway; Flush
                    // then resets the count to 0.
                    doFlush = _skippedTimedFlushCalls++ >= MaxSkippedFlushCalls;
                    _logger.Warn("SqlTransactionWrapper is busy at TimedFlush: {0}", _skippedTimedFlushCalls);
                }

                if (doFlush)
                {
                    Flush();
                }
            }
        }

        private void StopFlushTimer()
        {
            if (_flushTimer != null)
            {
                _flushTimer.Stop();
            }
        }

        /// <summary>
        /// Adds key to the user's set in tracking, creating the set on first use; when remove is
        /// given, the same name is taken out of that map's set for the user. Repeated names
        /// collapse because the sets are HashSets.
        /// </summary>
        private void InternalChangePrefTrackingNoTimerChange(string user, string key, Dictionary<string, HashSet<string>> tracking, Dictionary<string, HashSet<string>> remove = null)
        {

            lock (_prefAccessLock)
            {
                HashSet<string> forUser;
                if (tracking.TryGetValue(user, out forUser))
                {
                    forUser.Add(key);
                }
                else
                {
                    forUser = new HashSet<string>();
                    forUser.Add(key);
                    tracking[user] = forUser;
                }
            }

            if (remove != null)
            {
                lock (_prefAccessLock)
                {
                    HashSet<string> forUser;
                    // Only an existing set is touched; a user with no set in remove is left
                    // without one.
                    if (remove.TryGetValue(user, out forUser))
                    {
                        forUser.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Every tracked change restarts the flush timer, creating it on the first change.
        /// </summary>
        private void InternalChangePrefTracking(string user, string key, Dictionary<string, HashSet<string>> tracking, Dictionary<string, HashSet<string>> remove = null)
        {
            InternalChangePrefTrackingNoTimerChange(user, key, tracking, remove);

            RestartFlushTimer();
        }

        /// <summary>
        /// Removing the name from the delete set means a set after a delete writes the new value
        /// instead of deleting the row.
        /// </summary>
        private void Modified(string user, string key)
        {
            // Track the change and restart the timer
            InternalChangePrefTracking(user, key, _prefChangesByUser, _prefDeletesByUser);
        }

        /// <summary>
        /// The name stays in the change set if it is there; the cache no longer holds a value, so
        /// Flush captures none and CommitToDB runs only the delete.
        /// </summary>
        private void Deleted(string user, string key)
        {
            // Track the change and restart the timer
            InternalChangePrefTracking(user, key, _prefDeletesByUser, null);
        }

        /// <summary>
        /// Used inside InternalDeletePrefs, which restarts the timer once after all removals
        /// instead of once per key.
        /// </summary>
        private void DeletedNoLock(string user, string key)
        {
            // Track the change (no timer change)
            InternalChangePrefTrackingNoTimerChange(user, key, _prefDeletesByUser, null);
        }

        /// <summary>
        /// A whitespace user maps to the common store, which is loaded on demand. A key whose
        /// cached value is null returns null, not defValue.
        /// </summary>
        public object GetPrefUntyped(string user, string key, object defValue)
        {
            if (String.IsNullOrWhiteSpace(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            Load(user);

            lock (_prefAccessLock)
            {
                object val = null;

                if (_prefsCache.TryGetValue(MakePrefKey(user, key), out val))
                {
                    return val;
                }
            }

            return defValue;
        }

        /// <summary>
        /// With no active user and isGlobal false, returns defValue without touching the cache.
        /// </summary>
        public object GetPrefUntyped(string key, object defValue, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPrefUntyped(user, key, defValue);
            }

            _logger.Info("GetPrefInternal - no user logged in.  Default value returned.");
            return defValue;
        }

        /// <summary>
        /// Collects the active user's values whose pref names start with any prefix; each prefix
        /// adds its own matches, so a name matching two prefixes appears twice. The split must give
        /// exactly two parts, so a name containing a colon never matches. With no active user the
        /// result is empty.
        /// </summary>
        public IEnumerable<object> GetPrefs(params string[] keyPrefixes)
        {
            IEnumerable<object> objs = new List<object>();
            var user = UserAccount.ActiveScreenname;
            if (!string.IsNullOrEmpty(user))
            {
                Load(user);

                lock (_prefAccessLock)
                {
                    foreach (var keyPrefix in keyPrefixes)
                    {
                        objs = objs.Concat(_prefsCache
                            .Where(
                            k => {
                                var userKeySplit = k.Key.Split(new char[] { ':' });
                                return (2 == userKeySplit.Length && userKeySplit[0] == user && userKeySplit[1].StartsWith(keyPrefix));
                            }
                            )
                            .Select(k => k.Value).ToList());
                    }
                }
            }

            return objs;
        }

        /// <summary>
        /// Load runs again inside GetPrefUntyped and finds the user cached. Any stored object is
        /// returned through ToString, e.g. a long 42 gives "42"; a stored null gives defVal.
        /// </summary>
        public string GetPref(string key, string defVal, string user)
        {
            if (String.IsNullOrWhiteSpace(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            Load(user);

            object val = GetPrefUntyped(user, key, defVal);
            if (null != val)
            {
                return val.ToString();
            }

            return defVal;
        }

        public string GetPref(string key, string defVal = null, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPref(key, defVal, user);
            }

            _logger.Info("string GetPref - no user logged in.  Default value returned.");
            return defVal;
        }

        /// <summary>
        /// Only a boxed long is read; a stored double or string yields defVal, e.g. a stored 3.0
        /// returns the default. Bools stored by SetPref are 1L or 0L and read here as such.
        /// </summary>
        public long GetPref(string key, long defVal, string user)
        {
            var val = GetPrefUntyped(user, key, (long)defVal) as long?;
            if (!val.HasValue)
            {
                val = defVal;
            }

            return val.Value;
        }

        public long GetPref(string key, long defVal, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPref(key, defVal, user);
            }

            _logger.Info("long GetPref - no user logged in.  Default value returned.");
            return defVal;
        }

        /// <summary>
        /// Accepts a stored double, or a long widened to double (7L gives 7.0); any other stored
        /// type returns defVal.
        /// </summary>
        public double GetPref(string key, double defVal, string user)
        {
            double val = defVal;
            object prefVal = GetPrefUntyped(user, key, defVal);
            if (null != prefVal)
            {
                if (prefVal is double)
                {
                    val = ((double?)prefVal).Value;
                }
                else if (prefVal is long)
                {
                    val = ((long?)prefVal).Value;
                }
            }
            return val;
        }

        public double GetPref(string key, double defVal, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPref(key, defVal, user);
            }

            _logger.Info("double GetPref - no user logged in.  Default value returned.");
            return defVal;
        }

        /// <summary>
        /// A missing key falls back to defVal passed as 1L or 0L. A stored null reads as false, and
        /// a string reads as true whenever it is non-empty, so strings "0" and "false" both give
        /// true.
        /// </summary>
        public bool GetPref(string key, bool defVal, string user)
        {
            var val = GetPrefUntyped(user, key, defVal ? 1L : 0L);
            bool retVal = (null != val);
            if (retVal)
            {
                if (val is double)
                {
                    retVal = (0.0 == (double)val ? false : true);
                }
                else if (val is long)
                {
                    retVal = ((long)val == 0 ? false : true);
                }
                else
                {
                    retVal = (String.IsNullOrEmpty(val.ToString()) ? false : true);
                }
            }
            return retVal;
        }

        public bool GetPref(string key, bool defVal, bool isGlobal)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPref(key, defVal, user);
            }

            _logger.Info("bool GetPref - no user logged in.  Default value returned.");
            return defVal;
        }

        /// <summary>
        /// Dates are stored as DateTime.Ticks in a long. The fallback is an int 0, which as long?
        /// yields null, so a missing key returns defVal; the rebuilt DateTime has Kind Unspecified
        /// because the ticks do not carry Kind.
        /// </summary>
        public DateTime GetPref(string key, DateTime defVal, string user)
        {
            DateTime? val = null;

            var prefVal = GetPrefUntyped(user, key, 0) as long?;
            if (prefVal != null)
            {
                val = new DateTime(prefVal.Value);
            }

            if (!val.HasValue)
            {
                val = defVal;
            }

            return val.Value;
        }

        public DateTime GetPref(string key, DateTime defVal, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetPref(key, defVal, user);
            }

            _logger.Info("DateTime GetPref - no user logged in.  Default value returned.");
            return defVal;
        }

        /// <summary>
        /// Dispatches on the runtime type of defVal. An int goes through the long overload and is
        /// cast back, unchecked by default, so only the low 32 bits survive. Any other T, or a null
        /// defVal, takes the string overload, whose casts throw InvalidCastException unless T is
        /// string.
        /// </summary>
        public T GetPref<T>(string key, T defVal, bool isGlobal = false)
        {
            switch ((object)defVal)
            {
                case bool b: return (T)(object)GetPref(key, b, isGlobal);
                case int i: return (T)(object)(int)GetPref(key, (long)i, isGlobal);
                case long l: return (T)(object)GetPref(key, l, isGlobal);
                case double d: return (T)(object)GetPref(key, d, isGlobal);
                case DateTime dt: return (T)(object)GetPref(key, dt, isGlobal);
                default: return (T)(object)GetPref(key, (string)(object)defVal, isGlobal);
            }
        }

        /// <summary>
        /// bool becomes 1L/0L and int becomes long so the typed reads find a long; other values,
        /// doubles and strings included, are cached as given.
        /// </summary>
        public PrefCache SetPref<T>(string key, T value, bool isGlobal = false)
        {
            switch ((object)value)
            {
                case bool b: return SetPref(key, b, isGlobal);
                case int i: return SetPref(key, (long)i, isGlobal);
                default: return GenericSetPref(key, value, isGlobal);
            }
        }

        /// <summary>
        /// Returns names with the "user:" prefix removed, copied into a list under the lock so
        /// later cache changes do not affect it.
        /// </summary>
        public IEnumerable<string> GetAllPrefNames(string user)
        {
            if (String.IsNullOrWhiteSpace(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            Load(user);

            IEnumerable<string> names;

            lock (_prefAccessLock)
            {
                string userPrefix = MakePrefKey(user);
                names = _prefsCache.Keys.Where(k => k.StartsWith(userPrefix)).Select(k => k.Substring(k.IndexOf(':') + 1)).ToList();
            }

            return names;
        }

        /// <summary>
        /// Returns null, not an empty list, when no user is logged in and isGlobal is false.
        /// </summary>
        public IEnumerable<string> GetAllPrefNames(bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                return GetAllPrefNames(user);
            }

            _logger.Info("GetAllPrefNames - no user logged in.  Default value returned.");
            return null;
        }

        /// <summary>
        /// user is passed by ref so callers see the common user name after mapping and record the
        /// change under the same name the cache uses. Only the cache is written; the database is
        /// touched later by Flush.
        /// </summary>
        private void InternalSetPrefNoStore<T>(string key, T value, ref string user)
        {
            if (String.IsNullOrWhiteSpace(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            Load(user);

            // Save the value to the in-memory cache.
            lock (_prefAccessLock)
            {
                _prefsCache[MakePrefKey(user, key)] = value;
            }

            // Don't do anything to the database
        }

        /// <summary>
        /// Returns the user it wrote for, or the null or blank active name when nothing was
        /// written.
        /// </summary>
        private string InternalSetPrefNoStore<T>(string key, T value, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                InternalSetPrefNoStore(key, value, ref user);
            }
            else
            {
                _logger.Info("InternalSetPref<TValue> - no user logged in.  TValue = {0}", (value != null) ? value.GetType().Name : "null");
            }

            return user;
        }

        /// <summary>
        /// NoStore variants change only memory: the name is not tracked, so no flush writes it and
        /// an unload drops it. If the name already waits in a change set, the next Flush writes
        /// this newer value, because Flush reads values from the cache.
        /// </summary>
        private PrefCache GenericSetPrefNoStore<T>(string key, T defValue, string user)
        {
            InternalSetPrefNoStore(key, defValue, ref user);

            // No modification, so not tracked, no flush timer.

            return this;
        }

        private PrefCache GenericSetPrefNoStore<T>(string key, T defValue, bool isGlobal)
        {
            InternalSetPrefNoStore(key, defValue, isGlobal);

            // No modification, so not tracked, no flush timer.

            return this;
        }

        private PrefCache GenericSetPref<T>(string key, T defValue, string user)
        {
            InternalSetPrefNoStore(key, defValue, ref user);

            Modified(user, key);

            return this;
        }

        /// <summary>
        /// Tracks the change only when a user was written for.
        /// </summary>
        private PrefCache GenericSetPref<T>(string key, T defValue, bool isGlobal)
        {
            string user = InternalSetPrefNoStore(key, defValue, isGlobal);
            if (!string.IsNullOrEmpty(user))
            {
                Modified(user, key);
            }

            return this;
        }

        public PrefCache SetPrefNoStore(string key, string defValue, string user)
        {
            return GenericSetPrefNoStore(key, defValue, user);
        }

        public PrefCache SetPrefNoStore(string key, string defValue, bool isGlobal = false)
        {
            return GenericSetPrefNoStore(key, defValue, isGlobal);
        }

        public PrefCache SetPref(string key, string defValue, string user)
        {
            return GenericSetPref(key, defValue, user);
        }

        public PrefCache SetPref(string key, string defValue, bool isGlobal = false)
        {
            return GenericSetPref(key, defValue, isGlobal);
        }

        public PrefCache SetPrefNoStore(string key, bool defValue, string user)
        {
            return GenericSetPrefNoStore(key, defValue ? 1L : 0L, user);
        }

        public PrefCache SetPrefNoStore(string key, bool defValue, bool isGlobal = false)
        {
            return GenericSetPrefNoStore(key, defValue ? 1L : 0L, isGlobal);
        }

        public PrefCache SetPref(string key, bool defValue, string user)
        {
            return GenericSetPref(key, defValue ? 1L : 0L, user);
        }

        public PrefCache SetPref(string key, bool defValue, bool isGlobal = false)
        {
            return GenericSetPref(key, defValue ? 1L : 0L, isGlobal);
        }

        public PrefCache SetPrefNoStore(string key, long defValue, string user)
        {
            return GenericSetPrefNoStore(key, defValue, user);
        }

        public PrefCache SetPrefNoStore(string key, long defValue, bool isGlobal = false)
        {
            return GenericSetPrefNoStore(key, defValue, isGlobal);
        }

        public PrefCache SetPref(string key, long defValue, string user)
        {
            return GenericSetPref(key, defValue, user);
        }

        public PrefCache SetPref(string key, long defValue, bool isGlobal = false)
        {
            return GenericSetPref(key, defValue, isGlobal);
        }

        public PrefCache SetPrefNoStore(string key, double defValue, string user)
        {
            return GenericSetPrefNoStore(key, defValue, user);
        }

        public PrefCache SetPrefNoStore(string key, double defValue, bool isGlobal = false)
        {
            return GenericSetPrefNoStore(key, defValue, isGlobal);
        }

        public PrefCache SetPref(string key, double defValue, string user)
        {
            return GenericSetPref(key, defValue, user);
        }

        public PrefCache SetPref(string key, double defValue, bool isGlobal = false)
        {
            return GenericSetPref(key, defValue, isGlobal);
        }

        public PrefCache SetPrefNoStore(string key, DateTime defValue, string user)
        {
            return GenericSetPrefNoStore(key, defValue.Ticks, user);
        }

        public PrefCache SetPrefNoStore(string key, DateTime defValue, bool isGlobal = false)
        {
            return GenericSetPrefNoStore(key, defValue.Ticks, isGlobal);
        }

        public PrefCache SetPref(string key, DateTime defValue, string user)
        {
            return GenericSetPref(key, defValue.Ticks, user);
        }

        public PrefCache SetPref(string key, DateTime defValue, bool isGlobal = false)
        {
            return GenericSetPref(key, defValue.Ticks, isGlobal);
        }

        /// <summary>
        /// Stores the text first, then overwrites it with a long if it parses as one, else with a
        /// double; e.g. "42" ends as 42L, "2.5" as 2.5, "abc" stays a string. Parsing uses the
        /// current culture. A blank value deletes the pref; a blank name does nothing.
        /// </summary>
        public PrefCache VirtualSetPref(string nameOfPref, string PrefValue, bool global = false)
        {
            if (!string.IsNullOrWhiteSpace(nameOfPref))
            {
                if (!string.IsNullOrWhiteSpace(PrefValue))
                {
                    SetPref(nameOfPref, PrefValue, global);
                    try
                    {
                        long longVal;
                        double doubleVal;
                        if (long.TryParse(PrefValue, out longVal))
                        {
                            SetPref(nameOfPref, longVal, global);
                        }
                        else if (double.TryParse(PrefValue, out doubleVal))
                        {
                            SetPref(nameOfPref, doubleVal, global);
                        }
                    }
                    catch (Exception)
                    { }
                }
                else
                {
                    DeletePref(nameOfPref, global);
                }
            }

            return this;
        }

        /// <summary>
        /// Removes the entry from the cache and records the delete; the row leaves the database at
        /// the next Flush.
        /// </summary>
        public void DeletePref(string user, string key)
        {
            if (String.IsNullOrWhiteSpace(user))
            {
                user = Database.COMMON_USER_NAME;
            }

            Load(user);

            // Remove the value to the in-memory cache.
            lock (_prefAccessLock)
            {
                _prefsCache.Remove(MakePrefKey(user,key));
            }

            Deleted(user, key);
        }

        /// <summary>
        /// No-op when there is no active user and isGlobal is false.
        /// </summary>
        public void DeletePref(string key, bool isGlobal = false)
        {
            string user = isGlobal ? Database.COMMON_USER_NAME : UserAccount.ActiveScreenname;
            if (!String.IsNullOrWhiteSpace(user))
            {
                DeletePref(user, key);
            }
        }

        /// <summary>
        /// Unlike DeletePref this does not call Load, so only entries already in the cache are
        /// matched and deleted. Matching uses the text before and after the first colon of each
        /// key, e.g. prefix "Mail." removes "u1:Mail.Sig".
        /// </summary>
        private void InternalDeletePrefs(string user, params string[] keyPrefixes)
        {
            if (string.IsNullOrWhiteSpace(user)) { return; }

            var needFlush = false;
            // Remove the value from the in-memory cache.
            lock (_prefAccessLock)
            {
                foreach (var prefix in keyPrefixes)
                {
                    var keys = _prefsCache.Keys.Where(
                            k =>
                            {
                                var userKeySplit = k.Split(new char[] { ':' });
                                return (2 <= userKeySplit.Length && userKeySplit[0] == user && userKeySplit[1].StartsWith(prefix));
                            }
                            ).ToList();
                    if (null != keys && 0 < keys.Count())
                    {
                        foreach (var key in keys)
                        {
                            _prefsCache.Remove(key);
                            var userKeySplit = key.Split(new char[] { ':' });

                            // Recorded without a per-key timer restart; needFlush triggers a
                            // single restart after the lock is released.
                            DeletedNoLock (userKeySplit[0], userKeySplit[1]);
                            needFlush = true;
                        }
                    }
                }
            }

            if (needFlush)
            {
                RestartFlushTimer();
            }
        }

        public void DeleteUserPrefs(params string[] keyPrefixes)
        {
            InternalDeletePrefs(UserAccount.ActiveScreenname, keyPrefixes);
        }

        public void DeleteGlobalPrefs(params string[] keyPrefixes)
        {
            InternalDeletePrefs(Database.COMMON_USER_NAME, keyPrefixes);
        }

        /// <summary>
        /// Replaces any earlier handler; each CommitToDB signals it once, so a count of 2 is
        /// reached after two flushes, including flushes with nothing to write.
        /// </summary>
        public System.Threading.CountdownEvent SetPrefFlushCountdown(int countdown)
        {
            _countDownHandler = new System.Threading.CountdownEvent(countdown);
            return _countDownHandler;
        }

        /// <summary>
        /// Counts users with pending sets only; users with only pending deletes are not counted.
        /// </summary>
        public int CountOfUsersWithChanges()
        {
            lock (_prefAccessLock)
            {
                return _prefChangesByUser.Count;
            }
        }

        /// <summary>
        /// Returns false when no countdown was set. The handler is cleared after the wait whether
        /// it succeeded or timed out.
        /// </summary>
        public bool Wait(int ms = 1000)
        {
            bool success = false;

            if (_countDownHandler != null)
            {
                success = _countDownHandler.Wait(ms);
                _countDownHandler = null;
            }

            return success;
        }

        /*
         * Arguments are modified to make garbage collection easier
         * 
         * prefsToSave maps user_name:pref_name to values
         * toCommitByUser maps user names to pref names
         * toDeleteByUser maps user names to pref names
         * 
         * */
        private void CommitToDB(Dictionary<string, object> prefsToSave, Dictionary<string, HashSet<string>> toCommitByUser, Dictionary<string, HashSet<string>> toDeleteByUser)
        {

            // Per user with changes, one WithUserWrapper call writes the captured values and then
            // that user's deletes, clearing the delete set so the loop below skips it. A name with
            // no captured value, because it was deleted after being set, is skipped here and
            // removed by its delete.
            foreach (var change in toCommitByUser)
            {
                Database.Instance.WithUserWrapper(
                    wrapper =>
                    {

                        foreach (var name in change.Value)
                        {
                            object val;
                            if (prefsToSave.TryGetValue(MakePrefKey(change.Key, name), out val))
                            {
                                // A stored null is written as an SQL NULL value rather than
                                // skipped.
                                if (val == null)
                                {
                                    Database.Instance.ExecuteWithTransactionWrapper(
                                        wrapper,
                                        "INSERT OR REPLACE INTO prefs (name, value) VALUES ({0}, NULL);",
                                        name
                                        );
                                }
                                else
                                {
                                    Database.Instance.ExecuteWithTransactionWrapper(
                                        wrapper,
                                        "INSERT OR REPLACE INTO prefs (name, value) VALUES ({0}, {1});",
                                        name,
                                        val
                                    );
                                }
                            }
                        }

                        HashSet<string> forUser;
                        if (toDeleteByUser.TryGetValue(change.Key, out forUser))
                        {
                            foreach (var name in forUser)
                            {
                                Database.Instance.ExecuteWithTransactionWrapper(
                                    wrapper,
                                    "DELETE FROM prefs WHERE name = {0};",
                                    name
                                );
                            }
                            forUser.Clear();
                        }
                    },
                    null,
                    change.Key
                );
            }

            // Users with only deletes; sets emptied above and blank user names are skipped.
            foreach (var change in toDeleteByUser)
            {
                if (!string.IsNullOrEmpty(change.Key) && change.Value != null && 0 < change.Value.Count)
                {
                    Database.Instance.WithUserWrapper(
                        wrapper =>
                        {
                            foreach (var name in change.Value)
                            {
                                Database.Instance.ExecuteWithTransactionWrapper(
                                    wrapper,
                                    "DELETE FROM prefs WHERE name = {0};",
                                    name
                                );
                            }
                        }
                    , null, change.Key);
                }
            }

            // Clearing the snapshots releases the HashSets, which Flush took over from the live
            // maps.
            prefsToSave.Clear();
            toCommitByUser.Clear();
            toDeleteByUser.Clear();

            // Notify a delete flusher that we're done
            var countDownHandler = _countDownHandler;
            // Signalled only while the countdown is not yet set, since Signal on a set
            // CountdownEvent throws.
            if (countDownHandler != null && !countDownHandler.IsSet)
            {
                countDownHandler.Signal();
            }
        }

        /// <summary>
        /// Resets the skip count and stops the timer, then snapshots under the lock and writes
        /// outside it, so reads and sets are not blocked by database work.
        /// </summary>
        public void Flush()
        {
            _skippedTimedFlushCalls = 0;
            StopFlushTimer();

            Dictionary<string, object> prefsToSave = new Dictionary<string, object>();
            Dictionary<string, HashSet<string>> toCommitByUser = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> toDeleteByUser = new Dictionary<string, HashSet<string>>();

            // Get a list of changed pref keys
            lock (_prefAccessLock)
            {
                // ToDictionary copies the maps but shares the HashSet instances; clearing the live
                // maps below leaves those sets to the snapshot alone, and new changes start fresh
                // sets.
                toCommitByUser = _prefChangesByUser.ToDictionary(entry => entry.Key, entry => entry.Value);
                toDeleteByUser = _prefDeletesByUser.ToDictionary(entry => entry.Key, entry => entry.Value);
                foreach (var user_changes in _prefChangesByUser)
                {
                    _logger.Info("PrefCache Flushing changed prefs for: {0}", user_changes.Key);
                    // Get the actual pref values
                    foreach (var name in user_changes.Value)
                    {
                        var key = MakePrefKey(user_changes.Key, name);
                        object val;
                        // Values are read now, not at set time, so the latest cached value is
                        // written; a name no longer in the cache is left out.
                        if (_prefsCache.TryGetValue(MakePrefKey(user_changes.Key, name), out val))
                        {
                            prefsToSave[key] = val;
                        }
                    }
                }
                _prefChangesByUser.Clear();
                _prefDeletesByUser.Clear();
            }

            CommitToDB(prefsToSave, toCommitByUser, toDeleteByUser);
        }

        /// <summary>
        /// Stops the timer and drops pending sets and deletes without writing them; cached values
        /// stay.
        /// </summary>
        public void DumpForTests()
        {
            StopFlushTimer();

            _prefChangesByUser.Clear();
            _prefDeletesByUser.Clear();
        }

        /// <summary>
        /// Discards pending changes and the singleton; the next Instance access initializes the
        /// database again and starts with an empty cache.
        /// </summary>
        public static void ForceRemovePrefs()
        {
            if (_instance != null)
            {
                _instance.DumpForTests();
                _instance = null;
            }
        }
    }
}
