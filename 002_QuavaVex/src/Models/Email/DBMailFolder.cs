using System.Data.Linq.Mapping;
using QuavaVex.Enums;

namespace QuavaVex.Models.Email
{
    public enum MailboxMailProtocol
    {
        Imap4
    }

    /// <summary>
    /// A mail folder row of the local user database (table mailFolders).
    /// </summary>
    [Table(Name = "mailFolders")]
    public class DBMailFolder
    {
        public DBMailFolder() { }

        public DBMailFolder(string id, string display_name, bool is_hidden, MailFolderType folder_type, MailboxMailProtocol protocol,
            int unread_count, string sync_state, bool is_selectable, bool is_deletable, bool is_renamable, bool is_moveable,
            bool can_have_children, bool is_subscribed, bool is_local, string icon, bool is_system, int total_count, string path,
            DBMailFolder parentFolder = null, string account = null)
        {
            this.id = id;
            this.display_name = display_name;
            this.is_hidden = is_hidden;
            this.folder_type = (int)folder_type;
            this.protocol = (int)protocol;
            this.unread_count = unread_count;
            this.sync_state = sync_state;
            this.is_selectable = is_selectable;
            this.is_deletable = is_deletable;
            this.is_renamable = is_renamable;
            this.is_moveable = is_moveable;
            this.can_have_children = can_have_children;
            this.is_subscribed = is_subscribed;
            this.is_local = is_local;
            this.icon = icon;
            this.is_system = is_system;
            this.total_count = total_count;
            this.path = string.IsNullOrEmpty(path) && parentFolder != null ? parentFolder.path + "\n" + display_name : path;
            parent_id = parentFolder?.id;
            this.account = account;
        }

        [Column(IsPrimaryKey = true)] public string id { get; set; }
        [Column] public string display_name { get; set; }
        [Column] public bool is_hidden { get; set; }
        [Column] public int folder_type { get; set; }
        [Column] public int protocol { get; set; }
        [Column] public int unread_count { get; set; }
        [Column] public string sync_state { get; set; }
        [Column] public bool is_selectable { get; set; }
        [Column] public bool is_deletable { get; set; }
        [Column] public bool is_renamable { get; set; }
        [Column] public bool is_moveable { get; set; }
        [Column] public bool can_have_children { get; set; }
        [Column] public bool is_subscribed { get; set; }
        [Column] public bool is_local { get; set; }
        [Column] public string icon { get; set; }
        [Column] public bool is_system { get; set; }
        [Column] public int total_count { get; set; }
        [Column] public string path { get; set; }
        [Column] public string parent_id { get; set; }
        [Column] public string account { get; set; }
    }
}
