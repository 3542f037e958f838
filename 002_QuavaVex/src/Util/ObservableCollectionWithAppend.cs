/*
 * An ObservableCollection that can hold back change notifications while a batch of edits runs,
 * then raise them in one flush. It guards its operations with a lock object that can also be
 * registered for WPF collection synchronization. Lock sets a suspension flag; while it is set,
 * OnCollectionChanged stores events as pending instead of raising them. Bulk appends write
 * straight to Items and record per-item Add events, up to MaxItemChanges, before collapsing to a
 * single Reset. Unlock clears the flag and flushes through NotifyCollectionChanged. Collection
 * access takes `locker`, while the flag and pending state are guarded by flagChangeLock.
 */
using QuavaVex.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;

namespace QuavaVex.Util
{
    public class ObservableCollectionWithAppend<T> : ObservableCollection<T>, CollectionSynchronizationBase, ILockUnlock
    {
        public delegate bool IsDifferent(T a, T b);
        public delegate int SortOrder(T a, T b);

        protected static NLog.Logger _logger = NLog.LogManager.GetLogger("ObservableCollectionWithAppend");

        private object flagChangeLock = new object();

        /// <summary>
        /// A single shared flag: the id passed to Lock and Unlock is not used, so the first Unlock
        /// resumes notifications however many Lock calls came before it.
        /// </summary>
        bool suspendCollectionChangeNotification;
        System.Collections.Specialized.NotifyCollectionChangedEventArgs _pendingArgs = null;
        /// <summary>
        /// Per-item events queued for replay on the next flush. The list is cleared once the batch
        /// reaches MaxItemChanges or the pending args become a Reset.
        /// </summary>
        public List<System.Collections.Specialized.NotifyCollectionChangedEventArgs> ItemChanges { get; private set; } = new List<System.Collections.Specialized.NotifyCollectionChangedEventArgs>();
        public const int MaxItemChanges = 20;
        /// <summary>
        /// Counts the changes recorded since the last flush, whether kept as pending args or as
        /// item changes.
        /// </summary>
        protected int _pendingChanges = 0;

        #region ILockUnlock
        public void Lock(int id)
        {
            lock (flagChangeLock)
            {
                suspendCollectionChangeNotification = true;
            }
        }
        public void Unlock(int id)
        {
            lock (flagChangeLock)
            {
                suspendCollectionChangeNotification = false;
            }
            // Flushes only what was recorded while suspended; an unlock with nothing recorded
            // raises no event.
            NotifyCollectionChangedIfPending();
        }

        public bool IsUnlocked(int id)
        {
            lock(flagChangeLock)
            {
                return !suspendCollectionChangeNotification;
            }
        }

        public System.Collections.Specialized.NotifyCollectionChangedEventArgs PendingArgs { get { return _pendingArgs; } }
        public int PendingChanges { get { return _pendingChanges; } }
        /// <summary>
        /// Invoked during the flush while flagChangeLock is held, before the pending state is read
        /// and cleared.
        /// </summary>
        public Action<ObservableCollectionWithAppend<T>> TestCallbackInNotifyCollectionChanged { get; set; } = null;

        private void InternalSetPendingChange(System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // The first suspended change keeps its own args. Any further change turns the pending
            // args into a Reset, because one args object cannot describe both. Example: a Remove
            // then an Add while locked leave one pending Reset.
            if (0 == _pendingChanges)
            {
                _pendingArgs = args;
            }
            else
            {
                if (_pendingArgs?.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    _pendingArgs = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
                }
            }

            _pendingChanges++;
        }

        protected bool ShouldWaitToNotify(System.Collections.Specialized.NotifyCollectionChangedEventArgs args = null)
        {
            lock (flagChangeLock)
            {
                // Returns true when the caller must not raise the event now; in that case the args
                // have already been folded into the pending state.
                if (suspendCollectionChangeNotification)
                {
                    InternalSetPendingChange(args);
                }
                return suspendCollectionChangeNotification;
            }

        }
        protected void SetTypedItemChange(System.Collections.Specialized.NotifyCollectionChangedAction type, T item, int index)
        {
            // Example with MaxItemChanges 20: appending 25 items while locked records Add events
            // for the first 20. At the 21st, _pendingChanges is 20, so the list is cleared and a
            // Reset becomes pending. The flush then raises one Reset instead of 25 events.
            if (_pendingArgs?.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset && _pendingChanges < MaxItemChanges)
            {
                ItemChanges.Add(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(type, item, index));
            }
            else
            {
                ItemChanges.Clear();
                if (_pendingArgs?.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                {
                    _pendingArgs = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
                }
            }

            _pendingChanges++;
        }

        protected void SetAddedItem(T item, int index)
        {
            SetTypedItemChange(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item, index);
        }

        protected void SetRemovedItem(T item, int index)
        {
            SetTypedItemChange(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item, index);
        }

        protected void SetModifiedItem(T item, int index)
        {
        }

        #endregion

        /// <summary>
        /// The lock object for all collection access. The second
        /// AutoEnableCollectionSynchronization overload replaces it, after which every lock in this
        /// class uses the new object.
        /// </summary>
        protected object locker = new object();
        public ObservableCollectionWithAppend(IEnumerable<T> inCollection = null)
        {
            if (null != inCollection)
            {
                Append(inCollection);
            }
        }

        public object SyncObject { get { return locker; } }

        /// <summary>
        /// Registers `locker` with WPF through BindingOperations on the UI thread, so bindings take
        /// the same lock when reading the collection. `blocking` is passed through to
        /// StartOnUiThread.
        /// </summary>
        public void AutoEnableCollectionSynchronization(bool blocking = false)
        {
            this.StartOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(this, locker);
            }, blocking);
        }

        public void AutoEnableCollectionSynchronization(object toLock, bool blocking = false)
        {
            // Assigned before registration, so both the lambda and all later locks use the
            // supplied object.
            locker = toLock;
            this.StartOnUiThread(() =>
            {
                BindingOperations.EnableCollectionSynchronization(this, locker);
            }, blocking);
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // While suspended, the event is recorded as pending and not raised; otherwise it is
            // raised under `locker`.
            if (!ShouldWaitToNotify(e))
            {
                lock (locker)
                {
                    try
                    {
                        base.OnCollectionChanged(e);
                    }
                    catch (NotSupportedException ex)
                    {
                        // A NotSupportedException raised by a subscriber is logged and not
                        // rethrown, so the mutation that caused the event still stands.
                        _logger.Error(ex, "If locker is non-null this should be allowed - locker type: {0}", locker?.GetType()?.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The flush takes the pending args, or a fresh Reset when alwaysNotify is set and nothing
        /// is pending, and clears the counters. It then replays the queued item events and raises
        /// the pending event. Count and Item[] property changes are raised once, before whichever
        /// event comes first.
        /// </summary>
        protected void NotifyCollectionChanged(bool alwaysNotify)
        {
            System.Collections.Specialized.NotifyCollectionChangedEventArgs pending = null;
            lock (flagChangeLock)
            {
                TestCallbackInNotifyCollectionChanged?.Invoke(this);

                pending = _pendingArgs;
                if (alwaysNotify && null == pending)
                {
                    pending = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
                }

                _pendingArgs = null;
                // Reset before any event is raised, so changes made by handlers are counted from
                // zero.
                _pendingChanges = 0;

                bool didNotify = false;

                if (ItemChanges.Any())
                {
                    try
                    {
                        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));

                        didNotify = true;

                        // Replayed through the override, so each event is checked against the
                        // suspension flag again and raised under `locker`.
                        foreach (var itemChangeArgs in ItemChanges)
                        {
                            OnCollectionChanged(itemChangeArgs);
                        }
                        ItemChanges.Clear();
                    }
                    catch (System.Exception e)
                    {
                        // On any failure the remaining queued events are dropped and the error is
                        // logged, so a later flush does not replay them.
                        ItemChanges.Clear();
                        _logger.Error(e);
                    }
                }

                if (null != pending)
                {
                    // Skips the property changes if the item replay already raised them.
                    if (false == didNotify)
                    {
                        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                    }

                    try
                    {
                        // Raised on the base directly, bypassing both the suspension check and
                        // `locker`; an exception from a handler is logged as a warning.
                        base.OnCollectionChanged(pending);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "base.OnCollectionChanged threw - this can happen in a race with the collection being disposed.");
                    }
                }
            }
        }
        /// <summary>
        /// Always raises something: the pending event if there is one, otherwise a Reset.
        /// </summary>
        protected void NotifyCollectionChanged()
        {
            NotifyCollectionChanged(true);
        }

        protected void NotifyCollectionChangedIfPending()
        {
            NotifyCollectionChanged(false);
        }

        /// <summary>
        /// Raises the given event, or a Reset when none is given. It does not change the contents
        /// and does not check the suspension flag.
        /// </summary>
        public void NotifyElementsChangedInCurrentList(System.Collections.Specialized.NotifyCollectionChangedEventArgs e = null)
        {
            lock (locker)
            {
                if (null == e)
                {
                    e = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
                }
                try
                {
                    base.OnCollectionChanged(e);
                }
                catch (NotSupportedException ex)
                {
                    _logger.Error(ex, "If locker is non-null this should be allowed - locker type: {0}", locker?.GetType()?.Name);
                }
            }
        }

        protected virtual void InternalAppend(IEnumerable<T> items, CancellationToken? token = null)
        {
            // The LockUnlock scope with id 0 wraps the whole batch.
            using (new LockUnlock(this, 0))
            {
                try
                {
                    if (null != items && items.Any())
                    {
                        foreach (var item in items)
                        {
                            // Cancellation is checked before each item; items already added stay
                            // in the collection and are still notified.
                            if (token?.IsCancellationRequested == true)
                            {
                                break;
                            }

                            // Items.Add writes to the wrapped list without raising an event, so
                            // the Add is recorded first, with its index at the end of the list.
                            SetAddedItem(item, Items.Count);
                            Items.Add(item);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception while enumerating or adding is logged; items added before it
                    // stay in the collection.
                    _logger.Error(ex, "Error while appending items.");
                }
            }
        }

        /// <summary>
        /// Lets a single item or an array go through the virtual overload, so derived overrides
        /// apply.
        /// </summary>
        protected void InternalAppend(params T[] items)
        {
            InternalAppend(items, null);
        }

        public virtual void Append(IEnumerable<T> items)
        {
            lock (locker)
            {
                InternalAppend(items);
            }
        }

        public void Append(params T[] items)
        {
            lock (locker)
            {
                InternalAppend(items);
            }
        }

        protected virtual bool InternalClearItems(bool onlyIfNeeded = false)
        {
            bool itemsWereCleared = false;
            // With onlyIfNeeded, an empty collection is left alone and no Reset is raised. The
            // result tells whether a clear happened.
            if (!onlyIfNeeded || Items.Any())
            {
                // ObservableCollection's clear raises a Reset, which passes through
                // OnCollectionChanged and may become pending.
                base.ClearItems();
                itemsWereCleared = true;
            }

            return itemsWereCleared;
        }

        public bool ValidateAndAppend(Func<bool> validator, bool clearBeforeAppend, IEnumerable<T> items, CancellationToken? token = null)
        {
            bool appended = false;

            lock (locker)
            {
                // True only when a validator is given, it returns true, and the token, if any, is
                // not cancelled; a null validator therefore blocks the append. The result stays
                // true even if cancellation later stops the append part way.
                appended = true == validator?.Invoke() && token?.IsCancellationRequested != true;
                if (appended)
                {
                    if (clearBeforeAppend)
                    {
                        // Clears only a non-empty collection, so an already empty one raises no
                        // Reset.
                        InternalClearItems(true);
                    }

                    InternalAppend(items, token);
                }
            }

            return appended;
        }

        public bool ValidateAndAppend(Func<bool> validator, bool clearBeforeAppend, params T[] items)
        {
            return ValidateAndAppend(validator, clearBeforeAppend, items, null);
        }

        protected override void ClearItems()
        {
            // Goes through the virtual InternalClearItems, so derived classes reset their own
            // state on Clear.
            lock (locker)
            {
                InternalClearItems(false);
            }
        }

        public bool ClearIfNeeded()
        {
            bool cleared = false;
            lock (locker)
            {
                cleared = InternalClearItems(true);
            }
            return cleared;
        }

        public virtual List<T> CopyToList()
        {
            lock (locker)
            {
                // Returns a snapshot taken under the lock, which callers can enumerate while the
                // collection keeps changing.
                return this.ToList();
            }
        }

        public virtual int GetCount()
        {
            lock (locker)
            {
                return Count;
            }
        }



        public virtual T GetFirstOrDefault(Func<T, bool> test)
        {
            lock (locker)
            {
                return this.FirstOrDefault(test);
            }
        }

        public virtual bool HasAny(Func<T, bool> predicate)
        {
            lock (locker)
            {
                return this.Any(predicate);
            }
        }

        public virtual bool HasValue(T value)
        {
            lock (locker)
            {
                return Contains(value);
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (locker)
            {
                base.RemoveItem(index);
            }
        }

        public void RemoveValue(T value)
        {
            lock (locker)
            {
                Remove(value);
            }
        }

        /// <summary>
        /// Reads the count under the lock and reports whether the collection has no items.
        /// </summary>
        public bool IsEmailListEmpty()
        {
            lock (locker)
            {
                return 0 == Count;
            }
        }
    }
}
