using System.Data.Linq.Mapping;

using QuavaVex.Util;

namespace QuavaVex.Models
{
    /// <summary>
    /// <para>An EmailAction is an <em>outgoing</em> event representing an intent to operate on the email message
    /// or folder, like deleting the message, or marking it as read.</para>
    ///
    /// <para>Actions are stored in the emailActions table until they have been sent.</para>
    /// </summary>
    [Table(Name = "emailActions")]
    public class EmailAction : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// <para>Is primary key of row</para>
        /// </summary>
        [Column(Name = "uid", IsPrimaryKey = true)]
        public string uid { get; set; }
        
        [Column(Name = "folder")]
        public string Folder { get; set; }

        [Column(Name = "folderId")]
        public string FolderId { get; set; }

        [Column(Name = "action")]
        public string Action { get; set; }

        [Column(Name = "isRead")]
        public bool IsRead { get; set; }
        public EmailAction()
        {
        }

        public EmailAction(EmailRow row, string action)
        {
            this.uid = row.uid;
            this.Folder = row.Folder;
            this.FolderId = row.FolderId;
            this.IsRead = row.IsRead == true && row.IsBrandNew != true;
            this.Action = action;
        }

        public EmailAction(string uid, string folder, string action)
        {
            this.uid = uid;
            this.Folder = folder;
            this.FolderId = "";
            this.IsRead = false;
            this.Action = action;
        }

        /// <summary>
        /// Add action based on tracking data
        /// </summary>
        /// <param name="row"></param>
        /// <param name="action"></param>
        /// <param name="wrapper"></param>
        /// <param name="support"></param>
        public static void StartActionOnRow(EmailRow row, string action, SqlTransactionWrapper wrapper, ref SqlExecuteSupport support)
        {
            if (support == null)
            {
                // Create the insert support once so it can be reused for multiple adds
                support = new SqlExecuteSupport("emailActions", typeof(EmailAction), true);
            }
            support.InsertExecCommand(wrapper, new EmailAction(row, action));
        }

        /// <summary>
        /// Add model for email action
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="folder"></param>
        /// <param name="action"></param>
        /// <param name="wrapper"></param>
        public static void StartActionOnRow(string uid, string folder, string action, SqlTransactionWrapper wrapper)
        {
            Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                "INSERT OR REPLACE INTO emailActions (uid, folder, action) VALUES ({0}, {1}, {2});",
                uid, folder, action
            );
        }

        /// <summary>
        /// Delete models by table key uid
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="action"></param>
        /// <param name="wrapper"></param>
        public static void ActionSucceeded(string uid, string action, SqlTransactionWrapper wrapper)
        {
            Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                "DELETE FROM emailActions WHERE (uid = {0});",
                uid
            );
        }

        /// <summary>
        /// Delete actions for row.uid when its Folder has changed from the folder in EmailAction record
        /// </summary>
        /// <param name="row"></param>
        /// <param name="wrapper"></param>
        public static void CleanupActionOnRow(EmailRow row, SqlTransactionWrapper wrapper)
        {
            Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                "DELETE FROM emailActions WHERE (uid = {0} AND Folder <> {1});",
                row.uid, row.Folder
            );
        }
    }
}
