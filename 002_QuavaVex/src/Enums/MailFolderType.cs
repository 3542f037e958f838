/*
 * Lists mail folder kinds and attaches per-folder metadata as attributes. These are a
 * CompatibleSourceFolder list of other folder types, a FolderEditPermission level, an
 * ImageResourceId icon name, BusinessMetricParamValues holding a format string with a {0} slot
 * plus one or two further strings, and on some members a JasType string. Values are explicit, 0 to
 * 21, so they stay fixed if members are reordered. Attributes sit only on members 0 to 13; from 14
 * upward nothing is attached, so attribute lookups on those members find none.
 */
using QuavaVex.Attributes;

namespace QuavaVex.Enums
{
    /// <summary>
    /// This enum matches 1:1 the mail folder type used in the LANRAVEX Mail JWS
    /// </summary>
    public enum MailFolderType
    {
        /// <summary>
        /// A container that is part of standard LANRAVEX mail's default folder collection
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Spam,
            MailFolderType.Deleted,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("Inbox")]
        [BusinessMetricParamValues("Manage Mail{0}: Inbox Folder", "msgLst_inbx", "inboxFlder")]
        [JasType("Inbox")]
        Inbox = 0,

        /// <summary>
        /// New lists Inbox and Old as sources and, unlike Inbox, which maps to the JAS string
        /// Inbox, has no JasType.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.Old,
            MailFolderType.Spam,
            MailFolderType.Deleted,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("NewMail")]
        [BusinessMetricParamValues("Manage Mail{0}: New Folder", "msgLst_newMail", "newFlder")]
        New = 1,

        /// <summary>
        /// Old leaves out Spam and Deleted, so the source relation is not symmetric: Spam lists
        /// Old, but Old does not list Spam.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("OldMail")]
        [BusinessMetricParamValues("Manage Mail{0}: Old Folder", "msgLst_oldMail", "oldFlder")]
        Old = 2,

        /// <summary>
        /// Sent accepts only Deleted as a source folder.
        /// </summary>
        [CompatibleSourceFolder(MailFolderType.Deleted)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("SentFolder")]
        [JasType("Sent")]
        [BusinessMetricParamValues("Manage Mail{0}: Sent Folder", "msgList_sent", "sentFldr")]
        Sent = 3,

        /// <summary>
        /// Spam's metric attribute has one string after the format, where Inbox, New, Old and Sent
        /// give two.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("SpamFolder")]
        [JasType("Spam")]
        [BusinessMetricParamValues("Manage Mail{0}: Spam Folder", "msgLst_spm")]
        Spam = 4,

        /// <summary>
        /// Deleted accepts Inbox, New, Old, Sent and the remote saved and personal folders, but no
        /// Local* type.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.RefreshOnly)]
        [ImageResourceId("TrashFolder")]
        [JasType("Deleted")]
        [BusinessMetricParamValues("Manage Mail{0}: Trash Folder", "msgLst_trsh")]
        Deleted = 5,

        /// <summary>
        /// RemotePersonal is the first member with DeleteAndRename permission, and it lists itself
        /// as a source. Its metric strings are identical to those of SavedIMs.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.DeleteAndRename)]
        [ImageResourceId("ClosedFolder")]
        [JasType("Personal")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on LANRAVEX - Custom Folder", "msgLst_usrFldr")]
        RemotePersonal = 6,

        /// <summary>
        /// LocalPersonal alone gets Full permission. Along with LocalSaved, it has the longest
        /// source list, 11 types, including all four Local* types and itself.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs,
            MailFolderType.LocalPersonal,
            MailFolderType.LocalRead,
            MailFolderType.LocalSaved,
            MailFolderType.LocalSent)]
        [FolderEditPermission(FolderEditPermissionEnum.Full)]
        [ImageResourceId("ClosedFolder")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on My PC - Custom Folder", "msgLst_usrFldr")]
        LocalPersonal = 7,

        /// <summary>
        /// RemoteSaved has Create permission and, like RemotePersonal, lists itself among its
        /// sources.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs)]
        [FolderEditPermission(FolderEditPermissionEnum.Create)]
        [ImageResourceId("ClosedFolder")]
        [JasType("Saved")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on LANRAVEX", "msgLst_savedLANRAVEX")]
        RemoteSaved = 8,

        /// <summary>
        /// LocalSaved, LocalSent and LocalRead share CreateAndSave permission and the same Saved on
        /// My PC metric strings. None of the Local* types has a JasType.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs,
            MailFolderType.LocalPersonal,
            MailFolderType.LocalRead,
            MailFolderType.LocalSaved,
            MailFolderType.LocalSent)]
        [FolderEditPermission(FolderEditPermissionEnum.CreateAndSave)]
        [ImageResourceId("ClosedFolder")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on My PC", "msgLst_savedPC")]
        LocalSaved = 9,


        /// <summary>
        /// SavedIMs does not list itself as a source, unlike RemoteSaved and RemotePersonal.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal)]
        [FolderEditPermission(FolderEditPermissionEnum.DeleteAndRename)]
        [ImageResourceId("ClosedFolder")]
        [JasType("SavedIMs")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on LANRAVEX - Custom Folder", "msgLst_usrFldr")]
        SavedIMs = 10,

        /// <summary>
        /// Drafts has no CompatibleSourceFolder or FolderEditPermission attribute, so lookups of
        /// either find no attribute for it.
        /// </summary>
        [ImageResourceId("ClosedFolder")]
        [JasType("Drafts")]
        [BusinessMetricParamValues("Manage Mail{0}: Drafts Folder", "msgLst_drft", "")]
        Drafts = 11,


        /// <summary>
        /// LocalSent leaves out Inbox, New and Old, accepting only Sent and the saved, personal and
        /// local folders.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Sent,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs,
            MailFolderType.LocalPersonal,
            MailFolderType.LocalRead,
            MailFolderType.LocalSaved,
            MailFolderType.LocalSent)]
        [FolderEditPermission(FolderEditPermissionEnum.CreateAndSave)]
        [ImageResourceId("ClosedFolder")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on My PC", "msgLst_savedPC")]
        LocalSent = 12,


        /// <summary>
        /// LocalRead accepts the same sources as LocalPersonal except Sent, giving 10 types.
        /// </summary>
        [CompatibleSourceFolder(
            MailFolderType.Inbox,
            MailFolderType.New,
            MailFolderType.Old,
            MailFolderType.RemoteSaved,
            MailFolderType.RemotePersonal,
            MailFolderType.SavedIMs,
            MailFolderType.LocalPersonal,
            MailFolderType.LocalRead,
            MailFolderType.LocalSaved,
            MailFolderType.LocalSent)]
        [FolderEditPermission(FolderEditPermissionEnum.CreateAndSave)]
        [ImageResourceId("ClosedFolder")]
        [BusinessMetricParamValues("Manage Mail{0}: Saved on My PC", "msgLst_savedPC")]
        LocalRead = 13,

        /// <summary>
        /// From here to Unknown (21), members carry no attributes, so icon, permission and metric
        /// lookups find nothing for them.
        /// </summary>
        SearchFakeFolderType = 14,

        InvalidType = 15,

        Other = 16,

        Local = 17,

        Location = 18,

        Personal = 19,

        Standard = 20,

        Unknown = 21
    }
}
