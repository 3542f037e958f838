/*
 * Provides a per-user identifier that is resolved once and then kept in a static field. It is
 * looked up first in a registry value under the current user's key and then in the preference
 * cache. If neither has it, a new GUID is generated and written back to the registry so later runs
 * reuse it.
 */
using System;
using Microsoft.Win32;
using QuavaVex.Models;

namespace QuavaVex
{
    class ApplicationInfo
    {
        private static string _id;
        public static string Id
        {                
            get
            {
                if (String.IsNullOrWhiteSpace(_id))
                {
                    using (RegistryKey registry = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
                    {
                        object id = (registry != null) ? registry.GetValue("Metrics.User.Id", "") : null;
                        if (id != null)
                            _id = id.ToString();
                        if (String.IsNullOrWhiteSpace(_id))
                        {
                            // While the database init lock is held, a throwaway GUID is returned
                            // without being stored in _id or the registry, so the next call
                            // repeats the whole lookup.
                            if (Database.Instance.IsInitLocked())
                            {
                                return Guid.NewGuid().ToString();
                            }

                            _id = PrefCache.Instance.GetPref("Metrics.User.Id", "", true);
                            if (string.IsNullOrEmpty(_id))
                                _id = Guid.NewGuid().ToString();

                            if (registry != null)
                                registry.SetValue("Metrics.User.Id", _id);
                        }
                    }
                }
                return _id;
            }
        }
    } // end class ApplicationInfo
} // end namespace QuavaVex
