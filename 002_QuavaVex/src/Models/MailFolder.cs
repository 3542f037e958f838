/*
 * Models mail folders and keeps a process-wide table of message-count overrides keyed by folder
 * path. OverrideCounts records the counts the folder listing reported alongside the counts found
 * in the folder's own mail rows, and requests a remote folder refresh when that record changes.
 * While the listing keeps reporting the same pair of counts, the count hooks substitute the
 * mail-row counts. Once either reported count differs, the entry is dropped and the raw counts are
 * used. Folders backed by a LocalStoreFolder bypass the table and take their counts and path from
 * the local store. The methods shown lock on the dictionary itself.
 */
using System.Collections.Generic;
using System.Linq;
using QuavaVex.ExtensionMethods;
using QuavaVex.Enums;
using QuavaVex.MailInterfaces;
using QuavaVex.Models.Email;

namespace QuavaVex.Models
{
    /// <summary>
    /// Immutable pair of count sets: what the folder listing reported, and what is shown instead
    /// while that listing stays unchanged.
    /// </summary>
    public class FolderCountOverride
    {
        public int ListFoldersTotalMessageCount { get; private set; }
        public int ListFoldersUnreadMessageCount { get; private set; }

        public int OverrideTotalMessageCount { get; private set; }
        public int OverrideUnreadMessageCount { get; private set; }

        public FolderCountOverride(int inListFoldersTotalMessageCount, int inListFoldersUnreadMessageCount, int inOverrideTotalMessageCount, int inOverrideUnreadMessageCount)
        {
            ListFoldersTotalMessageCount = inListFoldersTotalMessageCount;
            ListFoldersUnreadMessageCount = inListFoldersUnreadMessageCount;
            OverrideTotalMessageCount = inOverrideTotalMessageCount;
            OverrideUnreadMessageCount = inOverrideUnreadMessageCount;
        }
    }

    /// <summary>
    /// Represents a single folder on a Remote Mail account.  
    /// Path is fully qualified i.e. "Sent/Personal"
    /// </summary>
    public class MailFolder : MailFolderBase, System.IEquatable<MailFolderBase>
    {
        /// <summary>
        /// Keyed by folder path and guarded by locking the dictionary instance.
        /// </summary>
        private static Dictionary<string, FolderCountOverride> _countOverrides = new Dictionary<string, FolderCountOverride>();
        /// <summary>
        /// Returns the same dictionary instance, not a copy.
        /// </summary>
        public static Dictionary<string, FolderCountOverride> CountOverrides { get { return _countOverrides; } }

        public static void OverrideCounts( MailFolder folderInfo, int mailRowsCount, int mailRowsNewCount)
        {
            // Starts true, so a folder with no entry always gets one and triggers a refresh.
            bool isUpdate = true;
            lock( _countOverrides)
            {
                FolderCountOverride fco;
                if (_countOverrides.TryGetValue(folderInfo.Path, out fco))
                {
                    // An existing entry is replaced only if any of the four counts differs. For
                    // example, recording listing 10/2 with rows 12/3 twice triggers one refresh,
                    // not two.
                    isUpdate = folderInfo.TotalMessageCount != fco.ListFoldersTotalMessageCount
                    || folderInfo.UnreadMessageCount != fco.ListFoldersUnreadMessageCount
                    || mailRowsCount != fco.OverrideTotalMessageCount
                    || mailRowsNewCount != fco.OverrideUnreadMessageCount;
                }

                if( isUpdate)
                {
                    _countOverrides[folderInfo.Path] = new FolderCountOverride(folderInfo.TotalMessageCount, folderInfo.UnreadMessageCount, mailRowsCount, mailRowsNewCount);
                }
            }

            // The refresh request is made after the lock is released.
            if( isUpdate)
            {
                EmailModel.Instance.RequestRemoteMailFolders(true, null);
            }
        }

        public static void ClearOverrideCounts()
        {
            lock (_countOverrides)
            {
                _countOverrides.Clear();
            }
        }

        /// <summary>
        /// We need to create new folders to represent existing folders under a different account
        /// </summary>
        /// <param name="path"></param>
        /// <param name="id">Full unique path of the remote folder</param>
        public MailFolder(string path, string id = "") : base(path, id) { }

        /// <summary>
        /// Creates a remote mail folder model from a local folder
        /// </summary>
        /// <param name="inLocalFolder"></param>
        public MailFolder(LocalStoreFolder inLocalFolder)
        {
            // Local-store folders take their name from the leaf name and are always typed
            // LocalPersonal. Their counts and path then come from the local folder.
            localFolderInfo = inLocalFolder;
            this.displayName = localFolderInfo.FolderLeafName;
            this.Type = MailFolderType.LocalPersonal;
        }

        public MailFolder(MailFolderType type, bool isLocal, string name)
        {
            this.Type = type;
            this.isLocal = isLocal;
            this.displayName = name;
        }

        public MailFolderType FolderType => Type;
        public bool CreatedLocal { get; set; }
        public bool IsDeletable { get; set; }
        public bool IsMoveable { get; set; }
        public bool IsRenamable { get; set; }
        public bool IsSelectable { get; set; }

        public MailFolderBase FindByComparator(System.Func<MailFolderBase, bool> comparator)
        {
            // Checks this folder first, then the nested subfolders flattened by SelectManyNested,
            // returning the first match or null.
            return comparator(this) ? this : SubFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(comparator);
        }

        protected override int TotalMessageCountOverride(int rawTotalMessageCount)
        {
            int overriddenCount = 0;
            if (localFolderInfo == null)
            {
                // The raw count is used unless the stored listing pair still matches the raw total
                // and the current unread field. For example, with an entry of listing 10/2 and
                // override 12/3, a raw total of 10 with unread 2 yields 12, while a raw total of
                // 11 removes the entry and yields 11.
                overriddenCount = rawTotalMessageCount; // unless we override it below

                lock (_countOverrides)
                {
                    FolderCountOverride fco;
                    if (_countOverrides.TryGetValue(this.Path, out fco))
                    {
                        if (fco.ListFoldersTotalMessageCount == rawTotalMessageCount &&
                            fco.ListFoldersUnreadMessageCount == unreadMessageCount)
                        {
                            overriddenCount = fco.OverrideTotalMessageCount;
                        }
                        else
                        {
                            // A mismatch means the listing changed after the override was
                            // recorded, so the entry is discarded for good.
                            _countOverrides.Remove(this.Path);
                        }
                    }
                }
            }
            else
            {
                // Local folders always report the local store's count.
                overriddenCount = localFolderInfo.MailCount;
            }
            return overriddenCount;
        }

        protected override int UnreadMessageCountOverride(int rawUnreadMessageCount)
        {
            int overriddenCount = 0;
            if (localFolderInfo == null)
            {
                overriddenCount = rawUnreadMessageCount; // unless we override it below

                lock (_countOverrides)
                {
                    FolderCountOverride fco;
                    if (_countOverrides.TryGetValue(this.Path, out fco))
                    {
                        // Mirrors the total-count check: it compares the stored listing pair with
                        // the current total field and the raw unread count.
                        if (fco.ListFoldersTotalMessageCount == totalMessageCount &&
                            fco.ListFoldersUnreadMessageCount == rawUnreadMessageCount)
                        {
                            overriddenCount = fco.OverrideUnreadMessageCount;
                        }
                        else
                        {
                            _countOverrides.Remove(this.Path);
                        }
                    }
                }
            }
            else
            {
                overriddenCount = localFolderInfo.UnreadMailCount;
            }
            return overriddenCount;
        }

        protected override void SetLocalDisplayName(string newName)
        {
            if (localFolderInfo != null)
            {
                // Local paths use newline as the separator, and only the last segment is replaced.
                // For example, "Inbox\nOld" renamed to "New" becomes "Inbox\nNew".
                string[] parts = localFolderInfo.Folder.Split(new char[] { '\n' });
                if (parts.Length > 0)
                {
                    parts[parts.Length - 1] = newName;
                    localFolderInfo.Folder = string.Join("\n", parts);
                }
                else
                {
                    localFolderInfo.Folder = newName;
                }

                // Path and both counts are announced because they are read from the local folder.
                OnPropertyChanged(() => Path);
                OnPropertyChanged(() => TotalMessageCount);
                OnPropertyChanged(() => UnreadMessageCount);
            }
        }

        protected override string GetLocalFolderPathOverride()
        {
            // Null for remote folders.
            return localFolderInfo?.Folder;
        }

        protected override void SetLocalFolderPathOverride(string path)
        {
            if (localFolderInfo != null)
            {
                localFolderInfo.Folder = path;
                OnPropertyChanged(() => TotalMessageCount);
                OnPropertyChanged(() => UnreadMessageCount);
            }
        }

        internal void CopyPotentialUpdates(MailFolder other)
        {
            // A null source leaves this folder unchanged.
            if( other == null)
            {
                return;
            }

            DisplayName = other.DisplayName;

            // Copies the backing fields directly, then raises the notifications itself, including
            // HasUnreadMessages.
            unreadMessageCount = other.unreadMessageCount;
            OnPropertyChanged(() => UnreadMessageCount);
            OnPropertyChanged(() => HasUnreadMessages);

            totalMessageCount = other.totalMessageCount;
            OnPropertyChanged(() => TotalMessageCount);
        }
    }
}
