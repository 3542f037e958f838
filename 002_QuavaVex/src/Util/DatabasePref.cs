/*
 * Wraps one preference key with a typed default and stores values through PrefCache.Instance. Set
 * turns booleans into 1 or 0 and integers into a long. It turns floats into a double and anything
 * else into a string. Get returns the default while no signed-in active account exists, and
 * otherwise reads the value back as TEntity. Passing a list to the constructor registers the
 * instance, so a caller can Reset a whole group.
 */
using QuavaVex.Models;
using System;
using System.Collections.Generic;

namespace QuavaVex.Util
{
    public class DatabasePref<TEntity> : TypedPref<TEntity>, ResetablePref
    {
        private string _key;
        private TEntity _defaultValue;
        public DatabasePref(string key, TEntity defaultValue, List<ResetablePref> prefList = null)
        {
            _key = key;
            _defaultValue = defaultValue;
            // With a null list the instance is simply not registered anywhere.
            if (null != prefList)
            {
                prefList.Add(this);
            }
        }

        public void Reset()
        {
            PrefCache.Instance.DeletePref(_key);
        }

        public string GetKey()
        {
            return _key;
        }
        public string GetSubKey()
        {
            // The last dot-separated token is returned, so "a.b.c" gives "c"; a key without dots
            // returns the whole key.
            var tokens = _key.Split(new char[] { '.' });
            return tokens[tokens.Length - 1];
        }

        public virtual void Set(TEntity value)
        {
            // The switch is on the type's short name, so Int32 and Int64 share the long branch and
            // Single and Double share the double branch.
            switch (typeof(TEntity).Name)
            {
                case nameof(Boolean):
                    PrefCache.Instance.SetPref(_key, Convert.ToBoolean(value) ? 1L : 0L);
                    break;
                case nameof(Int32):
                case nameof(Int64):
                    PrefCache.Instance.SetPref(_key, Convert.ToInt64(value));
                    break;
                case nameof(Single):
                case nameof(Double):
                    PrefCache.Instance.SetPref(_key, Convert.ToDouble(value));
                    break;
                default:
                    PrefCache.Instance.SetPref(_key, value.ToString());
                    break;
            }
        }

        public TEntity Get()
        {
            // This makes sure that a crash can't occur if getting a perf crashing
            if (UserAccount.Active == null || !UserAccount.Active.IsSignedIn)
            {
                return _defaultValue;
            }

            // Booleans are stored as 1 or 0, so the default is mapped the same way before the
            // lookup, and any nonzero stored value reads back as true.
            if (typeof(bool) == typeof(TEntity))
            {
                var retVal = !(
                    // 0 = false, THEREFORE, default must be map to 0=false
                    0L == PrefCache.Instance.GetPref(_key, Convert.ToBoolean(_defaultValue) ? 1L : 0L)
                    );
                return (TEntity)(object)retVal;
            }
            else return (TEntity)(object)PrefCache.Instance.GetPrefUntyped(_key, _defaultValue);
        }
    }
}
