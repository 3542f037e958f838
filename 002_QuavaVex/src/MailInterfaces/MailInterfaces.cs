using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.Models.Email;
using QuavaVex.ExtensionMethods;
using QuavaVex.Enums;
using QuavaVex.Util;
using QuavaVex.Jws;

namespace QuavaVex.MailInterfaces
{
    public class MailFolderBase : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        protected LocalStoreFolder localFolderInfo; // local folder (when Id is empty)
        private static string _newMailFolderName;
        private static string _oldMailFolderName;
        public QuavaVex.Models.MailSettings MailSettings
        {
            get { return QuavaVex.Models.MailSettings.Instance; }
        }

        public ObservableCollectionWithAppend<MailFolderBase> SubFolders { get; set;}

        public void NotifySubfolderHasChanged()
        {
            this.OnPropertyChanged(() => SubFolders);
        }

        private QuavaVex.Enums.MailFolderType GetLocalType()
        {
            if (this.IsOutgoing)
            {
                return QuavaVex.Enums.MailFolderType.LocalSent;
            }
            else if (QuavaVex.ExtensionMethods.ExtensionMethods.CompareLocalFolderPaths(QuavaVex.Properties.Resources.LocalEmailRoot, this.Path) == 0)
            {
                return QuavaVex.Enums.MailFolderType.LocalSaved;
            }
            else if (QuavaVex.ExtensionMethods.ExtensionMethods.CompareLocalFolderPaths(QuavaVex.Properties.Resources.LocalEmailRead, this.Path) == 0)
            {
                return QuavaVex.Enums.MailFolderType.LocalRead;
            }

            return QuavaVex.Enums.MailFolderType.LocalPersonal;
        }

        private QuavaVex.Enums.MailFolderType _forcedType = QuavaVex.Enums.MailFolderType.InvalidType;
        public QuavaVex.Enums.MailFolderType Type
        {
            get
            {
                if (QuavaVex.Enums.MailFolderType.InvalidType != _forcedType)
                {
                    return _forcedType;
                }

                if (this.Id == QuavaVex.Jws.JwsSupport.Instance.INBOX_FOLDER)
                {
                    if (_newMailFolderName == null)
                    {
                        _newMailFolderName = QuavaVex.Properties.Resources.NewMailFolder;
                    }
                    if (_oldMailFolderName == null)
                    {
                        _oldMailFolderName = QuavaVex.Properties.Resources.OldMailFolder;
                    }

                    if (this.DisplayName == _newMailFolderName)
                        return QuavaVex.Enums.MailFolderType.New;
                    if (this.DisplayName == _oldMailFolderName)
                        return QuavaVex.Enums.MailFolderType.Old;
                    else
                        return QuavaVex.Enums.MailFolderType.Inbox;
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.SENT_FOLDER)
                {
                    return QuavaVex.Enums.MailFolderType.Sent;
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.DRAFTS_FOLDER)
                {
                    return QuavaVex.Enums.MailFolderType.Drafts;
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.TRASH_FOLDER)
                {
                    return QuavaVex.Enums.MailFolderType.Deleted;
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.SPAM_FOLDER)
                {
                    return QuavaVex.Enums.MailFolderType.Spam;
                }
                else if (this.IsLocal)
                {
                    return GetLocalType();
                }
                else
                {
                    string folderPath = this.Path.ToLower();
                    if (folderPath == "saved" || folderPath == "/saved") // Remote "Saved" folder
                        return QuavaVex.Enums.MailFolderType.RemoteSaved;
                    else
                        return QuavaVex.Enums.MailFolderType.RemotePersonal;
                }
            }
            set
            {
                // Currently, only certain Remote folders need to have a different type, such as the WebRoot (Saved) folder
                _forcedType = value;
            }
        }

        public int TypeSortOrder
        {
            get
            {
                var sortOrder = (int) this.Type;
                // Reassign Sort order for HostFolders as it will be same as Local Folders
                switch ((int) this.Type)
                {
                    case (int) QuavaVex.Enums.MailFolderType.Inbox:
                        sortOrder = 100;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.New:
                        sortOrder = 110;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Old:
                        sortOrder = 120;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.LocalSent:
                        sortOrder = 130;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Sent:
                        sortOrder = 140;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Drafts:
                        sortOrder = 150;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Deleted:
                        sortOrder = 190;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Spam:
                        sortOrder = 200;
                        break;
                    case (int) QuavaVex.Enums.MailFolderType.Local:
                    case (int) QuavaVex.Enums.MailFolderType.LocalSaved:
                    case (int) QuavaVex.Enums.MailFolderType.LocalRead:
                    case (int) QuavaVex.Enums.MailFolderType.LocalPersonal:
                    case (int) QuavaVex.Enums.MailFolderType.RemoteSaved:
                    case (int) QuavaVex.Enums.MailFolderType.RemotePersonal:
                        sortOrder = 300; // Reserved for folders that come from the Remote (persisted) or Local (user-persisted) FolderModels
                        break;
                    default:
                        break;
                }

                return sortOrder;
            }
        }

        public string FullSortOrder
        {
            get { return this.TypeSortOrder.ToString("D3") + this.DisplayName; }
        }

        bool isExpanded;
        public bool IsExpanded
        {
            get
            {
                return this.isExpanded;
            }
            set
            {
                SetProperty(ref this.isExpanded, value);
            }
        }

        protected virtual int TotalMessageCountOverride(int rawTotalMessageCount)
        {
            return rawTotalMessageCount;
        }

        protected int totalMessageCount;
        public int TotalMessageCount
        {
            get
            {
                // Don't count unread for the unread mail folder (dynamically created) since it contains
                // (pointers to) the same stuff as the inbox.
                QuavaVex.Enums.MailFolderType folderMailType = this.Type;
                if (QuavaVex.Enums.MailFolderType.New == folderMailType ||
                    QuavaVex.Enums.MailFolderType.Old == folderMailType)
                {
                    if (null != this.Parent)
                    {
                        return this.Parent.TotalMessageCount;
                    }
                    else
                    {
                        return 0;
                    }
                }

                return this.TotalMessageCountOverride(this.totalMessageCount);
            }
            set
            {
                this.SetProperty(ref this.totalMessageCount, value);
                if ((this.SubFolders?.Count ?? 0) > 0 && MailFolderType.Inbox == this.Type)
                {
                    foreach (var child in this.SubFolders)
                    {
                        (child)?.OnPropertyChanged(() => child.TotalMessageCount);
                    }
                }
            }
        }

        protected virtual int UnreadMessageCountOverride(int rawUnreadMessageCount)
        {
            return rawUnreadMessageCount;
        }

        protected int unreadMessageCount;
        public int UnreadMessageCount
        {
            get
            {
                // Don't count unread for the unread mail folder (dynamically created) since it contains
                // (pointers to) the same stuff as the inbox.
                QuavaVex.Enums.MailFolderType folderMailType = this.Type;
                if (QuavaVex.Enums.MailFolderType.New == folderMailType ||
                    QuavaVex.Enums.MailFolderType.Old == folderMailType)
                {
                    if (null != this.Parent)
                    {
                        return this.Parent.UnreadMessageCount;
                    }
                    else
                    {
                        return 0;
                    }
                }

                return this.UnreadMessageCountOverride(this.unreadMessageCount);
            }
            set
            {
                if (this.SetProperty(ref this.unreadMessageCount, value))
                {
                    this.OnPropertyChanged(() => HasUnreadMessages);
                    var childCnt = this.SubFolders?.Count ?? 0;
                    if (childCnt > 0 && MailFolderType.Inbox == this.Type)
                    {
                        foreach (var child in this.SubFolders)
                        {
                            (child)?.OnPropertyChanged(() => child.UnreadMessageCount);
                            (child)?.OnPropertyChanged(() => child.HasUnreadMessages);
                        }
                    }
                }
            }
        }

        // All folders have an ID
        // Personal folders will have ids like "300", "222", etc
        // Built-in folders will have ids like "1", "2", etc
        //   Inbox is 1
        //   Draft is 4
        //   Sent is 5
        //   Deleted is 7
        public string Id { get; set; }

        public bool HasUnreadMessages
        {
            get { return (0 < this.UnreadMessageCount); }
        }

        private string ComputeDisplayName()
        {
            if (this.IsHostFolder)
            {
                if (this.Path.ToLower() == "saved") // Remote "Saved" root folder
                {
                    return QuavaVex.Properties.Resources.RemoteSavedRootFolderName;
                }

                string specialFolderName;
                if (this.Id == QuavaVex.Jws.JwsSupport.Instance.INBOX_FOLDER)
                {
                    if (String.IsNullOrEmpty(displayName))
                    {
                        specialFolderName = QuavaVex.Properties.Resources.InboxMailFolder;
                        if (!String.IsNullOrWhiteSpace(specialFolderName))
                        {
                            return specialFolderName;
                        }
                    }
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.SENT_FOLDER)
                {
                    specialFolderName = QuavaVex.Properties.Resources.SentMailFolder;
                    if (!String.IsNullOrWhiteSpace(specialFolderName))
                    {
                        return specialFolderName;
                    }
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.DRAFTS_FOLDER)
                {
                    specialFolderName = QuavaVex.Properties.Resources.DraftsMailFolder;
                    if (!String.IsNullOrWhiteSpace(specialFolderName))
                    {
                        return specialFolderName;
                    }
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.TRASH_FOLDER)
                {
                    specialFolderName = QuavaVex.Properties.Resources.DeletedMailFolder;
                    if (!String.IsNullOrWhiteSpace(specialFolderName))
                    {
                        return specialFolderName;
                    }
                }
                else if (this.Id == QuavaVex.Jws.JwsSupport.Instance.SPAM_FOLDER)
                {
                    specialFolderName = QuavaVex.Properties.Resources.SpamMailFolder;
                    if (!String.IsNullOrWhiteSpace(specialFolderName))
                    {
                        return specialFolderName;
                    }
                }
            }

            if (!String.IsNullOrEmpty(displayName))
            {
                return displayName;
            }

            // Use the last path portion as display value
            displayName = this.Path?.Substring(this.Path.LastIndexOf('\n') + 1) ?? String.Empty;
            if (!this.IsLocal)
            {
                if (displayName.StartsWith("/"))
                {
                    displayName = displayName.Substring(1);
                }
                if (displayName.StartsWith("Saved/"))
                {
                    displayName = displayName.Substring(6);
                }
            }

            return displayName;
        }

        protected string displayName;
        public string DisplayName
        {
            get
            {
                return ComputeDisplayName();
            }

            set
            {
                this.SetProperty(ref displayName, value);
                this.SetLocalDisplayName(value);
                this.OnPropertyChanged(() => this.FullSortOrder);
            }
        }

        protected virtual void SetLocalDisplayName(string newName)
        {
        }

        protected string path;

        protected virtual string GetLocalFolderPathOverride()
        {
            return null;
        }

        protected virtual void SetLocalFolderPathOverride(string path)
        {
        }

        public string Path
        {
            get
            {
                string localFoderPath = GetLocalFolderPathOverride();
                return localFoderPath ?? this.path;
            }
            set
            {
                this.SetProperty(ref this.path, value);
                this.displayName = String.Empty; // Force recompute of display name
                this.OnPropertyChanged(() => DisplayName);

                MailFolderBase updatedFolderInfo = QuavaVex.Models.EmailModel.Instance.AllMailFolders.SelectManyNested(f => f.SubFolders).FirstOrDefault(f => f.Path == value);
                if (null != updatedFolderInfo)
                {
                    this.Type = updatedFolderInfo.Type;
                }

                SetLocalFolderPathOverride(value);
            }
        }

        MailFolderBase parent;
        public MailFolderBase Parent
        {
            get
            {
                return parent;
            }
            set
            {
                this.SetProperty(ref parent, value);
            }
        }

        /*********************
         *  Local Functions  *
         *********************/

        // isLocal is set by client code to distinguish local folders regardless of whether the Id is null or empty
        // but folder ids with leading zeroes (i.e. "0300" vs "300") will be considered as local folders since such ids
        // likely came from attempts to parse Local folders into ints and creating "0300" from "300" => 0 + "300".
        public bool isLocal { get; set; }
        protected bool? _localFolder;
        static string localSentPath;
        public static string LocalSentPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(localSentPath))
                {
                    // Use the actual mail_youve_sent folder instead of creating a mail_youve_sent, if possible, that is.
                    MailFolderBase mailyouveSentFolder = null;
                    if (null != QuavaVex.Models.EmailModel.Instance.LocalSavedRoot)
                    {
                        mailyouveSentFolder =  QuavaVex.Models.EmailModel.Instance.LocalSavedRoot.SubFolders.FirstOrDefault(f => f.Path.EndsWith(QuavaVex.Properties.Resources.MailYouveSentCommand));
                    }

                    if (null != mailyouveSentFolder)
                    {
                        localSentPath = mailyouveSentFolder.Path;
                    }
                    else
                    {
                        localSentPath = QuavaVex.Properties.Resources.LocalEmailSent.Replace("\r\n", "\n");
                    }
                }

                return localSentPath;
            }
        }
        static string localReadPath;
        public static string LocalReadPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(localReadPath))
                {
                    // Use the actual Read folder instead of creating one, if possible, that is.
                    MailFolderBase localReadFolder = null;
                    if (null != QuavaVex.Models.EmailModel.Instance.LocalSavedRoot)
                    {
                        localReadFolder = QuavaVex.Models.EmailModel.Instance.LocalSavedRoot.SubFolders.FirstOrDefault(f => f.Type == MailFolderType.LocalRead);
                    }

                    if (null != localReadFolder)
                    {
                        localReadPath = localReadFolder.Path;
                    }
                    else
                    {
                        localReadPath = QuavaVex.Properties.Resources.LocalEmailRead.Replace("\r\n", "\n");
                    }
                }

                return localReadPath;
            }
        }

        bool localIsOutgoing;
        public bool IsLocalOutgoing()
        {
            if ( localIsOutgoing ||
                (!string.IsNullOrEmpty(LocalSentPath) && !string.IsNullOrEmpty(this.Path) && this.Path.StartsWith(LocalSentPath))
               )
            {
                return true;
            }
            return false;
        }

        // An Outgoing folder is one whose mail goes back to the right side of the divide (often displaying
        // recipient names instead of sender names and including Draft folders). This method must be called from the UI thread
        public bool IsOutgoing
        {
            get
            {
                if (this.IsLocal)
                {
                    return IsLocalOutgoing();
                }
                else
                {
                    return this.Id == QuavaVex.Jws.JwsSupport.Instance.DRAFTS_FOLDER || this.Id == QuavaVex.Jws.JwsSupport.Instance.SENT_FOLDER;
                }
            }
            set { localIsOutgoing = value; }
        }

        public void InitSubFolders()
        {
            this.SubFolders = new ObservableCollectionWithAppend<MailFolderBase>();

            ExtensionMethods.ExtensionMethods.StartOnUiThread(() =>
            {
                this.SubFolders.AutoEnableCollectionSynchronization();
            });
        }

        public MailFolderBase()
        {
            this.InitSubFolders();
        }

        public MailFolderBase(string path, string id = "")
        {
            this.InitSubFolders();

            this.Path = path;
            this.Id = id;
            this.IsExpanded = true;
        }

        /***********************
         *  Local Helpers      *
         ***********************/

        // Moved out of Local MailFolder as client code needs this, but may not have a full blown LocalMailFolder instance
        // handy.
        public static bool IsLocalFolderId(string folderId)
        {
            int folderIdAsInt;
            if (QuavaVex.Jws.JwsSupport.UseJwsApi())
            {
                return String.IsNullOrEmpty(folderId) || (false == Int32.TryParse(folderId, out folderIdAsInt) || ("0" == folderId));
            }
            else
            {
                return (((false == String.IsNullOrEmpty(folderId)) &&
                         (false == Int32.TryParse(folderId, out folderIdAsInt))) ||
                        ("0" == folderId)); // Added case where folderId == "0" because it's what jws_api say is the FolderId of local folders
            }
        }

        public bool IsLocal
        {
            get
            {
                if (false == isLocal)
                {
                    isLocal = (null != localFolderInfo);
                }

                if (false == isLocal)
                {
                    isLocal = IsLocalFolderId(this.Id);
                }

                return isLocal;
            }
        }

        public static bool IsHostFolderId(string folderId)
        {
            int folderIdAsInt;
            return ((false == String.IsNullOrEmpty(folderId)) &&
                    (Int32.TryParse(folderId, out folderIdAsInt)));
        }

        public bool IsHostFolder
        {
            get { return (!isLocal) && IsHostFolderId(this.Id); }
        }

        public bool Equals(MailFolderBase other)
        {
            if (null == other)
            {
                return false;
            }

            // Id and path are enough here (no Mail list check to avoid circular references when
            // event link a mail to its folder an one folder has mails)
            return (this.Id == other.Id) &&
                   (this.Path == other.Path) &&
                   (this.Type == other.Type) &&
                   (0 == this.SubFolders.Except(other.SubFolders).Count()) &&
                   (0 == other.SubFolders.Except(this.SubFolders).Count());
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as MailFolderBase);
        }

        public override int GetHashCode()
        {
            if (false == String.IsNullOrEmpty(this.Id))
            {
                return this.Id.GetHashCode();
            }
            else
            {
                return this.Path.GetHashCode();
            }
        }

        public void UpdateLocal(string newPath)
        {
            {
                if (this.IsLocal && false == String.IsNullOrWhiteSpace(newPath))
                {
                    var folderMailType = this.Type;
                    this.Path = newPath;
                    var splitPath = newPath.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitPath.Any() && splitPath.LastOrDefault() != this.DisplayName)
                    {
                        this.DisplayName = splitPath.LastOrDefault();
                    }
                    this.Type = folderMailType;
                }
            }
        }

        public override string ToString()
        {
            return this.DisplayName;
        }

        /*********************
         *  Folder filters   *
         *********************/

        public Func<IMailInfo, bool> Filter
        {
            get
            {
                switch (this.Type)
                {
                    case MailFolderType.New:
                        return row => null != row && (true != row.IsRead || true == row.IsFlagged);
                    case MailFolderType.Old:
                        return row => null != row && true == row.IsRead && true != row.IsFlagged;
                    default:
                        return null;
                }
            }
        }

    }

    public static class MailInfoShared
    {
        public static HashSet<string> KnownEmailAddressFromAB
        {
            private get
            {
                lock (__knownEmailAddressFromABLock)
                {
                    return _knownEmailAddressFromAB;
                }
            }

            set
            {
                lock (__knownEmailAddressFromABLock)
                {
                    _knownEmailAddressFromAB = value;
                }
            }
        }

        public static void RemoveKnownEmailAddress(string email)
        {
            lock (__knownEmailAddressFromABLock)
            {
                _knownEmailAddressFromAB.Remove(email.ToLower());
            }
        }

        public static void AddKnownEmailAddress(string email)
        {
            lock (__knownEmailAddressFromABLock)
            {
                _knownEmailAddressFromAB.Add(email.ToLower());
            }
        }

        public static void ClearKnownEmailAddress()
        {
            lock (__knownEmailAddressFromABLock)
            {
                _knownEmailAddressFromAB.Clear();
            }
        }

        static HashSet<string> _lanravexAliases = new HashSet<string>(new[]
            {
                "lanravex.com",
                "aim.com",
                "netscape.net",
                "cs.com",
                "lanravex.fr",
                "lanravex.de",
                "lanravex.co.uk",
                "wmconnect.com"
            });

        public static bool IsKnownAddress(this string emailAddress)
        {
            var result = false;
            if (!string.IsNullOrEmpty(emailAddress))
            {
                emailAddress = emailAddress.ToLower();

                // Address is sending address "known by the host (server)":
                if (true == JwsSupport.Instance.UserSendingEmails?.Contains(emailAddress))
                {
                    return true;
                }

                // Address may also be in the address book (but may be a local or remote contact)
                lock (__knownEmailAddressFromABLock)
                {
                    result = _knownEmailAddressFromAB.Contains(emailAddress);

                    if (!result) // See if the address is an LANRAVEX domain
                    {
                        var splitAddress = emailAddress.Split('@');
                        if (2 == splitAddress.Count() && _lanravexAliases.Contains(splitAddress[1]))
                        {
                            result = _knownEmailAddressFromAB.Contains(splitAddress[0]);
                            if (result)
                            {
                                _lanravexAliases.Add(emailAddress);
                            }
                        }
                    }
                }
            }

            return result;
        }

        public static bool IsKnown(IMailInfo info)
        {
            if (true == info.HostKnownFlag)
            {
                return true;
            }

            return info.senderEmail.IsKnownAddress();
        }

        static object __knownEmailAddressFromABLock = new object();
        static HashSet<string> _knownEmailAddressFromAB = new HashSet<string>();
    }
}
