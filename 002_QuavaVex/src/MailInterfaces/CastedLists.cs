/*
 * Presents an existing list of TDerived items as an IList<TBase> view over that same list, so
 * every read, write and count goes straight through to it and nothing is copied. Reads return
 * TDerived items as TBase without a cast, while every member taking a TBase argument casts it down
 * to TDerived first. Enumeration goes through CastedEnumerator, which wraps the list's own
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuavaVex.MailInterfaces
{
    // Provides an interface for using a base (interface or class) to get items from an actual base list.
    // Then we can take advantage of BaseLists methods (Add) while allowing the user to manipulate the
    // CastedBase collection based upon the interface.
    public class CastedList<TBase, TDerived> : IList<TBase>
        where TDerived : class, TBase
    {
        /// <summary>
        /// The wrapped list. Changes made here and changes made directly to this list are the same
        /// changes.
        /// </summary>
        public IList<TDerived> BaseList { get; private set; }

        public CastedList(IList<TDerived> baseList)
        {
            this.BaseList = baseList;
        }

        #region IEnumerable<TBase> Members

        /// <summary>
        /// The non-generic path hands back the list's own enumerator, which yields the TDerived
        /// objects unchanged.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.BaseList.GetEnumerator();
        }

        public IEnumerator<TBase> GetEnumerator()
        {
            return new CastedEnumerator<TBase, TDerived>(this.BaseList.GetEnumerator());
        }

        #endregion

        #region ICollection<TBase> Members

        public int Count
        {
            get { return this.BaseList.Count; }
        }

        public bool IsReadOnly
        {
            get { return this.BaseList.IsReadOnly; }
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException for a non-null item that is not a
        /// TDerived, so the list can never hold a foreign type. A null item passes the cast.
        /// </summary>
        public void Add(TBase item)
        {
            this.BaseList.Add((TDerived)item);
        }

        public void Clear()
        {
            this.BaseList.Clear();
        }

        /// <summary>
        /// Because of the cast, asking about a TBase that is not a TDerived throws instead of
        /// returning false. IndexOf and Remove below behave the same way.
        /// </summary>
        public bool Contains(TBase item)
        {
            return this.BaseList.Contains((TDerived)item);
        }

        /// <summary>
        /// The loop stops when the array is full instead of throwing. For example, with Count 5, an
        /// array of length 4 and arrayIndex 2, it copies items 0 and 1 into slots 2 and 3 and drops
        /// the rest.
        /// </summary>
        public void CopyTo(TBase[] array, int arrayIndex)
        {
            for (int i = 0; i < this.Count && arrayIndex < array.Length; ++arrayIndex, ++i)
            {
                array[arrayIndex] = this.BaseList[i];
            }
        }

        public bool Remove(TBase item)
        {
            return this.BaseList.Remove((TDerived)item);
        }

        #endregion

        #region IList<TBase> Members

        public TBase this[int index]
        {
            get { return this.BaseList[index]; }
            set { this.BaseList[index] = (TDerived)value; }
        }

        public int IndexOf(TBase item)
        {
            return this.BaseList.IndexOf((TDerived)item);
        }

        public void Insert(int index, TBase item)
        {
            this.BaseList.Insert(index, (TDerived)item);
        }

        public void RemoveAt(int index)
        {
            this.BaseList.RemoveAt(index);
        }

        #endregion

        /// <summary>
        /// This is LINQ's Any on the wrapped list, so it is true when Count is above zero.
        /// </summary>
        public bool Any()
        {
            return this.BaseList.Any();
        }
    }

    /// <summary>
    /// Forwards every call to the wrapped enumerator. Current returns the TDerived item typed as
    /// TBase.
    /// </summary>
    public class CastedEnumerator<TBase, TDerived> : IEnumerator<TBase>
        where TDerived : class, TBase
    {
        public IEnumerator<TDerived> BaseEnumerator { get; private set; }

        public CastedEnumerator(IEnumerator<TDerived> baseEnumerator)
        {
            this.BaseEnumerator = baseEnumerator;
        }

        #region IEnumerator<TBase> Members

        public void Dispose()
        {
            this.BaseEnumerator.Dispose();
        }

        object IEnumerator.Current
        {
            get { return this.BaseEnumerator.Current; }
        }

        public bool MoveNext()
        {
            return this.BaseEnumerator.MoveNext();
        }

        public void Reset()
        {
            this.BaseEnumerator.Reset();
        }

        public TBase Current
        {
            get { return this.BaseEnumerator.Current; }
        }

        #endregion
    }
}
