/*
 * Keeps one in-memory, ordered carousel of toolbar items and eight static slots in step with the
 * user database, stored preferences and a downloaded published toolbar. Construction builds
 * defaults from resource strings, fills the carousel from published items or those defaults, fills
 * the static slots, and starts the published JSON download. The download callback replaces
 * published entries when the content hash changes. Sign-in rebuilds the carousel from stored
 * entries and reconciles published ids, while sign-out and reset fall back to defaults. Mutations
 * share one static lock, and most of them rewrite the stored carousel order through StoreCarousel
 * afterwards.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.ViewModels;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using NuGet;

namespace QuavaVex.Util
{
    /// <summary>
    /// Reached only through Instance. The live list, the default list and the static slots are per
    /// instance, but the id counter and the lock are static.
    /// </summary>
    public class ToolbarHandler
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("ToolbarHandler.cs");

        /// <summary>
        /// Limits user additions to the carousel. Items from legacy import or publishing, and items
        /// put back without storing, bypass it. It also sizes the array that holds downloaded
        /// carousel items.
        /// </summary>
        public static readonly int MAX_CAROUSEL_ITEMS = 25;
        /// <summary>
        /// A longer label is cut to MAX_TITLE_LENGTH - 1 characters plus an ellipsis, so the stored
        /// label is exactly this long.
        /// </summary>
        public static readonly int MAX_TITLE_LENGTH = 10;
        /// <summary>
        /// Number of static slots. Published Priority and downloaded sortIndex are 1-based
        /// positions into these slots.
        /// </summary>
        public static readonly int ITEMS_IN_STATIC = 8;
        /// <summary>
        /// Default items get ids 10 to 21 from InitDefaultItemList, so any stored entry id below
        /// this value is looked up among the defaults in UserLoggedIn.
        /// </summary>
        public static readonly int INITIAL_USER_ID = 1000; // Start userdefined items at this ID

        /// <summary>
        /// Filled by InitStaticWithDefaultItems at index Priority - 1 and read by the GetStatic*
        /// methods with a 1-based position.
        /// </summary>
        ToolbarItemData[] PublishedStaticItems;

        /// <summary>
        /// Next id handed out by the public AddItemToCarousel. It is raised past any restored
        /// item's Uid and, on sign-in, past the last stored entry id.
        /// </summary>
        static int _nextItemID = INITIAL_USER_ID;

        /// <summary>
        /// Live carousel order, with index 0 at the front. Views bind to it through its default
        /// collection view, which RefreshAttachedView refreshes.
        /// </summary>
        public ObservableCollection<ToolbarItemData> ToolbarItemList { get; private set; }

        /// <summary>
        /// Monitor locks are re-entrant, so the public add can call the private add, which takes
        /// this lock again, without deadlocking.
        /// </summary>
        static private object _lock = new object();

        /// <summary>
        /// Built once from resources and never cleared. Reset and sign-out re-add carousel items
        /// from this list.
        /// </summary>
        private List<ToolbarItemData> DefaultItemList = new List<ToolbarItemData>();

        static private ToolbarHandler _instance = null;
        /// <summary>
        /// Created on first read. Creating it reads the database and starts a network download.
        /// </summary>
        static public ToolbarHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ToolbarHandler();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Net number of right shifts applied to the carousel. SetCarouselRotationOffset keeps it
        /// between 0 and Count - 1 when the list is not empty.
        /// </summary>
        private long _carouselOffset = 0;

        /// <summary>
        /// The defaults must exist before the carousel is filled, because
        /// InitCarouselWithDefaultItems falls back to DefaultItemList when nothing is published.
        /// </summary>
        private ToolbarHandler()
        {
            ToolbarItemList = new ObservableCollection<ToolbarItemData>();

            // Always initialize default items with the carousel so we can fill negative rotation area
            InitDefaultItemList();
            InitCarouselWithDefaultItems();
            InitStaticWithDefaultItems();
            // Returns at once if any carousel entries are already stored, so only a first run or
            // an emptied carousel fetches the published toolbar.
            DownloadToolbarJson();
        }

        /// <summary>
        /// Tries 12 numbered resource slots, 00 to 11. A slot with a blank label is skipped, so its
        /// id is left unused. For example, i = 3 reads CarouselCommand03 and creates item id 13.
        /// </summary>
        private void InitDefaultItemList()
        {
            for (int i = 0; i < 12; ++i)
            {
                string label = QuavaVex.ExtensionMethods.ExtensionMethods.GetResourceString(String.Format("CarouselCommand{0:D2}", i));
                if (!string.IsNullOrWhiteSpace(label))
                {
                    string targetUrl = QuavaVex.ExtensionMethods.ExtensionMethods.GetResourceString(String.Format("CarouselURL{0:D2}", i));
                    string iconPath = QuavaVex.ExtensionMethods.ExtensionMethods.GetResourceString(String.Format("CarouselIcon{0:D2}", i));
                    string publishedId = QuavaVex.ExtensionMethods.ExtensionMethods.GetResourceString(String.Format("CarouselPubId{0:D2}", i));

                    DefaultItemList.Add(new ToolbarItemData(10 + i,
                                          targetUrl, iconPath, label, "", "", false, ToolbarItemData.ItemSources.Unknown, "", publishedId));
                }
            }
        }

        /// <summary>
        /// Fills an empty PublishedId from a default item with the same label and URL. It returns
        /// true only when such a match is found, but it stores the item whenever the PublishedId
        /// was empty, match or not.
        /// </summary>
        private bool UpdatePubIdForExistingUser(ToolbarItemData itemData)
        {
            var rtnResult = false;

            if (itemData != null)
            {
                if (string.IsNullOrEmpty(itemData?.PublishedId))
                {
                    var defaultItem = DefaultItemList.FirstOrDefault(e => e.Label == itemData.Label && e.TargetURL == itemData.TargetURL);
                    if (defaultItem != null)
                    {
                        rtnResult = true;
                        itemData.PublishedId = defaultItem.PublishedId;
                    }

                    ToolbarItemModel.StoreItem(itemData);
                }
            }

            return rtnResult;
        }

        /// <summary>
        /// Rebuilds the carousel for the signed-in user. With no stored entries, the current
        /// defaults stay and the saved rotation is replayed. Otherwise the list is rebuilt entry by
        /// entry, published ids are reconciled, and published additions and removals are applied.
        /// </summary>
        public void UserLoggedIn()
        {
            // Without a stored carousel, InitCarouselWithDefaultItems re-adds items to a list that
            // may already hold them. The duplicate-Uid check in the private add skips any item
            // already present.
            if (ToolbarEntriesModel.GetEntryCount(Database.Instance.OpenUserContext()) == 0)
            {
                // No user-configured carousel. Migrate defaults.
                InitCarouselWithDefaultItems();
                // Migrate old rotation position
                var newOffset = PrefCache.Instance.GetPref("CarouselRotationOffset", (long)0);
                // The replay starts at offset 0 and shifts right once per saved step, so list
                // order and offset end up in agreement. With 5 items and a saved value of 3, the
                // first three items move to the back and the offset ends at 3. Each shift also
                // rewrites the stored carousel.
                SetCarouselRotationOffset(0);
                for (int i = 0; i < newOffset; i++)
                {
                    CarouselShiftRight();
                }
            }
            else
            {
                // The list is cleared so the order comes only from the stored entries, which are
                // appended in the order GetAllToolbarEntries returns them.
                ToolbarItemList.Clear();

                // New ids continue after the last stored entry, with INITIAL_USER_ID as the floor.
                // A last entry id of 12 would give 13, which is raised to 1000.
                _nextItemID = ToolbarEntriesModel.GetLastEntryID() + 1;

                // Make sure the next item ID is at least equal to the initial user ID
                if (_nextItemID < INITIAL_USER_ID)
                {
                    _nextItemID = INITIAL_USER_ID;
                }

                bool itemUpdated = false;

                foreach (ToolbarEntriesData entry in ToolbarEntriesModel.GetAllToolbarEntries())
                {
                    ToolbarItemData itemData = ToolbarItemModel.GetItem(entry.item_id);

                    // A stored item with a known source is put back as-is with storeItem false, so
                    // it is not written again and the size cap does not apply.
                    if (itemData != null && itemData.Source != (int)ToolbarItemData.ItemSources.Unknown)
                    {
                        // The private overload keeps entry.item_id as the Uid and does not move
                        // _nextItemID, which has already been set above.
                        AddItemToCarousel(entry.item_id, itemData.TargetURL, itemData.IconSource, itemData.Label, false, (ToolbarItemData.ItemSources)itemData.Source, null, itemData.FavIconUrl, itemData.AlternateIconUrl, false, itemData.TrackUrl, "", 10, itemData.PublishedId);
                    }
                    else if (entry.item_id < INITIAL_USER_ID)
                    {
                        // All default items are always stored in the DB, so we always check for those first
                        var defaultItem = DefaultItemList.Find(x => x.Uid == entry.item_id);

                        if (defaultItem != null)
                        {
                            // Items with an unknown source, or with no stored item row, are
                            // recovered from the defaults by id. An entry id of 1000 or more with
                            // no usable row is dropped from the live list.
                            AddItemToCarousel(defaultItem, false, ToolbarItemData.ItemSources.Unknown, false, true, "", 10, defaultItem.PublishedId);
                        }
                    }

                    // The published lookup runs first. UpdatePubIdForExistingUser then acts only
                    // if PublishedId is still empty. Either call sets the flag when it finds a
                    // match.
                    if (itemData != null)
                    {
                        itemUpdated |= UpdateToolbarItemsWithPublishedId(itemData);
                        itemUpdated |= UpdatePubIdForExistingUser(itemData);
                    }
                }

                // If one or more of the toolbar items were updated, re-evaluatte what we need to add to the carousel
                if (itemUpdated)
                {
                    // Runs only when a match changed an item's PublishedId or data, so that
                    // published items no longer matched by id can be offered.
                    AddNewItemsToCarousel();
                }

                // Runs after any additions, so a published item that was just added but is gone
                // from the published set is removed again in the same sign-in.
                RemoveUnpublishedItems();
            }
        }

        /// <summary>
        /// With no published items, it returns false and stores nothing. Otherwise an item without
        /// a PublishedId gets one from a published item with the same label and URL. An item with a
        /// PublishedId takes that published item's label, URL and icons. The item is stored in
        /// every case past the guard.
        /// </summary>
        private bool UpdateToolbarItemsWithPublishedId(ToolbarItemData itemData)
        {
            var rtnResult = false;

            var publishedItems = ToolbarItemModel.GetPublishedToolbarItems(true);
            if (publishedItems == null || !publishedItems.Any() || itemData == null)
            {
                return rtnResult;
            }

            //If we have previously stored this item, we'll try to find it's PublishedId by find another item with the same label and target URL.
            if (string.IsNullOrEmpty(itemData.PublishedId))
            {
                // Label and URL must both match exactly. Two published items with the same pair
                // resolve to the first one in the list.
                var publishedItem = publishedItems.FirstOrDefault(e => e.Label == itemData.Label && e.TargetURL == itemData.TargetURL);
                if (publishedItem != null)
                {
                    rtnResult = true;
                    itemData.PublishedId = publishedItem.PublishedId;
                }
            }
            else
            {
                //If we have a PublishedId, we'll search for a matching publishedItem r update all of the data in this item to match the published item. This will allow us
                //to make design and url changes live after a user has downloaded the item.
                var publishedItem = publishedItems.FirstOrDefault(e => e.PublishedId == itemData.PublishedId);
                if (publishedItem != null)
                {
                    rtnResult = true;
                    itemData.Label = publishedItem.Label;
                    itemData.TargetURL = publishedItem.TargetURL;
                    itemData.IconSource = publishedItem.IconSource;
                    itemData.AlternateIconUrl = publishedItem.AlternateIconUrl;
                }
            }
            
            // The write happens even when no match was found.
            ToolbarItemModel.StoreItem(itemData);

            return rtnResult;
        }

        /// <summary>
        /// Appends published items that meet three conditions: no stored item carries their
        /// PublishedId, the user has not deleted them (their id is not in DeletedToolbarIds), and
        /// no stored item has the same label and URL.
        /// </summary>
        private void AddNewItemsToCarousel()
        {
            List<ToolbarItemData> publishedItems = ToolbarItemModel.GetPublishedToolbarItems(true);

            if (!publishedItems.Any())
            {
                return;
            }

            var deletedPublishedItems = PrefCache.Instance.GetPref("DeletedToolbarIds", "");
            // DeletedToolbarIds is a comma-joined list. Empty entries are dropped, so "a,,b"
            // yields the two ids "a" and "b".
            var deletedPublishedArray = deletedPublishedItems.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

            foreach (ToolbarItemData item in publishedItems)
            {
                if (ToolbarItemModel.GetItemByPublishedId(item.PublishedId) == null && !deletedPublishedArray.Contains(item.PublishedId) 
                    && !IsDuplicate(item, Database.Instance.OpenUserContext()))
                {
                    // storeItem is false, so the item is added only to the live list. The
                    // Published source also bypasses the size cap.
                    AddItemToCarousel(item, false, ToolbarItemData.ItemSources.Published, false, true, "", 10, item.PublishedId);
                }
            }
        }

        /// <summary>
        /// Removes live items whose PublishedId is no longer in the published set. Items without a
        /// PublishedId are never touched. Each removal also adds the id to DeletedToolbarIds
        /// through RemoveItemFromCarousel.
        /// </summary>
        private void RemoveUnpublishedItems()
        {
            List<ToolbarItemData> publishedItems = ToolbarItemModel.GetPublishedToolbarItems(true);

            // The loop runs over a copy because RemoveItemFromCarousel changes ToolbarItemList,
            // and changing a collection while enumerating it throws InvalidOperationException.
            List<ToolbarItemData> carouselItems = new List<ToolbarItemData>(ToolbarItemList);

            foreach (ToolbarItemData item in carouselItems)
            {
                // Carousel items that came from Published originally should have their PublishedId, so use that to remove them
                if (!string.IsNullOrEmpty(item.PublishedId) && publishedItems.FirstOrDefault(t => t.PublishedId == item.PublishedId) == null)
                {
                    // If the original ToolbarItemReference is there, we know we had a Published item removed and need to remove the
                    // item itself, and also record it's PublishedId so we don't keep bringing it back.
                    RemoveItemFromCarousel(item.Uid);
                }
            }
        }

        /// <summary>
        /// Shrinks DeletedToolbarIds to the ids still present in the published set. For example,
        /// "a,b" with only b still published becomes "b". With nothing published, the preference is
        /// left as it is.
        /// </summary>
        private void RemoveOldDeletedPublishedItems()
        {
            List<ToolbarItemData> publishedItems = ToolbarItemModel.GetPublishedToolbarItems(true);
            if (!publishedItems.Any())
            {
                return;
            }

            var deletedPublishedItems = PrefCache.Instance.GetPref("DeletedToolbarIds", "");
            var deletedPublishedArray = deletedPublishedItems.Split(',').ToList();
            var newDeletedPublishedItems = new List<string>();

            foreach (var item in deletedPublishedArray)
            {
                if (publishedItems.FirstOrDefault(t => t.PublishedId == item) != null)
                {
                    newDeletedPublishedItems.Add(item);
                }
            }

            PrefCache.Instance.SetPref("DeletedToolbarIds", string.Join(",", newDeletedPublishedItems));
        }

        /// <summary>
        /// Replaces every stored entry with the current live order. Both arguments are passed to
        /// the model unchanged, so the whole order is rewritten on every call.
        /// </summary>
        public void StoreCarousel(Database.UserDbContext dbContext = null, bool defaultToolbar = false)
        {
            ToolbarEntriesModel.RemoveAllEntries(dbContext, defaultToolbar);
            ToolbarEntriesModel.StoreEntriesList(ToolbarItemList, dbContext, defaultToolbar);
        }

        /// <summary>
        /// Only the live list changes. The rotation offset, the id counter and stored data are left
        /// as they are.
        /// </summary>
        public void UserLoggedOut()
        {
            ToolbarItemList.Clear();
            InitCarouselWithDefaultItems();
        }

        /// <summary>
        /// Wipes stored entries and items, rebuilds carousel and static slots from published or
        /// default items, and forgets user deletions so published items can return.
        /// </summary>
        public void ResetCarousel(bool showWarning)
        {
            if (showWarning)
            {
                var result = MessageBox.Show(Resources.ResetCarouselWarning, Resources.ResetCarouselWarningCaption, MessageBoxButton.YesNo);
                // Any answer other than Yes returns before anything has changed.
                if (System.Windows.MessageBoxResult.Yes != result)
                {
                    return;
                }
            }

            // Wipe the database entries then the live list
            ToolbarEntriesModel.RemoveAllEntries();
            // Entries are removed before items, followed by the live list. The order of the two
            // database calls is kept as it is.
            ToolbarItemModel.RemoveAllItems();
            ToolbarItemList.Clear();

            // Add back in defaults
            InitCarouselWithDefaultItems();
            InitStaticWithDefaultItems();
            MainWindowViewModel.GetWindowViewModel.UpdateStaticItems();

            // With the deletion list gone, the next AddNewItemsToCarousel can bring back published
            // items the user had removed.
            PrefCache.Instance.DeletePref("DeletedToolbarIds");
            // Set after the list has been refilled, so the offset matches the fresh default order.
            SetCarouselRotationOffset(0);
        }

        /// <summary>
        /// Removes only published entries and items, then rebuilds from whatever remains published
        /// or from the defaults. DownloadToolbarJsonComplete passes false for both flags, because
        /// it refreshes the UI and stores the new hash itself.
        /// </summary>
        public void ResetPublishedToolbar(bool updateUI = true, bool resetHash = true)
        {
            // Wipe the database entries then the live list
            ToolbarEntriesModel.RemoveAllEntries(null, true);
            ToolbarItemModel.RemoveAllPublishedItems();
            ToolbarItemList.Clear();

            // Add back in defaults
            InitCarouselWithDefaultItems();
            InitStaticWithDefaultItems();

            SetCarouselRotationOffset(0);
            if (updateUI)
            {
                MainWindowViewModel.GetWindowViewModel.UpdateStaticItems();
            }
            
            if (resetHash)
            {
                // Removing the stored hash means the next download is processed even if its
                // content has not changed.
                PrefCache.Instance.DeletePref("CurrentPublishedToolbarHash", true);
            }
        }

        public int CarouselItemCount()
        {
            return ToolbarItemList.Count();
        }

        public long GetCarouselRotationOffset()
        {
            return _carouselOffset;
        }

        /// <summary>
        /// Values past either end wrap around. With 5 items, -1 becomes 4, 5 becomes 0 and 3 stays
        /// 3. The value is saved only while signed in, so a signed-out rotation lives only in
        /// memory.
        /// </summary>
        public void SetCarouselRotationOffset(long newOffset)
        {
            if (newOffset < 0)
            {
                _carouselOffset = ToolbarItemList.Count - 1;
            }
            else if (newOffset >= ToolbarItemList.Count)
            {
                _carouselOffset = 0;
            }
            else
            {
                _carouselOffset = newOffset;
            }

            if (UserAccount.Active.IsSignedIn)
            {
                PrefCache.Instance.SetPref("CarouselRotationOffset", _carouselOffset);
            }
        }

        /// <summary>
        /// Moves the last item to the front and lowers the offset. [A,B,C] at offset 0 becomes
        /// [C,A,B] at offset 2. The list must not be empty, because index Count - 1 is read first.
        /// </summary>
        public void CarouselShiftLeft()
        {
            lock (_lock)
            {
                // LIFO implementation

                // Take the back item and move to the front
                ToolbarItemData item = ToolbarItemList[ToolbarItemList.Count - 1];
                ToolbarItemList.RemoveAt(ToolbarItemList.Count - 1);
                ToolbarItemList.Insert(0, item);

                SetCarouselRotationOffset(GetCarouselRotationOffset() - 1);

                StoreCarousel();
            }
        }

        /// <summary>
        /// Moves the front item to the back and raises the offset. Add runs before RemoveAt, so
        /// [A,B,C] briefly becomes [A,B,C,A] and then [B,C,A], with the offset going from 0 to 1.
        /// The list must not be empty.
        /// </summary>
        public void CarouselShiftRight()
        {
            lock (_lock)
            {
                // FIFO implementation

                // Take the front item and move to the back
                ToolbarItemData item = ToolbarItemList[0];
                ToolbarItemList.Add(item);
                ToolbarItemList.RemoveAt(0);

                SetCarouselRotationOffset(GetCarouselRotationOffset() + 1);

                StoreCarousel();
            }
        }

        /// <summary>
        /// Returns null for a negative position or one at or past the end.
        /// </summary>
        public ToolbarItemData GetCarouselItemAtPosition(int position)
        {
            // Ignore position request outside of actual list size
            if (position < 0 || position >= ToolbarItemList.Count())
            {
                return null;
            }

            return ToolbarItemList[position];
        }

        public ToolbarItemData GetCarouselItemWithID(int inputID)
        {
            ToolbarItemData result = null;
            try
            {
                // An unknown id gives FirstOrDefault null, IndexOf(null) gives -1, and the method
                // returns null. Any exception is logged and also yields null.
                var index = ToolbarItemList.IndexOf(ToolbarItemList.Where(item => item.Uid == inputID).FirstOrDefault());

                // Ignore request outside actual list size
                if (index >= 0 && index < ToolbarItemList.Count())
                {
                    result = ToolbarItemList[index];
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while looking up item from ID");
            }
            return result;
        }

        /// <summary>
        /// Unknown ids do nothing. A removed item is taken out of the list, its stored item is
        /// deleted, the order is rewritten and its PublishedId is recorded as deleted.
        /// Non-published icon files are then removed.
        /// </summary>
        public void RemoveItemFromCarousel(int inputID)
        {
            lock (_lock)
            {
                // Find item with this ID and remove
                var itemToRemove = ToolbarItemList.SingleOrDefault(item => item.Uid == inputID);
                if (null != itemToRemove)
                {
                    ToolbarItemList.Remove(itemToRemove);
                    ToolbarItemModel.DeleteItem(inputID);
                    StoreCarousel();

                    // A comma is added only when the list already has content. An empty preference
                    // plus "b" gives "b", and "a" plus "b" gives "a,b".
                    var deletedPublishedItems = PrefCache.Instance.GetPref("DeletedToolbarIds", "");
                    if (!string.IsNullOrEmpty(deletedPublishedItems))
                    {
                        deletedPublishedItems += ",";
                    }
                    deletedPublishedItems += itemToRemove.PublishedId;

                    PrefCache.Instance.SetPref("DeletedToolbarIds", deletedPublishedItems);

                    if (string.IsNullOrEmpty(itemToRemove.PublishedId) && System.IO.File.Exists(itemToRemove.IconSource))
                    {
                        // Non-default icon items, we want to delete the icon after removal
                        // Default items may share icon source so don't delete those
                        try
                        {
                            System.IO.File.Delete(itemToRemove.IconSource);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Exception while deleting carousel icon.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the item up to offset places, moving each passed neighbour one step back into the
        /// gap. Moves stop at either end of the list. [A,B,C,D] with A and offset 2 becomes
        /// [B,C,A,D], and an offset of 10 would put A last.
        /// </summary>
        public void MoveToolbarItem(int inputID, int offset)
        {
            lock (_lock)
            {
                // Find the item with this ID
                int oldIndex = ToolbarItemList.IndexOf(ToolbarItemList.Where(item => item.Uid == inputID).FirstOrDefault());
                if (-1 == oldIndex)
                {
                    return;
                }

                ToolbarItemData movedItem = ToolbarItemList[oldIndex];

                // Each step copies the next item down one place. The moved item is written once,
                // at the final index, after the loops.
                while (offset > 0 && oldIndex < (ToolbarItemList.Count - 1))
                {
                    ToolbarItemList[oldIndex] = ToolbarItemList[oldIndex + 1];

                    offset--;
                    oldIndex++;
                }

                while (offset < 0 && oldIndex > 0)
                {
                    ToolbarItemList[oldIndex] = ToolbarItemList[oldIndex - 1];

                    offset++;
                    oldIndex--;
                }

                ToolbarItemList[oldIndex] = movedItem;

                StoreCarousel();
            }
        }

        public void MoveToolbarItemBefore(int inputID, int insertBeforeId)
        {
            lock (_lock)
            {
                // Find the item with this ID
                int moveIndex = ToolbarItemList.IndexOf(ToolbarItemList.Where(item => item.Uid == inputID).FirstOrDefault());
                if (-1 == moveIndex)
                {
                    return;
                }

                ToolbarItemData movedItem = ToolbarItemList[moveIndex];

                // Find the index to insert
                int insertIndex = ToolbarItemList.IndexOf(ToolbarItemList.Where(item => item.Uid == insertBeforeId).FirstOrDefault());
                if (-1 == insertIndex)
                {
                    return;
                }

                // [A,B,C,D] moving A before C removes A at index 0, giving [B,C,D]. A is then
                // inserted at 2 - 1 = 1, giving [B,A,C,D]. Moving an item before itself puts it
                // back where it was.
                ToolbarItemList.RemoveAt(moveIndex);
                // A target after the moved item has shifted down one place with the removal
                ToolbarItemList.Insert(moveIndex < insertIndex ? insertIndex - 1 : insertIndex, movedItem);

                StoreCarousel();
            }
        }

        // Add the given item to the toolbar
        private bool AddItemToCarousel(ToolbarItemData item, bool storeItem = true, ToolbarItemData.ItemSources source = ToolbarItemData.ItemSources.Unknown, bool showErrorMessages = false, bool trackUrl = false, string inputOptions = "", int priority = 10, string publishedID = "")
        {
            // Keeps new ids above any restored or default item. Restoring Uid 1005 while the
            // counter is 1000 raises it to 1006.
            if (item.Uid >= _nextItemID)
            {
                _nextItemID = item.Uid + 1;
            }

            // Always passes a null dbContext and an empty alternate icon URL. Any AlternateIconUrl
            // held by the item is not carried into the new list item.
            return AddItemToCarousel(item.Uid, item.TargetURL, item.IconSource, item.Label, storeItem, source, null, item.FavIconUrl, "", showErrorMessages, trackUrl, inputOptions, priority, publishedID);
        }

        // Add a new item to the toolbar
        // Return value is the unique ID to name this entry, or -1 if failed
        public int AddItemToCarousel(string targetURL, string iconURL, string label, bool storeItem = true, ToolbarItemData.ItemSources source = ToolbarItemData.ItemSources.Unknown, Database.UserDbContext dbContext = null, string favIcon = "", bool showErrorMessages = false, bool trackUrl = false, string inputOptions = "", int priority = 10, string publishedID = "")
        {
            // The candidate id is returned whether or not the add succeeds. The counter advances
            // only on success, so a rejected add leaves that id for the next call.
            int result = -1;

            lock (_lock)
            {
                // The id is read and advanced under the lock, so two concurrent callers cannot
                // both use the same id.
                int desiredID = _nextItemID;
                result = desiredID;

                // Commit and increment only if we got through the checks to actually add it
                if (AddItemToCarousel(desiredID, targetURL, iconURL, label, storeItem, source, dbContext, favIcon, "", showErrorMessages, trackUrl, inputOptions, priority, publishedID))
                {
                    _nextItemID++;
                }
            }
            return result;
        }

        // Add a new item to the toolbar given a specific ID
        // Return true if added, false if failed
        private bool AddItemToCarousel(int desiredID, string targetURL, string iconURL, string label, bool storeItem = true, ToolbarItemData.ItemSources source = ToolbarItemData.ItemSources.Unknown, Database.UserDbContext dbContext = null, string favIconUrl = "", string alternateIconUrl = "", bool showErrorMessages = false, bool trackUrl = false, string inputOptions = "", int priority = 10, string publishedID = "")
        {
            // Returns true only when a new item was created. That item is added to the live list
            // unless its options are static, and it is written to the database when storeItem is
            // set.
            bool returnVal = false;

            lock (_lock)
            {
                // Needs a non-null label. "Newsletters" has 11 characters, so it becomes
                // "Newslette" plus the ellipsis, 10 characters in all.
                if (MAX_TITLE_LENGTH < label.Length)
                {
                    label = label.Substring(0, MAX_TITLE_LENGTH - 1) + "…";
                }

                // An empty icon falls back to the shared default icon path. That path is also used
                // to build a BitmapImage.
                if (string.IsNullOrEmpty(iconURL))
                {
                    iconURL = FavIconHandler.DefaultIconPath;
                    BitmapImage defaultIconImage = new BitmapImage(new Uri(FavIconHandler.DefaultIconPath));
                }

                bool doInsert = true;
                // An id already in the live list is not inserted again. Control then falls through
                // to the limit message check, and the method returns false.
                if (-1 != ToolbarItemList.IndexOf(ToolbarItemList.Where(item => item.Uid == desiredID).FirstOrDefault()))
                {
                    doInsert = false;   // We don't insert duplicate unique IDs
                }

                if (doInsert)
                {
                    // The cap limits additions: items put back without storing (storeItem false) are not capped again
                    if (!storeItem || (ToolbarItemList.Count < MAX_CAROUSEL_ITEMS) ||
                        source == ToolbarItemData.ItemSources.LegacyImport ||
                        source == ToolbarItemData.ItemSources.Published ||
                        source == ToolbarItemData.ItemSources.FromPublished)
                    {
                        ToolbarItemData newItem = new ToolbarItemData(desiredID, targetURL, iconURL, label, favIconUrl, "", false, source, inputOptions, publishedID)
                        {
                            TrackUrl = trackUrl,
                            Priority = priority
                        };

                        // Only a stored legacy import is checked for duplicates, against stored
                        // items with the same label and URL. A duplicate returns false before the
                        // live list or the database is touched.
                        if (storeItem && source == ToolbarItemData.ItemSources.LegacyImport)
                        {
                            if (IsDuplicate(newItem, dbContext))
                            {
                                return returnVal;
                            }
                        }

                        // Static items are written to the database but kept out of the live
                        // carousel. InitStaticWithDefaultItems later places them in the static
                        // slots.
                        if (inputOptions != "static")
                        {
                            ToolbarItemList.Add(newItem);
                        }

                        if (storeItem)
                        {
                            // The Published flag is passed to both the item store and the entry
                            // rewrite. This is the same flag that ResetPublishedToolbar later uses
                            // to remove published rows only.
                            ToolbarItemModel.StoreItem(newItem, true, dbContext, source == ToolbarItemData.ItemSources.Published);
                            StoreCarousel(dbContext, source == ToolbarItemData.ItemSources.Published);
                        }

                        returnVal = true;

                        // The collection view is refreshed after every successful add, including
                        // items kept out of the live list.
                        RefreshAttachedView();

                        return returnVal;
                    }
                }

                // Shown only when the caller asked for messages and the list is at or over the
                // cap. A duplicate id with room left gives false with no message.
                if (showErrorMessages && ToolbarItemList.Count >= MAX_CAROUSEL_ITEMS)
                {
                    DialogHandler.ShowLanravexMessage(Resources.CarouselTooManyTitle, string.Format(Resources.CarouselTooManyMessage, MAX_CAROUSEL_ITEMS));
                }
            }

            return returnVal;
        }

        // Add an item to the carousel DB only, this is used when the carousel
        // is already fully in memory (i.e. we got new items from the Favorites
        // import and we want to write them out for next time)
        public bool AddItemToCarouselDB(string targetURL, string iconURL, string label, ToolbarItemData.ItemSources source = ToolbarItemData.ItemSources.Unknown, Database.UserDbContext dbContext = null)
        {
            // Writes an item straight to the stored carousel without changing the live list. It
            // returns true only if a new row was appended.
            bool appendedIfMissing = false;
            lock (_lock)
            {
                if (MAX_TITLE_LENGTH < label.Length)
                {
                    label = label.Substring(0, MAX_TITLE_LENGTH - 1) + "…";
                }

                if (string.IsNullOrEmpty(iconURL))
                {
                    iconURL = FavIconHandler.DefaultIconPath;
                }

                int entryCount = ToolbarEntriesModel.GetEntryCount(dbContext);
                int newID = 0;

                // If no entries saved, we need to start with our defaults
                // the live Carousel should already be populated with defaults
                // so we don't need to change that.
                if (entryCount == 0)
                {
                    ToolbarEntriesModel.StoreEntriesList(DefaultItemList, dbContext);

                    newID = entryCount + INITIAL_USER_ID;
                }
                else
                {
                    // Otherwise the new id is the last stored entry id plus one.
                    newID = ToolbarEntriesModel.GetLastEntryID(dbContext) + 1;
                }

                // The cap is checked against the entry count read before any defaults were
                // written. On a first write that count is 0, so the item always fits.
                if ((entryCount < MAX_CAROUSEL_ITEMS) || source == ToolbarItemData.ItemSources.LegacyImport
                    || source == ToolbarItemData.ItemSources.Published || source == ToolbarItemData.ItemSources.FromPublished)
                {
                    ToolbarItemData newItem = new ToolbarItemData(newID, targetURL, iconURL, label);
                    // The stored source is always Imported. The source argument only decides
                    // whether the cap applies.
                    newItem.Source = (int)ToolbarItemData.ItemSources.Imported;

                    // Duplicates are detected among stored items by label and URL. A duplicate
                    // leaves the database unchanged and returns false.
                    if (!IsDuplicate(newItem, dbContext))
                    {
                        ToolbarItemModel.StoreItem(newItem, true, dbContext);
                        ToolbarEntriesModel.AppendToCarouselDB(newItem, dbContext);
                        appendedIfMissing = true;
                    }
                }
            }

            return appendedIfMissing;
        }

        // Take a given item data and check if it already exists in the current toolbar
        public bool IsDuplicate(ToolbarItemData item, Database.UserDbContext dbContext = null)
        {
            bool returnVal = false;

            lock (_lock)
            {
                returnVal = (null != ToolbarItemModel.GetItem(item.Label, item.TargetURL, dbContext));
            }

            return returnVal;
        }

        public void RefreshAttachedView()
        {
            // Refreshes the default view of ToolbarItemList, which re-reads the list for any
            // control bound to it.
            CollectionViewSource.GetDefaultView(ToolbarItemList).Refresh();
        }

        /// <summary>
        /// If anything is published, only published items with a label, a URL and the carousel
        /// option (any case) are added, and the defaults are not used even if none of them qualify.
        /// Otherwise every labelled default is added. Nothing is stored, and items already in the
        /// list are skipped by Uid.
        /// </summary>
        private void InitCarouselWithDefaultItems()
        {
            List<ToolbarItemData> publishedItems = ToolbarItemModel.GetPublishedToolbarItems(true);

            if (publishedItems.Any())
            {
                foreach (var item in publishedItems)
                {
                    if (!string.IsNullOrWhiteSpace(item.Label) && !string.IsNullOrWhiteSpace(item.TargetURL)
                        && string.Equals(item.Options, "carousel", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AddItemToCarousel(item, false, ToolbarItemData.ItemSources.FromPublished, false, true, "", 10, item.PublishedId);
                    }
                }
            }
            else
            {
                foreach (var item in DefaultItemList)
                {
                    if (!string.IsNullOrWhiteSpace(item.Label))
                    {
                        AddItemToCarousel(item, false, ToolbarItemData.ItemSources.Unknown, false, true, "", 10, "");
                    }
                }
            }
        }

        /// <summary>
        /// Starts from a fresh eight-slot array each time. Each published item with the static
        /// option, a label and a URL is placed at index Priority - 1, where the priority was set as
        /// slot index plus one by the download. Only the upper bound is checked, so priorities must
        /// start at 1. A later item with the same priority replaces an earlier one.
        /// </summary>
        private void InitStaticWithDefaultItems()
        {
            List<ToolbarItemData> publishedItems = ToolbarItemModel.GetPublishedToolbarItems(false);

            PublishedStaticItems = QuavaVex.ExtensionMethods.ExtensionMethods.CreateArray<ToolbarItemData>(ITEMS_IN_STATIC);

            if (publishedItems.Any())
            {
                foreach (var item in publishedItems)
                {
                    if (((item.Priority - 1) < ITEMS_IN_STATIC) && string.Equals(item.Options, "static", StringComparison.InvariantCultureIgnoreCase) &&
                            !string.IsNullOrWhiteSpace(item.Label) && !string.IsNullOrWhiteSpace(item.TargetURL))
                    {
                        PublishedStaticItems[item.Priority - 1] = item;
                    }
                }

                // The view model is updated only when a WPF application is running and something
                // is published.
                if (Application.Current != null)
                {
                    MainWindowViewModel.GetWindowViewModel.UpdateStaticItems();
                }
            }

        }

        public void DownloadToolbarJson()
        {
            // Any stored entry, from the user or from an earlier download, skips the fetch.
            if (ToolbarEntriesModel.GetEntryCount() != 0)
            {
                return;
            }

            try
            {
                string toolbarJsonPath;

                // An empty cobrand or en-us uses the shared index file. Any other cobrand uses
                // "<cobrand>_index.json" in lower case, so de-DE reads de-de_index.json.
                if (string.IsNullOrWhiteSpace(UpdateHandler.Cobrand) || (UpdateHandler.Cobrand.ToLower() == "en-us"))
                {
                    toolbarJsonPath = "https://cdn.toolbar.example/cdn/toolbar/carousel/index.json";
                }
                else
                {
                    toolbarJsonPath = "https://cdn.toolbar.example/cdn/toolbar/carousel/" + UpdateHandler.Cobrand.ToLower() + "_index.json";
                }

                var client = new WebClientOneShotDownload(toolbarJsonPath);
                // The download runs asynchronously and the method returns at once. Only exceptions
                // thrown while starting it are caught here. Results arrive in
                // DownloadToolbarJsonComplete.
                client.SafeDownloadDataAsync(DownloadToolbarJsonComplete);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while downloading toolbar json.");
            }
        }

        /// <summary>
        /// Unchanged content, detected by hash, is ignored. Otherwise matching carousel items (the
        /// first 25 in sorted order) and static items (one per sortIndex, highest version wins) are
        /// collected. Published data is then reset and rebuilt with downloaded icons. The hash is
        /// saved last.
        /// </summary>
        private async void DownloadToolbarJsonComplete(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e != null && e.Error == null && !e.Cancelled)
            {
                try
                {
                    byte[] data = e.Result;
                    string hash = GetMD5FromStream(data);
                    string prefHash = PrefCache.Instance.GetPref("CurrentPublishedToolbarHash", "", true);
                    // With a matching hash the method returns before anything is reset, and the
                    // saved hash stays the same.
                    if (hash == prefHash)
                    {
                        return;
                    }
                    // Empty data is not parsed, but its hash is still saved below.
                    if (null != data && 0 < data.Length)
                    {
                        DownloadToolbarRoot result = JsonConvert.DeserializeObject<DownloadToolbarRoot>(Encoding.UTF8.GetString(data));
                        result.SortToolbarItems();

                        DownloadedToolbarData newToolbarCarouselData = new DownloadedToolbarData();
                        newToolbarCarouselData.toolbarItems = QuavaVex.ExtensionMethods.ExtensionMethods.CreateArray<ToolbarJsonItem>(MAX_CAROUSEL_ITEMS);

                        DownloadedToolbarData newToolbarStaticData = new DownloadedToolbarData();
                        newToolbarStaticData.toolbarItems = QuavaVex.ExtensionMethods.ExtensionMethods.CreateArray<ToolbarJsonItem>(ITEMS_IN_STATIC);

                        if (result?.toolbar?.Count > 0)
                        {
                            // Published rows are wiped before the items are sorted into carousel
                            // and static groups, even if none of them turns out to match the
                            // locale.
                            ResetPublishedToolbar(false, false);
                            bool newCarousel = false;
                            bool newStatic = false;
                            int carouselCount = 0;
                            foreach (var item in result.toolbar)
                            {
                                // With no cobrand, items must have the locale en-us. The
                                // comparison ignores case, so a locale of EN-US also matches.
                                var cobrand = "en-us";
                                if (!string.IsNullOrEmpty(UpdateHandler.Cobrand))
                                {
                                    cobrand = UpdateHandler.Cobrand;
                                }

                                if (item != null && item.category.ToLower() == "carousel" &&
                                    string.Equals(item.locale, cobrand, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Only the first MAX_CAROUSEL_ITEMS matching items in sorted
                                    // order are kept. Later matches still count toward the minimum
                                    // client version.
                                    if (carouselCount < MAX_CAROUSEL_ITEMS)
                                    {
                                        newToolbarCarouselData.toolbarItems[carouselCount] = item;
                                        newCarousel = true;
                                        carouselCount++;
                                    }

                                    if (item.minClientVersion != null)
                                    {
                                        // SemanticVersion compares numerically, so 1.10.0 ranks
                                        // above 1.9.0 and becomes the group's minimum.
                                        SemanticVersion itemVersion = new SemanticVersion(item.minClientVersion);
                                        if (itemVersion > newToolbarCarouselData.minClientSemanticVersion)
                                        {
                                            newToolbarCarouselData.minClientSemanticVersion = itemVersion;
                                        }
                                    }
                                }

                                if (item != null && string.Equals(item.category, "static", StringComparison.CurrentCultureIgnoreCase) &&
                                    string.Equals(item.locale, cobrand, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // sortIndex is 1-based, so sortIndex 1 fills slot 0. Only the
                                    // upper bound is checked.
                                    if ((item.sortIndex - 1) < ITEMS_IN_STATIC)
                                    {
                                        // When two items share a slot, the higher version wins
                                        // whatever their order. With versions 1 and 3 at sortIndex
                                        // 2, slot 1 ends up holding version 3.
                                        if (newToolbarStaticData.toolbarItems[item.sortIndex - 1].version < item.version)
                                        {
                                            newToolbarStaticData.toolbarItems[item.sortIndex - 1] = item;
                                            newStatic = true;
                                        }
                                    }

                                    if (item.minClientVersion != null)
                                    {
                                        SemanticVersion itemVersion = new SemanticVersion(item.minClientVersion);
                                        if (itemVersion > newToolbarStaticData.minClientSemanticVersion)
                                        {
                                            newToolbarStaticData.minClientSemanticVersion = itemVersion;
                                        }
                                    }
                                }
                            }

                            if (newCarousel)
                            {
                                // Published entries and the whole live list, including any
                                // defaults re-added by the reset, are cleared before the
                                // downloaded items go in.
                                ToolbarEntriesModel.RemoveAllEntries(null, true);
                                ToolbarItemList.Clear();
                                SetCarouselRotationOffset(0);

                                // Every slot is visited, and icons are awaited one at a time. A
                                // failed fetch is logged and falls back to the default icon.
                                foreach (var item in newToolbarCarouselData.toolbarItems)
                                {
                                    string iconPath = string.Empty;

                                    if (!string.IsNullOrEmpty(item.iconName))
                                    {
                                        var iconSource = "https://cdn.toolbar.example/cdn/toolbar/icons/" + item.iconName;

                                        try
                                        {
                                            iconPath = await FavIconHandler.Instance.MakeToolbarIconFromUrlAsync(iconSource);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.Error(ex, "exception fetching icon for published toolbar");
                                        }

                                    }

                                    if (string.IsNullOrEmpty(iconPath))
                                    {
                                        iconPath = FavIconHandler.DefaultIconPath;
                                    }

                                    item.iconPath = iconPath;
                                }

                                // Only slots with both a URL and a title are added. They are
                                // stored, have the carousel option and carry toolbarId as their
                                // published id. The Published source bypasses the size cap.
                                for (int i = 0; i < MAX_CAROUSEL_ITEMS; ++i)
                                {
                                    if (!string.IsNullOrWhiteSpace(newToolbarCarouselData.toolbarItems[i].urlOrCommand) &&
                                        !string.IsNullOrWhiteSpace(newToolbarCarouselData.toolbarItems[i].title))
                                    {
                                        Instance.AddItemToCarousel(newToolbarCarouselData.toolbarItems[i].urlOrCommand,
                                                              newToolbarCarouselData.toolbarItems[i].iconPath,
                                                              newToolbarCarouselData.toolbarItems[i].title, true,
                                                              ToolbarItemData.ItemSources.Published, null, "", false, false, "carousel", 10, newToolbarCarouselData.toolbarItems[i].toolbarId);

                                    }
                                }
                            }

                            if (newStatic)
                            {
                                foreach (var item in newToolbarStaticData.toolbarItems)
                                {
                                    string iconPath = string.Empty;

                                    if (!string.IsNullOrEmpty(item.iconName))
                                    {
                                        var iconSource = "https://cdn.toolbar.example/cdn/toolbar/icons/" + item.iconName;

                                        try
                                        {
                                            iconPath = await FavIconHandler.Instance.MakeToolbarIconFromUrlAsync(iconSource);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.Error(ex, "exception fetching icon for published toolbar");

                                        }

                                    }

                                    if (string.IsNullOrEmpty(iconPath))
                                    {
                                        iconPath = FavIconHandler.DefaultIconPath;
                                    }

                                    item.iconPath = iconPath;
                                }

                                // Slot i is stored with priority i + 1, which
                                // InitStaticWithDefaultItems maps back to index i. The static
                                // option keeps these items out of the live carousel.
                                for (int i = 0; i < ITEMS_IN_STATIC; ++i)
                                {
                                    if (!string.IsNullOrWhiteSpace(newToolbarStaticData.toolbarItems[i].urlOrCommand) &&
                                        !string.IsNullOrWhiteSpace(newToolbarStaticData.toolbarItems[i].title))
                                    {
                                        Instance.AddItemToCarousel(newToolbarStaticData.toolbarItems[i].urlOrCommand,
                                                                   newToolbarStaticData.toolbarItems[i].iconPath,
                                                                   newToolbarStaticData.toolbarItems[i].title, true,
                                                                   ToolbarItemData.ItemSources.Published, null, "", false, false, "static", (i + 1));
                                    }
                                }

                                // The static array is rebuilt from the newly stored items before
                                // the UI reads it.
                                InitStaticWithDefaultItems();
                                MainWindowViewModel.GetWindowViewModel.UpdateStaticItems();
                            }
                        }
                    }

                    // Saved after processing, and also when the toolbar list was empty. An
                    // exception thrown earlier skips this line, so the next download is processed
                    // again.
                    PrefCache.Instance.SetPref("CurrentPublishedToolbarHash", hash, true);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while downloading  toolbar json.");
                }
            }
            else
            {
                // A cancelled download with no error is dropped without logging.
                if (e?.Error != null)
                {
                    _logger.Error("Error while downloading  toolbar json. Error: {0}", e.Error.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the Base64 text of the 16-byte MD5 digest, which is always 24 characters. It is
        /// used only to tell whether a download has changed.
        /// </summary>
        public string GetMD5FromStream(byte[] input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(input));
            }
        }

        /// <summary>
        /// Position is 1-based, from 1 to ITEMS_IN_STATIC. An empty slot or an unfilled array gives
        /// an empty string.
        /// </summary>
        public string GetStaticDescription(int position)
        {
            var description = string.Empty;

            if (PublishedStaticItems != null)
            {
                if (!string.IsNullOrEmpty(PublishedStaticItems[position - 1]?.Label))
                {
                    description = PublishedStaticItems[position - 1].Label;
                }
            }

            return description;
        }

        /// <summary>
        /// Same 1-based slot lookup as GetStaticDescription, returning the slot's icon source or an
        /// empty string.
        /// </summary>
        public string GetStaticIcon(int position)
        {
            var icon = string.Empty;

            if (PublishedStaticItems != null)
            {
                if (!string.IsNullOrEmpty(PublishedStaticItems[position - 1]?.IconSource))
                {
                    icon = PublishedStaticItems[position - 1].IconSource;
                }
            }

            return icon;
        }

        /// <summary>
        /// Same 1-based slot lookup, returning the target URL or an empty string when the slot has
        /// none.
        /// </summary>
        public string GetStaticTarget(int position)
        {
            var target = string.Empty;
            if (PublishedStaticItems != null)
            {
                if (!string.IsNullOrEmpty(PublishedStaticItems[position - 1]?.TargetURL))
                {
                    target = PublishedStaticItems[position - 1].TargetURL;
                }
            }
            return target;
        }

    }
}
