/*
 * Stores theme images as rows of the themeImages table, whose image bytes live in fileByHash rows
 * keyed by hash and original name. CreateThemeImage turns an Image into a blob via
 * FileBlobData.ImageToBlob and builds a ThemeImage from the download info. CleanUpThemeImages then
 * clears older rows from the same non-local source, settles the selection order through
 * MakeDefault, and inserts the row. Blob removal goes through DeleteFileByHash, which deletes a
 * blob only when no themeImages or combinedDownloads row still refers to it. Each operation passes
 * an optional wrapper to Database.Instance.WithUserWrapper and hands the wrapper it gets on to
 * nested calls.
 */
using QuavaVex.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Drawing;
using System.Linq;

namespace QuavaVex.Models
{
    /// <summary>
    /// Carries download metadata into CreateThemeImage; the string members default to empty strings
    /// rather than null.
    /// </summary>
    public class ThemeImageDownloadInfo
    {
        public string OrigionalName
        {
            get;
            set;
        }

        public string SourceId
        {
            get;
            set;
        }
        public long SelectedOrder
        {
            get;
            set;
        }
        public string ExternalImageQuery
        {
            get;
            set;
        } = "";
        public long ExpirationTimestamp
        {
            get;
            set;
        }

        public string ExternalImageAttributionUrl
        {
            get;
            set;
        } = "";
        public string ExternalImageCreator
        {
            get;
            set;
        } = "";
        public string ExternalPhotoId
        {
            get;
            set;
        } = "";
        /// <summary>
        /// Combined with keepCurrentImageFormat in CreateThemeImage; both must be true for
        /// ImageToBlob to receive true.
        /// </summary>
        public bool HasRawFormat
        {
            get;
            set;
        } = true;
    }

    [Table(Name = "themeImages")]
    public class ThemeImage
    {
        static NLog.Logger _logger = NLog.LogManager.GetLogger("ThemeImage");

        /// <summary>
        /// Images with this source id are exempt from same-source replacement and keep their
        /// AddedOrder after insert.
        /// </summary>
        public const string LOCAL_SOURCE_ID = "-LOCAL-";

        private long _selectedOrder;

        /// <summary>
        /// Primary key, filled from last_insert_rowid on insert; null means the row cannot be
        /// addressed by RemoveOneImage or MakeDefault's update.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "addedOrder")]
        public long? AddedOrder
        {
            get;
            set;
        }

        [Column(Name = "hash")]
        public string Hash
        {
            get;
            set;
        }

        [Column(Name = "origionalName")]
        public string OrigionalName
        {
            get;
            set;
        }

        [Column(Name = "sourceId")]
        public string SourceId
        {
            get;
            set;
        }

        [Column(Name = "selectedOrder")]
        public long SelectedOrder
        {
            get { return _selectedOrder; }
            set { _selectedOrder = value; }
        }

        [Column(Name = "externalImageQuery")]
        public string ExternalImageQuery
        {
            get;
            set;
        }

        [Column(Name = "expirationTimestamp")]
        public long ExpirationTimestamp
        {
            get;
            set;
        }

        [Column(Name = "externalImageAttributionUrl")]
        public string ExternalImageAttributionUrl
        {
            get;
            set;
        }

        [Column(Name = "externalImageCreator")]
        public string ExternalImageCreator
        {
            get;
            set;
        }

        [Column(Name = "externalPhotoId")]
        public string ExternalPhotoId
        {
            get;
            set;
        }

        public ThemeImage()
        {
        }

        /// <summary>
        /// Takes only hash, name and source id from the blob data; the other metadata is set by the
        /// caller, as CreateThemeImage does.
        /// </summary>
        public ThemeImage(FileDownloads.FileBlobData data, string inSourceId = LOCAL_SOURCE_ID)
        {
            Hash = data.Hash;
            OrigionalName = data.OrigionalName;
            SourceId = inSourceId;
        }

        public static ThemeImage CreateThemeImage(Image img, ThemeImageDownloadInfo imageInfo, bool keepCurrentImageFormat, SqlTransactionWrapper wrapper = null)
        {
            ThemeImage themeImage = null;

            Database.Instance.WithUserWrapper(userSqlWrapper =>
            {
                // The same wrapper is used for the blob write and the row insert, so both go
                // through one wrapper.
                var result = FileDownloads.FileBlobData.ImageToBlob(userSqlWrapper, img, imageInfo.OrigionalName, keepCurrentImageFormat && imageInfo.HasRawFormat);

                // When ImageToBlob returns null, no row is written and the method returns null.
                if (result != null)
                {
                    themeImage = new ThemeImage(result, imageInfo.SourceId)
                    {
                        SelectedOrder = imageInfo.SelectedOrder,
                        ExternalImageQuery = imageInfo.ExternalImageQuery,
                        ExpirationTimestamp = imageInfo.ExpirationTimestamp,
                        ExternalImageAttributionUrl = imageInfo.ExternalImageAttributionUrl,
                        ExternalImageCreator = imageInfo.ExternalImageCreator,
                        ExternalPhotoId = imageInfo.ExternalPhotoId
                    };
                    themeImage.CleanUpThemeImages(userSqlWrapper);
                }
            }, wrapper);

            return themeImage;
        }

        public void CleanUpThemeImages(SqlTransactionWrapper wrapper = null)
        {
            Database.Instance.WithUserWrapper(userSqlWrapper =>
            {
                // For a non-local source, all existing rows of that source are replaced by this
                // one.
                if (LOCAL_SOURCE_ID != SourceId)
                {
                    // Remove stored images from the same source that have a different hash.
                    List<object[]> query = Database.Instance.Query("SELECT hash, origionalName FROM themeImages WHERE (sourceId = @p0 AND hash <> @p1);", userSqlWrapper.Context, "p", new object[] { SourceId, Hash }).ToList();

                    // now drop from the collection.
                    Database.Instance.ExecuteWithTransactionWrapper(userSqlWrapper,
                        "DELETE FROM themeImages WHERE (sourceId = {0})",
                        SourceId);

                    // Blobs are deleted only after the rows are gone, because DeleteFileByHash
                    // keeps any blob that a themeImages row still names. The hash list was read
                    // before the DELETE, since the rows holding it no longer exist afterwards. A
                    // blob with the same hash as this image was excluded from the list, so the
                    // bytes being reinserted are kept.
                    foreach (object[] item in query)
                    {
                        DeleteFileByHash(item[0].ToString(), item[1].ToString(), userSqlWrapper);
                    }
                }

                // Ensure that we're not losing this image.
                SelectedOrder = MakeDefault(force: false, wrapper: userSqlWrapper);

                // The INSERT and the read of last_insert_rowid run in one call, so the id read
                // belongs to this insert.
                AddedOrder = Convert.ToInt32(Database.Instance.QuerySingleValue(userSqlWrapper,
                    @"INSERT INTO themeImages (hash, origionalName, sourceId, selectedOrder, externalImageQuery, expirationTimestamp, externalImageAttributionUrl, externalImageCreator, externalPhotoId) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8); SELECT last_insert_rowid() FROM themeImages;",
                    "p", new object[] { Hash, OrigionalName, SourceId, SelectedOrder, ExternalImageQuery, ExpirationTimestamp, ExternalImageAttributionUrl, ExternalImageCreator, ExternalPhotoId }));

                if (LOCAL_SOURCE_ID != SourceId)
                {
                    // Non-local images drop the id just read, so RemoveOneImage and
                    // DeleteReferencedFileByHash do nothing for them.
                    AddedOrder = default(long?);
                }
            }, wrapper);
        }

        public void RemoveOneImage(SqlTransactionWrapper wrapper = null)
        {
            Database.Instance.WithUserWrapper(sqlWrapper =>
            {
                // Remove stored image only.
                var item = AddedOrder;
                if (item != null)
                {
                    long addedOrder = (long)item;

                    // Negative ids are ignored; an id of 0 removes the row, but
                    // DeleteReferencedFileByHash then keeps the blob because it requires an id
                    // above 0.
                    if (0 <= addedOrder)
                    {
                        Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper, "Delete FROM themeImages WHERE (AddedOrder = {0});", addedOrder);

                        DeleteReferencedFileByHash(sqlWrapper);
                    }
                }
            }, wrapper);
        }

        public long MakeDefault(bool force = false, SqlTransactionWrapper wrapper = null)
        {
            long newSelectedOrder = SelectedOrder;

            Database.Instance.WithUserWrapper(userSqlWrapper =>
            {
                // Ensure we have an order in our selection.
                if (force || -1 == SelectedOrder)
                {
                    // Example: if the largest stored selectedOrder is 4, the new order is 5; a
                    // negative maximum gives 1.
                    var maxSelectedOrder = Convert.ToInt32(Database.Instance.QuerySingleValue(userSqlWrapper, "SELECT selectedOrder FROM themeImages ORDER BY selectedOrder DESC LIMIT 1;", "p", new object[0]));
                    newSelectedOrder = SelectedOrder = (0 > maxSelectedOrder) ? 1 : maxSelectedOrder + 1;
                }

                // The stored row is updated only when its id is known; otherwise only the
                // in-memory value changes.
                if (AddedOrder != null)
                    Database.Instance.ExecuteWithTransactionWrapper(userSqlWrapper, "UPDATE themeImages SET selectedOrder = {0} WHERE addedOrder = {1};", newSelectedOrder, AddedOrder.Value);
            }, wrapper);

            // Without force and with SelectedOrder other than -1, the existing order is returned
            // unchanged.
            return newSelectedOrder;
        }

        public string GetUrl()
        {
            // The original name is URI-encoded but the hash is appended as it is.
            return "waol-db://filebyhash/?name=" + TextFilter.Instance.EncodeUriComponent(OrigionalName) + "&hash=" + Hash;
        }

        public byte[] GetBlob(System.Data.Linq.DataContext inUserContext = null, System.Data.SQLite.SQLiteCommand cmd = null)
        {
            var database = Database.Instance;
            byte[] result = null;

            Database.Instance.WithUserContext(context =>
            {
                // A supplied command takes precedence over one created for the context.
                var query = cmd ?? database.GetCommandForContext(context);

                // Construct command for query
                if (query != null)
                {
                    // The as-cast yields null when no row matches or the value is not a byte
                    // array.
                    result = database.QuerySingleValue(query,
                        @"SELECT content FROM fileByHash WHERE (hash = @p0 AND origionalName = @p1) LIMIT 1;",
                        "p", new object[] { this.Hash, this.OrigionalName }
                    ) as byte[];
                }
            }, inUserContext);

            return result;
        }

        public static void DeleteFileByHash(string hash, string origionalName, SqlTransactionWrapper inWrapper = null)
        {
            Database.Instance.WithUserWrapper(sqlWrapper =>
            {
                // Both NOT EXISTS checks must pass, so a blob still used by any theme image or
                // combined download survives the call.
                Database.Instance.ExecuteWithTransactionWrapper(sqlWrapper,
                    @"Delete FROM filebyhash WHERE (hash = {0} AND origionalName = {1} AND NOT EXISTS(SELECT NULL FROM themeImages WHERE(hash = {0} AND origionalName = {1}))AND NOT EXISTS(SELECT NULL FROM combinedDownloads WHERE(hash = {0} AND origionalNameOrDownloadPath = {1})));",
                    hash, origionalName);
            }, inWrapper);
        }

        public void DeleteReferencedFileByHash(SqlTransactionWrapper inWrapper = null)
        {
            // Requires an id above 0, so objects without a stored id never delete blobs through
            // this path.
            if (AddedOrder != null && 0 < AddedOrder)
            {
                DeleteFileByHash(Hash, OrigionalName, inWrapper);
            }
        }

    }
}
