using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace QuavaVex.Util
{
    /// <summary>
    /// Fetches and caches site icons. A page's icons live in the favicon folder for the session, keyed by
    /// the page's icon id; toolbar icons are lasting copies in its Toolbar subfolder.
    /// </summary>
    public class FavIconHandler
    {
        private static readonly Logger _logger = LogManager.GetLogger("FavIconHandler");

        public static FavIconHandler Instance { get; } = new FavIconHandler();

        public static string DefaultIconPath => Path.Combine(ThemeManager.GetIncomingFilePath(), Constants.FAV_ICON_DEFAULTPATH);

        private readonly ConcurrentDictionary<Guid, List<KeyValuePair<Guid, string>>> _pageIcons = new ConcurrentDictionary<Guid, List<KeyValuePair<Guid, string>>>();

        private static string FavIconFolder => Path.Combine(ThemeManager.GetIncomingFilePath(), "FavIcons");

        private static string ToolbarIconFolder => Path.Combine(FavIconFolder, "Toolbar");

        /// <summary>Creates the folders, drops page icons left by an earlier session and writes a blank default icon if none is there.</summary>
        public void InitFavIconFolder()
        {
            try
            {
                Directory.CreateDirectory(ToolbarIconFolder);
                foreach (string stale in Directory.GetFiles(FavIconFolder))
                {
                    TryDelete(stale);
                }
                if (!File.Exists(DefaultIconPath))
                {
                    using (var blank = new System.Drawing.Bitmap(16, 16))
                    {
                        blank.Save(DefaultIconPath, ImageFormat.Png);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "InitFavIconFolder failed.");
            }
        }

        /// <summary>The file of an icon id; null for Guid.Empty, or when mustExist and it was not saved.</summary>
        public string GetFavIconPath(Guid iconId, bool mustExist = true)
        {
            if (iconId == Guid.Empty)
            {
                return null;
            }
            string path = Path.Combine(FavIconFolder, iconId.ToString("N") + ".ico");
            return !mustExist || File.Exists(path) ? path : null;
        }

        public async Task SaveIconAsync(Guid iconId, string url)
        {
            Directory.CreateDirectory(FavIconFolder);
            await ImageUtil.DownloadWebImageAsync(url, GetFavIconPath(iconId, false));
        }

        /// <summary>Replaces the page's icons by the ones at urls (in the browser's order of preference).</summary>
        public async Task SaveAllIconsAsync(Guid pageId, IList<string> urls)
        {
            var saved = new List<KeyValuePair<Guid, string>>();
            foreach (string url in urls ?? new string[0])
            {
                Guid iconId = Guid.NewGuid();
                try
                {
                    await SaveIconAsync(iconId, url);
                    saved.Add(new KeyValuePair<Guid, string>(iconId, url));
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Favicon not saved: {0}", url);
                    TryDelete(GetFavIconPath(iconId, false));
                }
            }
            DeletePageFavIcons(pageId);
            _pageIcons[pageId] = saved;
        }

        /// <summary>The page's first saved icon and its web address; Guid.Empty and "" when it has none.</summary>
        public Guid GetTargetFavIconID(Guid pageId, out string favIconUrl)
        {
            favIconUrl = string.Empty;
            if (_pageIcons.TryGetValue(pageId, out var icons))
            {
                foreach (var icon in icons.Where(i => GetFavIconPath(i.Key) != null))
                {
                    favIconUrl = icon.Value;
                    return icon.Key;
                }
            }
            return Guid.Empty;
        }

        public string GetTargetFavIconPathForPage(Guid pageId, out string favIconUrl)
        {
            return GetFavIconPath(GetTargetFavIconID(pageId, out favIconUrl));
        }

        public void DeletePageFavIcons(Guid pageId)
        {
            if (_pageIcons.TryRemove(pageId, out var icons))
            {
                foreach (var icon in icons)
                {
                    TryDelete(GetFavIconPath(icon.Key, false));
                }
            }
        }

        /// <summary>
        /// A lasting copy of a local icon file for the toolbar; other absolute addresses (pack, web) are
        /// used as they are; null when there is nothing to use.
        /// </summary>
        public string MakeToolbarIcon(string iconPath)
        {
            if (string.IsNullOrWhiteSpace(iconPath))
            {
                return null;
            }
            if (Uri.TryCreate(iconPath, UriKind.Absolute, out Uri uri) && !uri.IsFile)
            {
                return iconPath;
            }
            if (!File.Exists(iconPath))
            {
                return null;
            }
            string fullPath = Path.GetFullPath(iconPath);
            if (fullPath.StartsWith(ToolbarIconFolder, StringComparison.OrdinalIgnoreCase) || fullPath == DefaultIconPath)
            {
                return fullPath;
            }
            Directory.CreateDirectory(ToolbarIconFolder);
            string target = Path.Combine(ToolbarIconFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(fullPath));
            File.Copy(fullPath, target);
            return target;
        }

        /// <summary>Downloads a web icon into the toolbar folder; other addresses go through MakeToolbarIcon. Null on failure.</summary>
        public async Task<string> MakeToolbarIconFromUrlAsync(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                return MakeToolbarIcon(url);
            }
            string extension = Path.GetExtension(uri.AbsolutePath);
            string target = Path.Combine(ToolbarIconFolder, Guid.NewGuid().ToString("N") + (string.IsNullOrEmpty(extension) || extension.Length > 5 ? ".ico" : extension));
            try
            {
                Directory.CreateDirectory(ToolbarIconFolder);
                await ImageUtil.DownloadWebImageAsync(url, target);
                return target;
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Toolbar icon not downloaded: {0}", url);
                TryDelete(target);
                return null;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Could not delete {0}", path);
            }
        }
    }
}
