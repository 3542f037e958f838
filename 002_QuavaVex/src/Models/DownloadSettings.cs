/*
 * Holds the download preferences for mail and for the browser as one shared settings object that
 * views can bind to. Each value lives in a DatabasePref stored under a "DownloadPref." key with a
 * default. Every property reads through its pref on each get. On set it writes the pref and then
 * raises PropertyChanged so bound controls refresh. The two folder paths default to the system
 * downloads path, and ConfirmDownload is not stored here but passed through to GeneralSettings.
 */
using QuavaVex.Util;
using Microsoft.Practices.Prism.Mvvm;
using NLog;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuavaVex.Models
{
    public class DownloadSettings : BindableBase
    {
        /// <summary>
        /// Each category is an index into _downloadPrefs; count equals the number of categories, 1
        /// here, which matches the array's single list.
        /// </summary>
        public enum DownloadPrefCategory { general, count };

        #region Singleton
        private static DownloadSettings _instance;
        /// <summary>
        /// Created on the first read and kept afterwards; the private constructor means every
        /// caller shares this one instance and its prefs.
        /// </summary>
        public static DownloadSettings Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new DownloadSettings();

                return _instance;
            }
        }
        #endregion

        #region Fields

        // Keep a subscribable list of all DatabasePrefs
        // in order to reset them according to category
        List<ResetablePref>[] _downloadPrefs =
        {
            new List<ResetablePref>(), // general
        };

        /// <summary>
        /// The constructor hands each of these eight prefs the general list, so all of them belong
        /// to the general category.
        /// </summary>
        DatabasePref<bool> _AskWhereToDownloadMail;
        DatabasePref<bool> _RememberWhereToDownloadMail;
        DatabasePref<string> _WhereToDownloadMail;
        DatabasePref<bool> _OpenDownloadFolderMail;
        DatabasePref<bool> _AskWhereToDownloadBrowser;
        DatabasePref<bool> _RememberWhereToDownloadBrowser;
        DatabasePref<string> _WhereToDownloadBrowser;
        DatabasePref<bool> _OpenDownloadFolderBrowser;

        #endregion


        #region Initialization

        private DownloadSettings()
        {
            // Each pref receives its key, the default used when nothing is stored, and the list of
            // the category it belongs to.
            _AskWhereToDownloadMail = new DatabasePref<bool>("DownloadPref.AskWhereToDownloadMail", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
            _RememberWhereToDownloadMail = new DatabasePref<bool>("DownloadPref.RememberWhereToDownloadMail", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
            // The default folder is asked of Win32API once, here, so a later change to that folder
            // does not alter the default already given to the pref.
            _WhereToDownloadMail = new DatabasePref<string>("DownloadPref.WhereToDownloadMail", Win32API.GetDefaultDownloadsPath(), _downloadPrefs[(int)DownloadPrefCategory.general]);
            _OpenDownloadFolderMail = new DatabasePref<bool>("DownloadPref.OpenDownloadFolderMail", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
            _AskWhereToDownloadBrowser = new DatabasePref<bool>("DownloadPref.AskWhereToDownloadBrowser", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
            _RememberWhereToDownloadBrowser = new DatabasePref<bool>("DownloadPref.RememberWhereToDownloadBrowser", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
            _WhereToDownloadBrowser = new DatabasePref<string>("DownloadPref.WhereToDownloadBrowser", Win32API.GetDefaultDownloadsPath(), _downloadPrefs[(int)DownloadPrefCategory.general]);
            _OpenDownloadFolderBrowser = new DatabasePref<bool>("DownloadPref.OpenDownloadFolderBrowser", true, _downloadPrefs[(int)DownloadPrefCategory.general]);
        }
        #endregion


        #region Properties

        /*
         * General
         */

        public bool ConfirmDownload
        {
            // The value is kept in GeneralSettings; this setter raises the change only on this
            // object, so a change made through GeneralSettings directly does not notify bindings
            // to this property.
            get { return GeneralSettings.Instance.ConfirmDownload; }
            set
            {
                GeneralSettings.Instance.ConfirmDownload = value;
                OnPropertyChanged(() => ConfirmDownload);
            }
        }

        public bool AskWhereToDownloadMail
        {
            // The getter keeps no copy of the value and asks the pref each time it is read.
            get { return _AskWhereToDownloadMail.Get(); }
            set
            {
                // The new value is written before the notice goes out, so a handler that reads the
                // property back already sees it.
                _AskWhereToDownloadMail.Set(value);
                OnPropertyChanged(() => AskWhereToDownloadMail);
            }
        }

        public bool RememberWhereToDownloadMail
        {
            get { return _RememberWhereToDownloadMail.Get(); }
            set
            {
                _RememberWhereToDownloadMail.Set(value);
                OnPropertyChanged(() => RememberWhereToDownloadMail);
            }
        }

        /// <summary>
        /// Folder used for mail downloads; the setter stores whatever string it is given and does
        /// not check that the folder exists.
        /// </summary>
        public string WhereToDownloadMail
        {
            get { return _WhereToDownloadMail.Get(); }
            set
            {
                _WhereToDownloadMail.Set(value);
                OnPropertyChanged(() => WhereToDownloadMail);
            }
        }

        public bool OpenDownloadFolderMail
        {
            get { return _OpenDownloadFolderMail.Get(); }
            set
            {
                _OpenDownloadFolderMail.Set(value);
                OnPropertyChanged(() => OpenDownloadFolderMail);
            }
        }

        public bool AskWhereToDownloadBrowser
        {
            get { return _AskWhereToDownloadBrowser.Get(); }
            set
            {
                _AskWhereToDownloadBrowser.Set(value);
                OnPropertyChanged(() => AskWhereToDownloadBrowser);
            }
        }

        public bool RememberWhereToDownloadBrowser
        {
            get { return _RememberWhereToDownloadBrowser.Get(); }
            set
            {
                _RememberWhereToDownloadBrowser.Set(value);
                OnPropertyChanged(() => RememberWhereToDownloadBrowser);
            }
        }

        /// <summary>
        /// Browser counterpart of WhereToDownloadMail, kept in its own pref so the two can point to
        /// different folders.
        /// </summary>
        public string WhereToDownloadBrowser
        {
            get { return _WhereToDownloadBrowser.Get(); }
            set
            {
                _WhereToDownloadBrowser.Set(value);
                OnPropertyChanged(() => WhereToDownloadBrowser);
            }
        }

        public bool OpenDownloadFolderBrowser
        {
            get { return _OpenDownloadFolderBrowser.Get(); }
            set
            {
                _OpenDownloadFolderBrowser.Set(value);
                OnPropertyChanged(() => OpenDownloadFolderBrowser);
            }
        }

        #endregion

        #region Logger
        private static Logger _logger = LogManager.GetLogger("DownloadSettings");
        #endregion
    }
}
