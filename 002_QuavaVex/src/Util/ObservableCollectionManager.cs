/*
 * Keeps one shared instance of each observable collection the program uses. Each is created by a
 * static initializer and exposed through a property with a private setter, so nothing outside this
 * class can replace it. Init runs once and hands EnableCollectionSynchronizationOnUiThread to
 * StartOnUiThread, which turns on synchronization for every collection; AllMailFolders is given
 * the public MailFolderUpdateLock. Reset acts only after Init has set _isInitialized, and it
 * passes most collections to ClearIfNeeded in place rather than reassigning them.
 */
using QuavaVex.Util;
using System.Collections.Generic;
using Splat;
using QuavaVex.ExtensionMethods;
using NLog;

namespace QuavaVex.Util
{
    public static class ObservableCollectionManager
    {
        /// <summary>
        /// Used only by Reset, to log a warning each time the collections are reset.
        /// </summary>
        static Logger _logger = LogManager.GetLogger(nameof(ObservableCollectionManager));

        /// <summary>
        /// Init sets this to true and nothing here sets it back to false. Once it is true, later
        /// Init calls do nothing and Reset is allowed to run.
        /// </summary>
        private static bool _isInitialized = false;

        //AllMailFolders may be already synchronized to the UI Thread by the time we try to do it
        public static object MailFolderUpdateLock { get; private set; } = new object();

        /// <summary>
        /// Every collection below is built by the static initializer before any member is first
        /// used, so each property is non-null before Init; Init adds synchronization but creates
        /// nothing.
        /// </summary>
        public static ObservableCollectionWithAppend<Models.FileDownloads.CombinedDownload> SelectedDownloads { get; private set; } = new ObservableCollectionWithAppend<Models.FileDownloads.CombinedDownload>();

        public static ObservableCollectionWithAppend<Models.AddIconData> IconData { get; private set; } = new ObservableCollectionWithAppend<Models.AddIconData>();

        public static ObservableCollectionWithAppend<ViewModels.ThemeData> BackgroundImages { get; private set; } = new ObservableCollectionWithAppend<ViewModels.ThemeData>();

        public static ObservableCollectionWithAppend<string> CategoryFilters { get; private set; } = new ObservableCollectionWithAppend<string>();

        public static ObservableCollectionWithAppend<Models.ActionSoundAssetFullData> Sounds { get; private set; } = new ObservableCollectionWithAppend<Models.ActionSoundAssetFullData>();

        public static ObservableCollectionWithAppend<string> SoundCategories { get; private set; } = new ObservableCollectionWithAppend<string>();


        public static ObservableUniqueCollection<MailInterfaces.IMailInfo> SearchResults { get; private set; } = new ObservableUniqueCollection<MailInterfaces.IMailInfo>();

        public static ObservableUniqueCollection<MailInterfaces.IMailInfo> CurrentFolderDataList { get; private set; } = new ObservableUniqueCollection<MailInterfaces.IMailInfo>();

        public static ObservableCollectionWithAppend<MailInterfaces.MailFolderBase> AllMailFolders { get; private set; } = new ObservableCollectionWithAppend<MailInterfaces.MailFolderBase>();

        public static ObservableCollectionWithAppend<Models.AddressBook.IAddressBookEntry> AddressBook { get; private set; } = new ObservableCollectionWithAppend<Models.AddressBook.IAddressBookEntry>();

        public static ObservableCollectionWithAppend<string> AddressBookCategories { get; private set; } = new ObservableCollectionWithAppend<string>();

        public static ObservableCollectionWithAppend<Models.Email.MailSignature> Signatures { get; private set; } = new ObservableCollectionWithAppend<Models.Email.MailSignature>();

        //Mail - used for indexing, maps to a MailFolderBase
        public static ObservableUniqueCollection<MailInterfaces.IMailInfo> ActiveFolder { get; private set; } = new ObservableUniqueCollection<MailInterfaces.IMailInfo>();

        public static ObservableUniqueCollection<Models.AttachedMailPart> ActiveFolderImages { get; private set; } = new ObservableUniqueCollection<Models.AttachedMailPart>();

        public static ObservableUniqueCollection<Models.AttachedMailPart> SearchFolderImages { get; private set; } = new ObservableUniqueCollection<Models.AttachedMailPart>();

        public static ObservableUniqueCollection<MailInterfaces.IMailInfo> ActiveFolderFiles { get; private set; } = new ObservableUniqueCollection<MailInterfaces.IMailInfo>();

        public static ObservableUniqueCollection<MailInterfaces.IMailInfo> SearchFolderFiles { get; private set; } = new ObservableUniqueCollection<MailInterfaces.IMailInfo>();

        public static ObservableCollectionWithAppend<string> AllowedPopupDomains { get; private set; } = new ObservableCollectionWithAppend<string>();

        /// <summary>
        /// Static initializers run in textual order, so this list must stay below the properties;
        /// moved above them, it would be filled with nulls. It holds the same 18 instances the
        /// properties expose, typed as CollectionSynchronizationBase.
        /// </summary>
        static List<CollectionSynchronizationBase> AllManagedCollections = new List<CollectionSynchronizationBase>()
        {
            SelectedDownloads,
            IconData,
            BackgroundImages,
            CategoryFilters,
            CurrentFolderDataList,
            AllMailFolders,
            SearchResults,
            AddressBook,
            AddressBookCategories,
            Signatures,
            ActiveFolder,
            ActiveFolderImages,
            SearchFolderImages,
            ActiveFolderFiles,
            SearchFolderFiles,
            Sounds,
            SoundCategories,
            AllowedPopupDomains
        };

        //Call this method after InstallUtil has been initialized - otherwise, we would see
        //collection synchronization exceptions.
        public static void Init()
        {
            // The flag is set straight after StartOnUiThread is called, so a second Init never
            // schedules the enabling work again.
            if (!_isInitialized)
            {
                // The enabling work is passed as a lambda to StartOnUiThread rather than being
                // called directly on the thread that runs Init.
                ExtensionMethods.ExtensionMethods.StartOnUiThread(()=>
                {
                    EnableCollectionSynchronizationOnUiThread();
                });
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Covers all 18 collections listed in AllManagedCollections, each through the
        /// AutoEnableCollectionSynchronization extension.
        /// </summary>
        static void EnableCollectionSynchronizationOnUiThread()
        {
            SelectedDownloads.AutoEnableCollectionSynchronization();
            IconData.AutoEnableCollectionSynchronization();
            BackgroundImages.AutoEnableCollectionSynchronization();
            CategoryFilters.AutoEnableCollectionSynchronization();
            CurrentFolderDataList.AutoEnableCollectionSynchronization();
            // AllMailFolders alone gets an explicit lock object. Because MailFolderUpdateLock is
            // public, other code can lock on the same object while it changes that collection.
            AllMailFolders.AutoEnableCollectionSynchronization(MailFolderUpdateLock);
            SearchResults.AutoEnableCollectionSynchronization();
            AddressBook.AutoEnableCollectionSynchronization();
            AddressBookCategories.AutoEnableCollectionSynchronization();
            Signatures.AutoEnableCollectionSynchronization();
            ActiveFolder.AutoEnableCollectionSynchronization();
            ActiveFolderImages.AutoEnableCollectionSynchronization();
            SearchFolderImages.AutoEnableCollectionSynchronization();
            ActiveFolderFiles.AutoEnableCollectionSynchronization();
            SearchFolderFiles.AutoEnableCollectionSynchronization();
            Sounds.AutoEnableCollectionSynchronization();
            SoundCategories.AutoEnableCollectionSynchronization();
            AllowedPopupDomains.AutoEnableCollectionSynchronization();
        }

        //On App restart, this method is called to reset all the mail collections.
        public static void Reset()
        {
            // Before Init has run, the method returns without logging or touching any collection.
            if (_isInitialized)
            {
                _logger.Warn("ObservableCollectionManager.Reset called to reset the mail collections.");
                // Fifteen collections go through ClearIfNeeded in place, and no property is
                // reassigned, so holders of a reference keep the same instance.
                // AddressBookCategories, Sounds and SoundCategories are not touched by Reset.
                SelectedDownloads.ClearIfNeeded();
                IconData.ClearIfNeeded();
                BackgroundImages.ClearIfNeeded();
                CategoryFilters.ClearIfNeeded();
                CurrentFolderDataList.ClearIfNeeded();
                AllMailFolders.ClearIfNeeded();
                SearchResults.ClearIfNeeded();
                AddressBook.ClearIfNeeded();
                Signatures.ClearIfNeeded();
                ActiveFolder.ClearIfNeeded();
                ActiveFolderImages.ClearIfNeeded();
                SearchFolderImages.ClearIfNeeded();
                ActiveFolderFiles.ClearIfNeeded();
                SearchFolderFiles.ClearIfNeeded();
                AllowedPopupDomains.ClearIfNeeded();
            }
        }
    }
}
