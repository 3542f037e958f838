/*
 * Maps rows of the filebyhash table, keyed by a hash plus original file name, with the file
 * content held as a LINQ to SQL Binary. Objects are built from a byte array or a MemoryStream,
 * whose bytes are copied into Content. ImageToBlob encodes an image, then inserts it through the
 * caller's transaction wrapper only when no row with the same key exists. DeleteMatchingBlob only
 * queues deletions on the given context. FindRowToUpdate and DbContext serve the database layer's
 * IDataRow upsert path.
 */
using QuavaVex.ExtensionMethods;
using QuavaVex.Util;
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace QuavaVex.Models.FileDownloads
{
    [Table(Name = "filebyhash")]
    public class FileBlobData : Database.IDataRow, IDisposable
    {
        private static SqlExecuteSupport _sqlExecute { get; set; }

        #region fields

        private DataContext _dbContext = null;

        #endregion fields

        /// <summary>
        /// Hash and OrigionalName together form the composite primary key, so one hash can be
        /// stored under several names.
        /// </summary>
        [Column(IsPrimaryKey = true, Name = "hash")]
        public string Hash { get; set; }
        [Column(IsPrimaryKey = true, Name = "origionalName")]
        public string OrigionalName { get; set; }
        [Column(Name = "baseType")]
        public string BaseType { get; set; }
        [Column(Name = "subType")]
        public string SubType { get; set; }
        [Column(Name = "content")]
        public Binary Content { get; set; }
        /// <summary>
        /// The size is the byte length of Content, and it is 0 when there is no content.
        /// </summary>
        public long TotalSize {
            get {
                long size = 0;
                if (null != Content)
                {
                    size = Content.Length;
                }
                return size;
            }
        }
        public FileBlobData(System.IO.MemoryStream data, string hash, string origionalName, string baseType, string subType)
        {
            InitFileHashData(data, hash, origionalName, baseType, subType);
        }
        public FileBlobData(byte[] data, string hash, string origionalName, string baseType, string subType)
        {
            InitFileHashData(data, hash, origionalName, baseType, subType);
        }
        public FileBlobData()
        {
        }

        /// <summary>
        /// Finds the GDI+ decoder whose FormatID equals the image's RawFormat GUID and returns that
        /// codec's MIME type, or "image/unknown" when no decoder matches.
        /// </summary>
        private static string GetMimeType(Image img)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == img.RawFormat.Guid)
                {
                    return codec.MimeType;
                }
            }
            return "image/unknown";
        }
        /// <summary>
        /// Returns null for a null image. Otherwise it returns the new object, whether or not a row
        /// was written. The hash is taken from the image before any re-encoding.
        /// </summary>
        public static FileBlobData ImageToBlob(SqlTransactionWrapper wrapper, Image img, string fileName = "", bool keepCurrentFormat = false)
        {
            FileBlobData fbd = null;
            if (null != img)
            {
                string hash = HashData.Hash(img);
                using (MemoryStream stream = new System.IO.MemoryStream())
                {
                    // The image is re-encoded as JPEG unless the caller keeps the format or
                    // ImageUtil reports that it cannot be optimized, and the MIME type follows the
                    // same choice.
                    bool optimize = !keepCurrentFormat && ImageUtil.CanBeOptomized(img);
                    string mimeType = optimize ? "image/jpeg" : GetMimeType(img);
                    img.Save(stream, optimize ? ImageFormat.Jpeg : img.RawFormat);
                    byte[] data = stream.ToArray();
                    string[] mimeTypeParts = mimeType.Split(new char[] { '/' });

                    // Path.GetFileName drops any folders, so "C:\a\b.png" is stored as "b.png".
                    fbd = new FileBlobData(stream, hash, Path.GetFileName(fileName), mimeTypeParts[0], mimeTypeParts[1]);
                }
                // Counts rows with the same name and hash first, and inserts only when there are
                // none. INSERT OR IGNORE also skips a row that has the same key.
                int exists = Convert.ToInt32(Database.Instance.QuerySingleValue(wrapper, "SELECT COUNT(*) FROM filebyhash WHERE (origionalName=@p0 and hash=@p1);", "p", fbd.OrigionalName, fbd.Hash));
                if (0 >= exists)
                    Database.Instance.ExecuteWithTransactionWrapper(wrapper,
                                "INSERT OR IGNORE INTO filebyhash (hash, origionalName, baseType, subType, content) VALUES ({0}, {1}, {2}, {3}, {4})",
                                new object[] {
                        fbd.Hash,
                        fbd.OrigionalName,
                        fbd.BaseType,
                        fbd.SubType,
                        fbd.Content,
                        });

            }
            return fbd;
        }
        private void InitFileHashData(System.IO.MemoryStream data, string hash, string origionalName, string baseType, string subType)
        {
            InitFileHashData(data.ToArray(), hash, origionalName, baseType, subType);
        }
        /// <summary>
        /// Content wraps the given buffer in a Binary, and the other fields are assigned as passed.
        /// </summary>
        private void InitFileHashData(byte[] dataBuffer, string hash, string origionalName, string baseType, string subType)
        {
            OrigionalName = origionalName;
            Hash = hash;
            BaseType = baseType;
            SubType = subType;
            Content = new System.Data.Linq.Binary(dataBuffer);
        }
        public string GetMimeType(string defaultType="text/plain")
        {
            string type = defaultType;
            if (BaseType != null && 0 < BaseType.Length)
            {
                type = BaseType;
                if (SubType != null && 0 < SubType.Length)
                {
                    type = type + "/" + SubType;
                }
                else
                {
                    type = type + "/*";
                }
            }
            return type;
        }

        /// <summary>
        /// Queues a deletion for every row with this hash and name. Under LINQ to SQL nothing
        /// leaves the database until SubmitChanges runs on the context. Returns whether any row
        /// matched.
        /// </summary>
        public static bool DeleteMatchingBlob(string hash, string origionalName, DataContext context) {
            bool fileFound = false;
            Table<FileBlobData> blob = Database.Instance.GetTable<FileBlobData>(context);
            if (null != blob) {
                var result = blob.Where<FileBlobData>(row => row.Hash == hash && row.OrigionalName == origionalName);
                fileFound = 0 < result.Count();

                foreach (FileBlobData matchingBlob in result) {
                    blob.DeleteOnSubmit(matchingBlob);
                }
            }
            return fileFound;
        }

        #region implementation of DataEntry support....
        public DataContext DbContext {
            get {
                return _dbContext;
            }
            set {
                _dbContext = value;
            }
        }
        /// <summary>
        /// Looks up the stored row with the same hash and name when the table is a
        /// Table&lt;FileBlobData&gt;, and returns null for any other table or when there is no
        /// match.
        /// </summary>
        public Database.IDataRow FindRowToUpdate(ITable lookupTable) {
            var blobTable = lookupTable as Table<FileBlobData>;
            if ( null!= blobTable) {
                return blobTable.Where<FileBlobData>(x => x.Hash == this.Hash && x.OrigionalName == this.OrigionalName).SingleOrDefault<FileBlobData>();
            }
            return null;
        }
        public void Dispose() {
            Dispose(true);
        }
        /// <summary>
        /// Drops only the reference to the DataContext and does not dispose the context itself.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                _dbContext = null;
            }
        }
        #endregion implementation of DataEntry support.
    }
}
