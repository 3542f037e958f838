/*
 * Builds attachment records for data held locally, either as a file on disk or as a base64 string
 * in memory, and exposes them through IAttachmentInfo. A file yields its size, name, full path and
 * a MIME type looked up from its extension. Base64 data yields an id and name built from the
 * current Java-style timestamp. An inline image path reuses the file factory and then marks the
 * result inline. OpenDataStream later reads from whichever source was set, and base64 data takes
 * precedence.
 */
using QuavaVex.Ext;
using QuavaVex.Jws;
using QuavaVex.Util;
using System;
using System.IO;
using System.Web;
using System.Windows;

namespace QuavaVex.Models
{
    public class LocalAttachment : IAttachmentInfo
    {      
        public static LocalAttachment CreateFromFile(FileInfo file)
        {
            var local = new LocalAttachment();
            // A null or missing file still returns an object, with every field left at its
            // default.
            if (null != file && file.Exists)
            {
                local.Size = file.Length;
                local.Id = file.Name;
                local.Path = file.FullName;
                local.Name = file.Name;
                local.MimeType = MimeMapping.GetMimeMapping(file.FullName);
            }
            return local;
        }

        public static LocalAttachment CreateFromBase64String(string base64Data, string mimeType, bool IsJws = false)
        {
            var isImage = false;
            var ext = "";

            // naive check as to whether the data should be made into an inline attachment
            // this may need more refinement
            var mimeTypeSplit = mimeType.Split( 
                new char[1] { '/' }, 
                StringSplitOptions.RemoveEmptyEntries);

            if (2 <= mimeTypeSplit.Length)
            {
                isImage =  @"image" == mimeTypeSplit[0].ToLower();

                if (@"*" != mimeTypeSplit[1])
                {
                    ext = @"." + mimeTypeSplit[1];
                }
            }

            // One timestamp gives Id, ImageEmbedUrl and Name the same suffix. Images get an
            // AOLP-prefixed id with a matching cid: URL; other data gets an Embedded-prefixed id
            // and an empty embed URL.
            var dateIndex = DateUtil.ToJavaTime(DateTime.Now);
            // Size is the decoded byte count, so base64Data that is not valid base64 throws here,
            // before any object is returned.
            var local = new LocalAttachment()
            {
                Size = Convert.FromBase64String(base64Data).LongLength,
                Id = string.Format(isImage ? @"AOLP.{0}" : @"Embedded{0}", dateIndex),
                ImageEmbedUrl = string.Format(isImage ? @"cid:AOLP.{0}" : @"", dateIndex),
                Name = string.Format(@"Embedded{0}{1}", dateIndex, ext),
                _base64Data = base64Data,
                MimeType = mimeType,
                IsInline = isImage
            };

            // JWS images replace the AOLP prefix with DWEB in both the id and the embed URL.
            if (IsJws && isImage)
            {
                local.Id = string.Format("DWEB.{0}", dateIndex);
                local.ImageEmbedUrl = string.Format("cid://DWEB.{0}", dateIndex);
            }

            // ContentId is copied after the JWS override so that it always matches the final Id.
            local.ContentId = local.Id;
            return local;
        }

        /// <summary>
        /// Returns null when the path is empty, cannot be unescaped, or points to no existing file.
        /// </summary>
        public static LocalAttachment CreateFromInlineImage(string path, string imageId)
        {
            LocalAttachment retVal = null;

            // nothing to do if no path
            if (string.IsNullOrEmpty(path))
                return null;

            // OS pastes a local path, we need to check if the image exists on disk.
            string localImagePath = StringUtil.SafeUnescapeDataString(path);

            if (!string.IsNullOrEmpty(localImagePath) && File.Exists(localImagePath))
            {
                retVal = LocalAttachment.CreateFromFile(new FileInfo(localImagePath));

                if (retVal != null)
                {
                    retVal.IsInline = true;
                    // ContentId carries EmailModel.InlineAttachmentPrefix, while Id keeps the bare
                    // imageId.
                    retVal.ContentId = EmailModel.InlineAttachmentPrefix + imageId;
                    retVal.Id = imageId;
                }
            }

            return retVal;
        }

        public bool IsInline { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Id { get; set; }
        public string ImageEmbedUrl { get; private set; }
        public bool IsRemote => false;
        public string Path { get; set; }
        string IAttachmentInfo.GetAdjustedPath()
        {
            return this.Path;
        }
        Visibility IAttachmentInfo.ShowsInList => Visibility.Visible;

        public string ContentId { get; set; }
        public string MimeType { get; set; }

        /// <summary>
        /// The caller owns the returned stream and must dispose it. File-based instances open Path
        /// read-only, so a file deleted since creation makes this throw.
        /// </summary>
        public Stream OpenDataStream()
        {
            if (null != _base64Data)
            {
                return new MemoryStream(Convert.FromBase64String(_base64Data));
            }
            else
            {
                return new FileStream(Path, FileMode.Open, FileAccess.Read);
            }
        }

        public string ContentIdIdOverride { get; set; } = null;
        public string JwsDisposition { get; set; } = null;
        public JwsMessageReference MessageReference { get; set; } = null;


        /// <summary>
        /// Only CreateFromBase64String sets this. It stays null for file-based instances, and that
        /// null is what routes OpenDataStream to the file.
        /// </summary>
        private string _base64Data = null; 
    }
}
