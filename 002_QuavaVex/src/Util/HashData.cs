using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;

namespace QuavaVex.Util
{
    /// <summary>
    /// Content hashes that let identical downloads and images share one stored blob.
    /// </summary>
    public static class HashData
    {
        /// <summary>
        /// When set, every hash is a fresh GUID, so nothing is shared (used by performance tests).
        /// </summary>
        public static bool OverrideHashWithGUID { get; set; }

        public static string HashBuffer(byte[] data, string baseType, long totalSize, long offset = 0)
        {
            int start = (int)Math.Min(Math.Max(offset, 0), data.Length);
            int count = (int)Math.Min(totalSize > 0 ? totalSize : data.Length, data.Length - start);
            return ComputeHash(baseType, data, start, count);
        }

        public static string HashStream(MemoryStream stream, string baseType)
        {
            byte[] data = stream.ToArray();
            return ComputeHash(baseType, data, 0, data.Length);
        }

        public static string Hash(Image img)
        {
            using (var stream = new MemoryStream())
            {
                img.Save(stream, img.RawFormat.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Png : img.RawFormat);
                return HashStream(stream, "image");
            }
        }

        static string ComputeHash(string baseType, byte[] data, int start, int count)
        {
            if (OverrideHashWithGUID)
                return Guid.NewGuid().ToString("N");
            using (var sha = SHA256.Create())
            {
                byte[] prefix = System.Text.Encoding.UTF8.GetBytes((baseType ?? string.Empty) + ":");
                sha.TransformBlock(prefix, 0, prefix.Length, null, 0);
                sha.TransformFinalBlock(data, start, count);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
