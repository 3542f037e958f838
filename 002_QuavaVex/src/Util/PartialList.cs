/*
 * Presents a list of Count items while caching only a window of them, and returns a placeholder
 * for items not yet loaded. Every wrapper member and every enumerator works on one shared
 * PartialListData. Reading a position outside the cached window calls FetchMore with the start of
 * that position's block. The handler then passes the items to CacheElements, at once or later.
 * CacheElements either appends a contiguous block, dropping older items, or replaces the window,
 * and then reports the new range through OnContentChanged. Count is zero until Reset sets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace QuavaVex.Util
{
    public class PartialList<T> : IEnumerable
    {
        private const int DEFAULT_BLOCK_SIZE = 256;
        private PartialListData _enumData;

        public object Context { get{ return _enumData.Context; } set { _enumData.Context = value; } }
        public delegate void ContentChangedDelegate(int cacheStart, int cacheLength);
        public ContentChangedDelegate OnContentChanged { get { return _enumData.OnContentChanged; } set { _enumData.OnContentChanged = value; } }

        public delegate void FetchPartialListDelegate(PartialListData data, int index);
        public FetchPartialListDelegate FetchMore { get { return _enumData.FetchMore; } set { _enumData.FetchMore = value; } }

        public long Count { get { return _enumData.Count; } }

        public T Placeholder { get { return _enumData.Placeholder; } }

        public PartialList(T inPlaceHolder, int blockSize = DEFAULT_BLOCK_SIZE)
        {
            // FetchMore is still null here, so this call requests nothing.
            _enumData = new PartialListData(inPlaceHolder, blockSize, null, 0);
            _enumData.StartFetch(0);
        }

        public PartialList(T inPlaceHolder, FetchPartialListDelegate fetch, int blockSize = DEFAULT_BLOCK_SIZE)
        {
            _enumData = new PartialListData(inPlaceHolder, blockSize, null, 0);
            _enumData.FetchMore = fetch;
            // The handler runs during construction, while Count is still 0.
            _enumData.StartFetch(0);
        }

        public void Reset(int inCount) 
        {
            _enumData.Reset(inCount);
        }

        public void StartFetch(int position)
        { 
            _enumData.StartFetch(position);
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Enumerators share this data, so they all see one cache and one fetch history.
            return new PartialListEnum(this._enumData);
        }

        public class PartialListData
        {
            public T Placeholder;
            // Here, position of the element is equivalent to its index.
            // the internal list only contains a portion of the list: part starting from index "offsetToListStart".
            public List<T> RealElements;
            public int BlockSize;
            public int OffsetToListStart;
            public int LastFetchStart;
            public int Count; // should be added by the user after instancing this object.
            public ContentChangedDelegate OnContentChanged;
            public object Context;
            public FetchPartialListDelegate FetchMore;

            public PartialListData(T inPlaceholder, int inBlockSize = DEFAULT_BLOCK_SIZE, IEnumerable<T> initialList = null, int inCount = 0)
            {
                this.Placeholder = inPlaceholder;
                this.RealElements = new List<T>();
                this.BlockSize = inBlockSize;
                this.OffsetToListStart = 0;

                if (null != initialList)
                {
                    // the constructor was called to store an initial list.
                    this.LastFetchStart = 0;
                    // With an initial list, LastFetchStart 0 marks block 0 as already fetched.
                    this.RealElements.AddRange(initialList);
                }
                else
                {
                    // the constructor was called by the user.
                    this.LastFetchStart = -(this.BlockSize << 1);
                }
                this.Count = inCount;
            }

            // this function is ALWAYS called after fetching handler success
            private void internalCacheElements(int index, IEnumerable<T> moreElements)
            {
                int listEnd = this.OffsetToListStart + this.RealElements.Count;
                if (listEnd == index)
                {
                    // continuous areas detected, then cache it without clearing past elements.
                    int startToRemove = listEnd - this.BlockSize;
                    // Keeps at most one block before the new data. Example: block 256, offset 0,
                    // 512 items cached, index 512: startToRemove is 256, so the first 256 items go
                    // and the offset becomes 256. After the append, the cache holds positions 256
                    // to 767.
                    if (startToRemove > this.OffsetToListStart)
                    {
                        this.RealElements.RemoveRange(0, startToRemove - this.OffsetToListStart);
                        this.OffsetToListStart = startToRemove;
                    }
                    this.RealElements.AddRange(moreElements);
                }
                else
                {
                    // A gap or overlap discards the whole cache and restarts the window at index.
                    this.OffsetToListStart = index;
                    this.RealElements.Clear();
                    this.RealElements.AddRange(moreElements);
                }

                if (null != OnContentChanged)
                {
                    OnContentChanged(this.OffsetToListStart, this.RealElements.Count);
                }
            }

            // this function can be called from a fetching handler, to cache the elements obtained.
            public void CacheElements(int index, IEnumerable<T> moreElements)
            {
                // Called from one of UX windows, it has to be executed on main thread!!
                if( null != Application.Current ) 
                {
                    // Invoke is synchronous, so the calling thread waits until the UI thread has
                    // updated the cache and run the change callback.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        internalCacheElements(index, moreElements);
                        return;
                    });
                }
                else
                    internalCacheElements(index, moreElements);
            }

            public T GetCurrent(int position)
            {
                int indexPos;
                indexPos = position - this.OffsetToListStart;
                if (0 > indexPos)
                {
                    // If the handler caches synchronously, the recheck below already finds the
                    // item.
                    StartFetch(position);
                }
                else if (indexPos >= this.RealElements.Count)
                {
                    StartFetch(position);
                }

                indexPos = position - this.OffsetToListStart;
                if (0 <= indexPos && indexPos < this.RealElements.Count)
                {
                    // Otherwise the placeholder comes back and the item appears later through
                    // OnContentChanged.
                    return this.RealElements.ElementAt(indexPos);
                }
                else
                {
                    return this.Placeholder;
                }
            }

            public void StartFetch(int position)
            {
                // Skips positions inside the last requested block, so repeated reads of items
                // still in flight don't refetch. With LastFetchStart 256 and block 256, position
                // 300 is skipped, while position 600 requests block 512.
                if (position < this.LastFetchStart || position >= (this.LastFetchStart + this.BlockSize))
                {
                    // Integer division rounds a non-negative position down to its block start.
                    int blockStart = (position / this.BlockSize) * this.BlockSize;
                    if (null != FetchMore)
                    {
                        // previous LastFetchStart must be set inside the fetching handler.
                        this.LastFetchStart = blockStart;
                        FetchMore(this, blockStart);
                    }  
                }
            }

            public void Reset( int inCount = 0 )
            {
                // OffsetToListStart is left unchanged, so a later CacheElements at that same index
                // takes the contiguous path.
                this.RealElements.Clear();
                this.Count = inCount;
                this.LastFetchStart = -(this.BlockSize << 1);
            }
        }

        public class PartialListEnum : IEnumerator
        {
            public PartialListData ListData { get; private set; }
            private int position = -1;

            public PartialListEnum(PartialListData sharedListData)
            {
                this.ListData = sharedListData;
            }

            public bool MoveNext()
            {
                position++;
                // Count is read on every step, so a Reset during enumeration changes where it
                // stops.
                return (position < ListData.Count);
            }
            public void Reset()
            {
                position = -1;
            }
            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
            public T Current
            {
                get
                {
                    // This may start a fetch and return the placeholder.
                    return ListData.GetCurrent(position);
                }
            }
        }
    }
}
