using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;
using QuavaVex.Models.Favorites;
using QuavaVex.Models.Favorites.V2;
using QuavaVex.Properties;
using QuavaVex.Util.Favorites.v2;

namespace QuavaVex.Util
{
    /// <summary>
    /// Imports bookmarks and saved passwords from the Chrome and Firefox profiles of this user.
    /// Bookmarks go to favorites in one folder per browser; passwords to the saved web passwords.
    /// </summary>
    public class BrowserImportHandler
    {
        static NLog.Logger _logger = NLog.LogManager.GetLogger("BrowserImport");
        public static BrowserImportHandler Instance { get; } = new BrowserImportHandler();

        static string ChromeProfile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data", "Default");
        static string FirefoxProfiles => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");

        public static bool IsChromeRunning()
        {
            return Process.GetProcessesByName("chrome").Any();
        }

        public bool IsChromeInstalled()
        {
            return File.Exists(Path.Combine(ChromeProfile, "Bookmarks")) || File.Exists(Path.Combine(ChromeProfile, "Login Data"));
        }

        public bool IsFirefoxInstalled()
        {
            return FirefoxPlaces() != null;
        }

        public void ImportPasswordsAndBookmarksFromChrome()
        {
            ImportPasswordsFromChrome(false);
            ImportBookmarksFromChrome(true);
        }

        /// <summary>
        /// Saves each login Chrome can give back in plain text; returns how many were saved.
        /// </summary>
        public int ImportPasswordsFromChrome(bool notify)
        {
            int count = 0;
            try
            {
                string loginData = CopyToTemp(Path.Combine(ChromeProfile, "Login Data"));
                if (loginData != null)
                {
                    byte[] key = ChromeKey();
                    using (var connection = OpenReadOnly(loginData))
                    using (var command = new SQLiteCommand("SELECT origin_url, username_value, password_value FROM logins WHERE blacklisted_by_user = 0", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string domain = (reader.IsDBNull(0) ? string.Empty : reader.GetString(0)).FindDomainMatch();
                            string user = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            string password = reader.IsDBNull(2) ? null : Unprotect((byte[])reader.GetValue(2), key);
                            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(user) || password == null)
                                continue;
                            new WebIdAndPassword { Domain = domain, Id = user, WebPassword = password }.InsertOrUpdate();
                            count++;
                        }
                    }
                    File.Delete(loginData);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Chrome password import failed");
            }
            if (notify)
                NotifyEnded();
            return count;
        }

        public bool ImportBookmarksFromChrome(bool notify)
        {
            bool result = false;
            try
            {
                string path = Path.Combine(ChromeProfile, "Bookmarks");
                if (File.Exists(path))
                {
                    var folder = new FavoriteItem(null, string.Format(Resources.FavsImportedFrom, "Chrome"), FavoriteAssetType.Folder);
                    foreach (var root in ((JObject)JObject.Parse(File.ReadAllText(path))["roots"]).Properties().Select(p => p.Value).OfType<JObject>())
                    {
                        var item = FromChromeNode(root);
                        if (item != null)
                            folder.Children.Add(item);
                    }
                    result = FavoritesHandlerV2.Instance.BulkAdd(new[] { folder }, false).Result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Chrome bookmark import failed");
            }
            if (notify)
                NotifyEnded();
            return result;
        }

        static IFavoriteItem FromChromeNode(JObject node)
        {
            string type = (string)node["type"];
            if (type == "url")
                return new FavoriteItem((string)node["url"], (string)node["name"], FavoriteAssetType.Bookmark);
            if (type != "folder")
                return null;
            var folder = new FavoriteItem(null, (string)node["name"], FavoriteAssetType.Folder);
            foreach (var child in (node["children"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var item = FromChromeNode(child);
                if (item != null)
                    folder.Children.Add(item);
            }
            return folder;
        }

        public bool ImportBookmarksFromFirefox()
        {
            bool result = false;
            try
            {
                string places = CopyToTemp(FirefoxPlaces());
                if (places != null)
                {
                    var rows = new List<FirefoxBookmarkRow>();
                    using (var connection = OpenReadOnly(places))
                    using (var command = new SQLiteCommand("SELECT b.id, b.parent, b.type, b.position, b.title, p.url FROM moz_bookmarks b LEFT JOIN moz_places p ON b.fk = p.id", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add(new FirefoxBookmarkRow
                            {
                                Id = reader.GetInt64(0),
                                Parent = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                                Type = reader.GetInt64(2),
                                Position = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                                Title = reader.IsDBNull(4) ? null : reader.GetString(4),
                                Url = reader.IsDBNull(5) ? null : reader.GetString(5)
                            });
                        }
                    }
                    File.Delete(places);

                    var byParent = rows.ToLookup(r => r.Parent);
                    var root = rows.FirstOrDefault(r => r.Parent == 0);
                    var folder = new FavoriteItem(null, string.Format(Resources.FavsImportedFrom, "Firefox"), FavoriteAssetType.Folder);
                    // The tags folder holds tag names, not bookmarks; the root's other folders are menu, toolbar and unsorted.
                    foreach (var top in byParent[root?.Id ?? 1].Where(r => r.Type == 2 && r.Title != "tags").OrderBy(r => r.Position))
                        folder.Children.Add(FromFirefoxFolder(top, byParent));
                    result = FavoritesHandlerV2.Instance.BulkAdd(new[] { folder }, false).Result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Firefox bookmark import failed");
            }
            NotifyEnded();
            return result;
        }

        static IFavoriteItem FromFirefoxFolder(FirefoxBookmarkRow row, ILookup<long, FirefoxBookmarkRow> byParent)
        {
            var folder = new FavoriteItem(null, row.Title, FavoriteAssetType.Folder);
            foreach (var child in byParent[row.Id].OrderBy(r => r.Position))
            {
                if (child.Type == 2)
                    folder.Children.Add(FromFirefoxFolder(child, byParent));
                else if (child.Type == 1 && child.Url != null && !child.Url.StartsWith("place:"))
                    folder.Children.Add(new FavoriteItem(child.Url, child.Title, FavoriteAssetType.Bookmark));
            }
            return folder;
        }

        static string FirefoxPlaces()
        {
            if (!Directory.Exists(FirefoxProfiles))
                return null;
            return Directory.EnumerateDirectories(FirefoxProfiles)
                .Select(d => Path.Combine(d, "places.sqlite"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// Chrome's older password values are DPAPI blobs; newer ones ("v10"/"v11") are AES-256-GCM under the profile key:
        /// a 12-byte nonce after the prefix, the 16-byte tag at the end. Values that can't be read (e.g. "v20") are skipped.
        /// </summary>
        static string Unprotect(byte[] value, byte[] key)
        {
            bool aesGcm = value.Length > 3 && value[0] == 'v' && value[1] == '1';
            if (value.Length == 0 || (aesGcm && key == null))
                return null;
            try
            {
                if (!aesGcm)
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(value, null, DataProtectionScope.CurrentUser));
                var cipher = new GcmBlockCipher(new AesEngine());
                cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, value.Skip(3).Take(12).ToArray()));
                var plain = new byte[cipher.GetOutputSize(value.Length - 15)];
                cipher.DoFinal(plain, cipher.ProcessBytes(value, 15, value.Length - 15, plain, 0));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is InvalidCipherTextException || ex is PlatformNotSupportedException || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return null;
            }
        }

        // The profile key: os_crypt.encrypted_key in "Local State" beside the profile folder, base64 of "DPAPI" and a DPAPI blob.
        static byte[] ChromeKey()
        {
            try
            {
                string key = (string)JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ChromeProfile), "Local State"))).SelectToken("os_crypt.encrypted_key");
                return ProtectedData.Unprotect(Convert.FromBase64String(key).Skip(5).ToArray(), null, DataProtectionScope.CurrentUser);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Chrome's Local State key can't be read");
                return null;
            }
        }

        // The browsers keep their databases locked while running, so read a copy.
        static string CopyToTemp(string path)
        {
            if (path == null || !File.Exists(path))
                return null;
            string copy = Path.GetTempFileName();
            File.Copy(path, copy, true);
            return copy;
        }

        static SQLiteConnection OpenReadOnly(string path)
        {
            var connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;Read Only=True;", path));
            connection.Open();
            return connection;
        }

        static void NotifyEnded()
        {
            WindowManager.UiThreadRunAsync(() => DialogHandler.ShowMessage(Resources.ImportEndedTitle, Resources.ImportEndedMessage));
        }
    }
}
