/*
 * Maps the lowercase JSON fields id, name, unread and total onto the Id, Path and message-count
 * properties of MailFolderBase, and merges later server updates into an existing folder.
 */
using QuavaVex.MailInterfaces;
using QuavaVex.Models;
using System;

namespace QuavaVex.Jws
{
    public class JwsFolder : MailFolderBase
    {
        public string id
        {
            get { return Id; }
            set { Id = value; }
        }
        public string name
        {
            get { return Path; }
            set { Path = value; }
        }
        public string[] types { get; set; }
        public int unread
        {
            get { return UnreadMessageCount; }
            set { UnreadMessageCount = value; }
        }
        public int total
        {
            get { return TotalMessageCount; }
            set { TotalMessageCount = value; }
        }

        public JwsFolder() { }
        public JwsFolder(string path, string id = "") : base(path, id) { }

        public void UpdatePathOnly(String newPath)
        {
            this.path = newPath;
        }

        /// <summary>
        /// Copies the unread count, total count and path from a full folder, and returns true if
        /// any of them differed. A null argument returns false. For the Inbox, the new-mail count
        /// is adjusted even when nothing changed.
        /// </summary>
        public bool UpdateOnFolderChange(JwsFolder other)
        {

            bool newMail = false;
            if (other == null) return newMail;
            if (UnreadMessageCount != other.UnreadMessageCount)
            {
                UnreadMessageCount = other.UnreadMessageCount;
                newMail = true;
            }
            if (TotalMessageCount != other.TotalMessageCount)
            {
                TotalMessageCount = other.TotalMessageCount;
                newMail = true;
            }
            if (Path != other.Path)
            {
                Path = other.Path;
                newMail = true;
            }
            if (Type == QuavaVex.Enums.MailFolderType.Inbox)
            {
                EmailModel.Instance.AdjustNewMailCount(this);
            }
            return newMail;
        }

        /// <summary>
        /// Applies a partial update: a null count, or a null or empty name, is treated as
        /// unchanged, so only the fields that are present are applied. A rename also raises a
        /// DisplayName change notification, and the method returns true if anything changed.
        /// </summary>
        public bool UpdateOnFolderChange(JwsMinimalFolder other)
        {
            bool newMail = false;
            if (other == null) return newMail;

            if( other.unread.HasValue && (UnreadMessageCount != other.unread))
            {
                UnreadMessageCount = other.unread.Value;
                newMail = true;
            }
            if (other.total.HasValue && (TotalMessageCount != other.total))
            {
                TotalMessageCount = other.total.Value;
                newMail = true;
            }
            if (!string.IsNullOrEmpty(other.name) && Path != other.name)
            {
                Path = other.name;
                this.OnPropertyChanged(() => DisplayName);
                newMail = true;
            }
            if (Type == QuavaVex.Enums.MailFolderType.Inbox)
            {
                EmailModel.Instance.AdjustNewMailCount(this);
            }
            return newMail;
        }
    }
}
