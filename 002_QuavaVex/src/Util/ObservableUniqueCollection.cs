/*
 * Keeps a collection keyed by each item's GetUniqueId value, tracking the ids of current items in
 * a HashSet. Appending an item with a known id copies its data into the existing item through
 * ShallowCopy instead of adding an entry. The same check applies to Insert and SetItem from the
 * ObservableCollection API. Bulk update, full replace, and removal by id, id prefix or allow-list
 * each run under `locker` and inside a LockUnlock scope. They mutate Items directly and record
 * adds and removes for the batched notification, so the id set must change together with Items on
 * every path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuavaVex.Util
{
    public class ObservableUniqueCollection<T> : ObservableCollectionWithAppend<T> where T : IUniqueIdAndShallowCopyable
    {
        /// <summary>
        /// Ids of the items currently in Items. Every add, remove, clear and id-changing copy
        /// updates it.
        /// </summary>
        private HashSet<string> _knownIds = new HashSet<string>();

        /// <summary>
        /// Passes null to the base so the base constructor appends nothing; the items are appended
        /// here instead.
        /// </summary>
        public ObservableUniqueCollection(IEnumerable<T> inCollection = null) : base(null)
        {
            if (null != inCollection)
            {
                Append(inCollection);
            }
        }
        protected override void InternalAppend(IEnumerable<T> items, CancellationToken? token = null)
        {
            using (new LockUnlock(this, 0))
            {
                try
                {
                    if (null != items && items.Any())
                    {
                        IDictionary<string, T> rowsToUpdate = new Dictionary<string, T>();
                        foreach (var item in items)
                        {
                            var uniqueId = item.GetUniqueId();
                            // A known id becomes an in-place update. If an id occurs several times
                            // among the known ones, the last entry wins in rowsToUpdate.
                            if (_knownIds.Contains(uniqueId))
                            {
                                rowsToUpdate[uniqueId] = item;
                            }
                            else
                            {
                                // The id is registered immediately, so a repeat later in the same
                                // batch is treated as an update. Example: with A unknown, batch
                                // [A1, B, A2] appends A1 and B, then copies A2 into A1.
                                SetAddedItem(item, Items.Count);
                                _knownIds.Add(uniqueId);
                                Items.Add(item);
                            }
                        }

                        if (rowsToUpdate.Count > 0)
                        {
                            var locatedCount = 0;
                            var listIndex = 0;
                            foreach (var item in Items)
                            {
                                var unused = item.GetUniqueId();
                                if (rowsToUpdate.TryGetValue(item.GetUniqueId(), out T newerItem))
                                {
                                    InternalShallowCopy(item, newerItem);
                                    SetModifiedItem(item, listIndex);

                                    // Ends the scan once every id in rowsToUpdate has been found.
                                    if (++locatedCount >= rowsToUpdate.Count)
                                    {
                                        break;
                                    }
                                }
                                ++listIndex;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex, "Error while appending items.");
                }
            }
        }

        public virtual void AppendUniqueOnly(IEnumerable<T> newItems)
        {
            lock (locker)
            {
                IEnumerable<T> filteredItems = null;
                if (newItems != null)
                {
                    // Where is lazy, so the known-id check runs while InternalAppend enumerates.
                    // An id appended earlier in the same call is filtered out, so a repeat is
                    // skipped rather than copied over. Items whose id was already known are
                    // neither appended nor updated.
                    filteredItems = newItems.Where(item => !_knownIds.Contains(item.GetUniqueId()));
                }
                if (filteredItems != null && filteredItems.Any())
                {
                    InternalAppend(filteredItems);
                }
            }
        }

        /// <summary>
        /// Hides the base overload but behaves the same, dispatching to this class's
        /// InternalAppend.
        /// </summary>
        public new void Append(params T[] items)
        {
            lock (locker)
            {
                InternalAppend(items);
            }
        }

        /// <summary>
        /// Makes one pass over Items, copying matching entries from rowsToUpdate. With
        /// removeNonMatchesInObservable, unmatched items are collected and removed after the loop,
        /// since Items cannot change during foreach. With reduceRowsToUpdate, matched ids are
        /// removed from the dictionary, leaving only the ids that were not found.
        /// </summary>
        private void InternalUpdateAndClean(Dictionary<string, T> rowsToUpdate, bool removeNonMatchesInObservable = false, bool reduceRowsToUpdate = false)
        {
            using (new LockUnlock(this, 0))
            {
                try
                {
                    IList<T> nonMatching = new List<T>();
                    var listIndex = 0;
                    foreach (var item in Items)
                    {
                        string itemId = item.GetUniqueId();

                        if (rowsToUpdate.TryGetValue(itemId, out T rowToAdd))
                        {
                            InternalShallowCopy(item, rowToAdd);
                            SetModifiedItem(item, listIndex);
                            if (reduceRowsToUpdate)
                            {
                                rowsToUpdate.Remove(itemId);
                            }
                        }
                        else if (removeNonMatchesInObservable)
                        {
                            nonMatching.Add(item);
                        }

                        ++listIndex;
                    }
                    foreach (var item in nonMatching)
                    {
                        _knownIds.Remove(item.GetUniqueId());
                        // IndexOf is taken at removal time, so each reported index matches the
                        // list after earlier removals.
                        SetRemovedItem(item, Items.IndexOf(item));
                        Items.Remove(item);
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex, "Error while updating items.");
                }
            }
        }
        /// <summary>
        /// Updates matching items in place only. Unmatched items stay, and the caller's dictionary
        /// is not modified.
        /// </summary>
        public void Update(Dictionary<string, T> rowsToUpdate)
        {
            lock (locker)
            {
                InternalUpdateAndClean(rowsToUpdate);
            }
        }

        public void FullReplace(Func<bool> validator, IDictionary<string, T> rows)
        {
            lock (locker)
            {
                // A null validator, or one returning false, leaves the collection unchanged.
                if (true == validator?.Invoke())
                {
                    // Copied so the caller's dictionary is not reduced. Example: with items A, B,
                    // C and rows {B, D}, B is updated and A and C are removed. tmp is left holding
                    // D, which is then appended.
                    var tmp = new Dictionary<string, T>(rows);
                    InternalUpdateAndClean(tmp, true, true);
                    InternalAppend(tmp.Values);
                }
            }
        }

        private void InternalRemoveMatchedIds(HashSet<string> toRemove)
        {
            using (new LockUnlock(this, 0))
            {
                if (toRemove.Count > 0)
                {
                    // Walks backwards so RemoveAt does not shift the indices still to visit. i
                    // counts the ids still to find and ends the loop early when it reaches 0.
                    for (int i = toRemove.Count, index = Items.Count - 1; index >= 0 && i > 0; --index)
                    {
                        var id = Items[index].GetUniqueId();
                        if (toRemove.Contains(id))
                        {
                            SetRemovedItem(Items[index], index);
                            Items.RemoveAt(index);
                            _knownIds.Remove(id);
                            --i;
                        }
                    }
                }
            }
        }
        public void Remove(IEnumerable<string> ids, Func<bool> validator = null)
        {
            lock (locker)
            {
                try
                {
                    // Unlike FullReplace, a null validator allows the removal; only an explicit
                    // false blocks it. Ids not in the collection are ignored.
                    if (false != validator?.Invoke() && ids != null && ids.Any())
                    {
                        HashSet<string> toRemove = new HashSet<string>();
                        foreach (var id in ids)
                        {
                            if (_knownIds.Contains(id))
                            {
                                _knownIds.Remove(id);
                                toRemove.Add(id);
                            }
                        }
                        InternalRemoveMatchedIds(toRemove);
                    }
                }
                catch (System.Exception ex)
                {
                    // After a failure a Reset notification is forced, so listeners resync with
                    // whatever state was left.
                    _logger.Error(ex, "Error while appending items.");
                    NotifyCollectionChanged();
                }
            }
        }

        public void Remove(Func<bool> validator, params string[] ids)
        {
            Remove(ids, validator);
        }

        public void RemoveIdPrefixes(HashSet<string> prefixIds)
        {
            lock (locker)
            {
                try
                {
                    if (true == prefixIds?.Any())
                    {
                        // Every id is cut to the length of one prefix taken from the set, so
                        // matching relies on the prefixes sharing that length. An id no longer
                        // than that is compared whole. Example: prefix "ab" matches "ab12" through
                        // "ab", while "a" is compared as "a" and kept.
                        var firstPrefix = prefixIds.First();
                        var prefixLen = firstPrefix.Length;
                        var toRemove = new HashSet<string>();
                        foreach (var item in Items)
                        {
                            var id = item.GetUniqueId();
                            var shortId = id.Length <= prefixLen ? id : id.Substring(0, prefixLen);
                            if (prefixIds.Contains(shortId))
                            {
                                toRemove.Add(id);
                            }
                        }
                        InternalRemoveMatchedIds(toRemove);
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex, "Error while appending items.");
                    NotifyCollectionChanged();
                }
            }
        }

        public void RemoveIdPrefixes(IEnumerable<string> prefixIds)
        {
            RemoveIdPrefixes(new HashSet<string>(prefixIds));
        }
        public void RemoveIdPrefixes(params string[] prefixIds)
        {
            RemoveIdPrefixes(new HashSet<string>(prefixIds));
        }

        /// <summary>
        /// Removes every item whose id is not in goodIds, walking backwards so removals do not
        /// disturb indices still to visit. A null set throws inside the try and is logged.
        /// </summary>
        public void RemoveNonMatches(HashSet<string> goodIds)
        {
            lock (locker)
            {
                using (new LockUnlock(this, 0))
                {
                    try
                    {
                        for (int index = Items.Count - 1; index >= 0; --index)
                        {
                            var item = Items[index];
                            var id = item.GetUniqueId();
                            if (!goodIds.Contains(id))
                            {
                                SetRemovedItem(item, index);
                                Items.RemoveAt(index);
                                _knownIds.Remove(id);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error(ex, "Error while RemoveNonMatches items.");
                    }
                }
            }
        }
        public void RemoveNonMatches(params string[] goodIds)
        {
            var hashedGoodIds = new HashSet<string>();
            foreach (var item in goodIds)
            {
                if (!hashedGoodIds.Contains(item))
                {
                    hashedGoodIds.Add(item);
                }
            }
            RemoveNonMatches(hashedGoodIds);
        }

        protected override bool InternalClearItems(bool onlyIfNeeded = false)
        {
            // Cleared on every call, even when onlyIfNeeded leaves an empty Items untouched.
            _knownIds.Clear();
            return base.InternalClearItems(onlyIfNeeded);
        }

        protected override void InsertItem(int index, T item)
        {
            lock (locker)
            {
                // A duplicate id is not inserted. InternalAppend treats it as known and copies its
                // data into the existing item, so the index is ignored.
                if (_knownIds.Contains(item.GetUniqueId()))
                {
                    InternalAppend(item);
                }
                else
                {
                    _knownIds.Add(item.GetUniqueId());
                    base.InsertItem(index, item);
                }
            }
        }

        protected override void RemoveItem(int index)
        {
            lock (locker)
            {
                // The id is dropped before the base removal takes the item out.
                _knownIds.Remove(this[index].GetUniqueId());
                base.RemoveItem(index);
            }
        }

        protected override void SetItem(int index, T item)
        {
            try
            {
                string origId = this[index].GetUniqueId();
                // If the new id belongs to a different item, that item is updated in place through
                // Append and the slot at index keeps its current item. Otherwise the id set swaps
                // the old id for the new one before the base replaces the item.
                if (_knownIds.Contains(item.GetUniqueId()) && item.GetUniqueId() != origId)
                {
                    Append(item);
                }
                else
                {
                    lock (locker)
                    {
                        _knownIds.Remove(origId);
                        _knownIds.Add(item.GetUniqueId());
                        base.SetItem(index, item);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as an index outside the list, falls back to Append, which
                // adds the item or updates the one with its id.
                Append(item);
            }
        }

        /// <summary>
        /// ShallowCopy may change an item's id, so the id is read before and after, and the set is
        /// updated when it differs.
        /// </summary>
        private void InternalShallowCopy(T currentItem, T newItem)
        {
            var oldCachedId = currentItem.GetUniqueId();
            currentItem.ShallowCopy(newItem);
            var newCachedId = currentItem.GetUniqueId();
            if (oldCachedId != newCachedId)
            {
                _knownIds.Remove(oldCachedId);
                _knownIds.Add(newCachedId);
            }
        }


        /// <summary>
        /// Copies item's data into the existing item at index without taking `locker`. Any
        /// exception, including an out-of-range index, is swallowed and nothing changes.
        /// </summary>
        public virtual void ReplaceItem(int index, T item)
        {
            try
            {
                InternalShallowCopy(Items[index], item);
            }
            catch (Exception)
            {

            }
        }
    }
}
