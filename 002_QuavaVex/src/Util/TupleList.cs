/*
 * A list of pairs whose two-argument Add lets collection initializers write { a, b }.
 */
using System;
using System.Collections.Generic;

namespace QuavaVex.Util
{
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item, T2 item2)
        {
            Add(new Tuple<T1, T2>(item, item2));
        }
    }
}
