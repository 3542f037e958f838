/*
 * A ResourceManager that, once SetCobrand has been called, looks strings up first in a ResourceSet
 * read from a cobrand satellite resource assembly under the application base directory. It falls
 * back to the base ResourceManager when that lookup gives null or an empty string. The cobrand
 * flag and choice are static and shared by all instances, while each instance loads its own
 * ResourceSet lazily on its first lookup. A failed load is logged and, because the set stays null,
 * is tried again on the next lookup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using NLog;

namespace QuavaVex.Util
{
    public class CustomResourceManager : ResourceManager
    {
        #region Logging

        private static Logger _logger = LogManager.GetLogger("CustomResourceHandler.cs");

        #endregion

        public enum Cobrand { None, Cylezo, Yahoo, DesktopGold }


        #region Public Methods

        /// <summary>
        /// Once an instance has loaded a ResourceSet, calling this again with another cobrand does
        /// not replace it.
        /// </summary>
        public static void SetCobrand(Cobrand input)
        {
            _customCobrand = true;
            _currentCobrand = input;
        }


        public CustomResourceManager(string baseName, Assembly assembly)
            : base(baseName, assembly)
        {
        }

        private void LoadCurrentResourceManager()
        {
            // With Cobrand.None set, nothing is loaded, so each lookup calls this method again and
            // then uses the base strings.
            if (_currentCobrand == Cobrand.Cylezo || _currentCobrand == Cobrand.Yahoo || _currentCobrand == Cobrand.DesktopGold)
            {
                try
                {
                    // BaseDirectory ends with a separator, so GetDirectoryName yields the base
                    // directory itself, into which the cobrand subfolder path is combined.
                    var assm = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                    if (_currentResourceSet == null && !string.IsNullOrEmpty(assm))
                    {
                        if (_currentCobrand == Cobrand.Cylezo)
                        {
                            assm = Path.Combine(assm, @"en-us-cs\QuavaVex.resources.dll");
                        }
                        else if (_currentCobrand == Cobrand.Yahoo)
                        {
                            assm = Path.Combine(assm, @"en-us-yo\QuavaVex.resources.dll");
                        }
                        else if (_currentCobrand == Cobrand.DesktopGold)
                        {
                            assm = Path.Combine(assm, @"en-us-dg\QuavaVex.resources.dll");
                        }

                        Assembly cobrandAssm = null;
                        cobrandAssm = Assembly.LoadFrom(assm);

                        if (cobrandAssm != null)
                        {
                            var resources = cobrandAssm.GetManifestResourceNames();
                            // Only the first manifest resource in the cobrand assembly is read, so
                            // all cobrand strings must be in that one stream.
                            _currentResourceSet = new System.Resources.ResourceSet(cobrandAssm.GetManifestResourceStream(resources[0]));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so lookups fall back to the base
                    // strings.
                    _logger.Error(ex, "exception while trying to load cobrand assembly in CustomResourceHandler");
                }
            }
        }

        public override string GetString(string name)
        {
            string rtn = string.Empty;
            if (_customCobrand)
            {
                if (_currentResourceSet == null)
                {
                    LoadCurrentResourceManager();
                }
                if (_currentResourceSet != null)
                {
                    rtn = _currentResourceSet.GetString(name);
                }
            }

            if (string.IsNullOrEmpty(rtn))
            {
                rtn = base.GetString(name);
            }

            return rtn;
        }

        /// <summary>
        /// The culture applies only to the fallback; the cobrand set is read the same way for every
        /// culture.
        /// </summary>
        public override string GetString(string name, CultureInfo culture)
        {
            string rtn = string.Empty;
            if (_customCobrand)
            {
                if (_currentResourceSet == null)
                {
                    LoadCurrentResourceManager();
                }
                if (_currentResourceSet != null)
                {
                    rtn = _currentResourceSet.GetString(name);
                }
            }

            if (string.IsNullOrEmpty(rtn))
            {
                rtn = base.GetString(name, culture);
            }

            return rtn;
        }
        #endregion Public Methods

        #region Private Members
        /// <summary>
        /// Static, so one SetCobrand call turns on cobrand lookups in every instance.
        /// </summary>
        private static bool _customCobrand = false;
        private static Cobrand _currentCobrand = Cobrand.None;
        private System.Resources.ResourceSet _currentResourceSet;

        #endregion
    }
}
