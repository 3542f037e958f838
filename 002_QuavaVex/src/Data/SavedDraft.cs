/*
 * Stores mail drafts for the active user as rows in a LINQ to SQL table, with one row per draft
 * id, so they can be restored later. Save turns an IMailData into JSON through a shared serializer
 * that has SavedDraftConverter registered, compresses the text and inserts or updates the row.
 * GetAll reverses this for every row and returns the drafts keyed by id. Every operation opens its
 * own context on the database of UserAccount.ActiveScreenname, so the rows it reads and writes
 * belong to whichever user is active at the time of the call.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Web.Script.Serialization;
using QuavaVex.MailInterfaces;

namespace QuavaVex.Data
{
    [Table(Name = TABLE_NAME)]
    public class SavedDraft
    {
        // can't add variables to the converter without breaking linq 2 SQL
        static Lazy<JavaScriptSerializer> serializer = new Lazy<JavaScriptSerializer>(OnInitSerializer);
        private const string TABLE_NAME = "savedDrafts";

        /// <summary>
        /// Builds the serializer the first time Serializer is read. The length limit is raised to
        /// int.MaxValue so large drafts are not rejected by the default JSON size cap, and the
        /// converter handles the interface-typed members of a draft.
        /// </summary>
        private static JavaScriptSerializer OnInitSerializer()
        {
            var s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;
            s.RegisterConverters(new[] { new SavedDraftConverter() });
            return s;
        }
        private static JavaScriptSerializer Serializer => serializer.Value;

        /// <summary>
        /// The caller-chosen draft key and the primary key; Save and Delete match rows on it and
        /// GetAll uses it as the dictionary key.
        /// </summary>
        [Column(Name = "id", IsPrimaryKey = true)]
        public string Id { get; set; }

        [Column(Name = "messageId")]
        public string MessageId { get; set; }

        [Column(Name = "timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// Holds compressed JSON rather than plain JSON, so ExtractData must decompress it before
        /// deserializing.
        /// </summary>
        [Column(Name = "jsonData")]
        public string Data { get; set; }

        /// <summary>
        /// Deletes every row with a raw SQL command instead of going through the table object, so
        /// no rows are loaded first.
        /// </summary>
        public static void ClearAll()
        {
            using (Database.UserDbContext dataContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                dataContext.ExecuteCommand($"delete from {TABLE_NAME}");

            LogManager.GetLogger(nameof(SavedDraft)).Warn("Saved drafts cleared");
        }

        /// <summary>
        /// Inserts or updates the row for id and returns true once it is submitted. Returns false
        /// without writing anything when draft is null or the table cannot be obtained. Example:
        /// saving id "a" twice leaves one row whose data and timestamp come from the second call.
        /// </summary>
        public static bool Save(string id, IMailData draft)
        {
            bool result = false;
            if (draft != null)
            {
                using (Database.UserDbContext dataContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    Table<SavedDraft> savedDrafts = Database.Instance.GetTable<SavedDraft>(dataContext);
                    if (savedDrafts != null)
                    {
                        // SingleOrDefault relies on Id being the primary key, so at most one row
                        // can match.
                        var saved = savedDrafts.Where(d => d.Id == id).SingleOrDefault();
                        if (saved == null)
                        {
                            saved = new SavedDraft() { Id = id };
                            savedDrafts.InsertOnSubmit(saved);
                        }

                        // A draft with no server uid is stored with an empty string rather than
                        // null.
                        saved.MessageId = draft.DraftUid ?? string.Empty;
                        saved.Timestamp = DateTime.Now.ToJavaTime();
                        saved.Data = Serializer.Serialize(draft).Compress();

                        // One submit commits either the pending insert of a new row or the changed
                        // columns of an existing one.
                        Database.Instance.Submit(dataContext);
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns an empty dictionary when the table is unavailable. Rows whose data cannot be
        /// decoded are left out, so one bad row does not stop the whole read.
        /// </summary>
        public static IDictionary<string, IMailData> GetAll()
        {
            var drafts = new Dictionary<string, IMailData>();
            using (Database.UserDbContext dataContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
            {
                Table<SavedDraft> savedMails = Database.Instance.GetTable<SavedDraft>(dataContext);
                if (savedMails != null)
                {
                    foreach (SavedDraft saved in savedMails)
                    {
                        MailData data = ExtractData(saved);
                        if (data != null)
                            drafts[saved.Id] = data;
                    }
                }
            }

            return drafts;
        }

        /// <summary>
        /// Returns null for blank data, for data that decompresses to blank text, or when
        /// decompression or deserialization throws; the last two cases are logged. A decoded draft
        /// comes back as a concrete MailData whose AutoSaveId is the row id, which ties it to the
        /// row Save would overwrite.
        /// </summary>
        private static MailData ExtractData(SavedDraft saved)
        {
            MailData mailData = null;
            if (saved != null &&
                !string.IsNullOrWhiteSpace(saved.Data))
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(saved.Data.Decompress()))
                    {
                        mailData = Serializer.SafeDeserialize<MailData>(saved.Data.Decompress());
                        mailData.AutoSaveId = saved.Id;
                    }
                    else
                    {
                        LogManager.GetLogger(nameof(SavedDraft)).Error($"{nameof(ExtractData)} there is no JSON in the comressed: {saved.Data}");
                    }
                }
                catch (Exception exc)
                {
                    LogManager.GetLogger(nameof(SavedDraft)).Error(exc, $"Error deserializing message {saved.Id}");
                }
            }
            return mailData;
        }

        /// <summary>
        /// Returns true whenever id is non-blank and the table is available, even when no row
        /// matched, so the result does not tell whether anything was deleted.
        /// </summary>
        public static bool Delete(string id)
        {
            bool result = false;
            if (!string.IsNullOrWhiteSpace(id))
            {
                using (Database.UserDbContext dataContext = Database.Instance.OpenUserContext(UserAccount.ActiveScreenname))
                {
                    var savedDrafts = Database.Instance.GetTable<SavedDraft>(dataContext);
                    if (savedDrafts != null)
                    {
                        var drafts = savedDrafts.Where(d => d.Id == id);
                        // Submit is called only when at least one row matches.
                        if (drafts.Any())
                        {
                            savedDrafts.DeleteAllOnSubmit(drafts);
                            Database.Instance.Submit(dataContext);
                        }
                        result = true;
                    }
                }
            }

            return result;
        }
    }
}
