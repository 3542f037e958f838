/*
 * Keeps an accessory file current by version. BeginDownloadAccessory fetches a version text file,
 * and DownloadVersionComplete compares that version with the installed one. Only if the remote
 * version is newer does it download the accessory to the target path, after which
 * DownloadAccessoryComplete passes the path and version to PostDownloadAction. The installed
 * version comes from the product version of an existing .dll or .exe, or otherwise from
 * GetInstalledVersionAction. Generated file names are deleted by CleanTempFile or the finalizer,
 * and most failures are logged rather than thrown.
 */
namespace QuavaVex.Util
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using NLog;
    using NuGet;
    using QuavaVex.Models;
    using QuavaVex.Properties;

    class AccessoryDownloader
    {
        /// <summary>
        /// GetDirectoryName on a base directory ending in a separator yields that folder itself,
        /// and the Resources subpath is appended to it.
        /// </summary>
        public static readonly string FlashInstallFullPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), @"Resources\FlashInstall.exe");

        public static readonly string FlashInstallFolderPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), @"Resources\");

        public static readonly string FlashInstallFilename = "FlashInstall.exe";

        private static readonly Logger _logger = LogManager.GetLogger("AccessoryDownloader");

        public string sourceURL;
        public string targetFileFolder;
        public string targetFileName;
        private string _versionTextFileURL;
        /// <summary>
        /// True only when the constructor generated the file name, so CleanTempFile never deletes a
        /// file whose name the caller chose.
        /// </summary>
        private bool _generatedName;

        /// <summary>
        /// Receives the full target path and the remote version after a successful download; its
        /// return value is ignored here.
        /// </summary>
        public Func<string, SemanticVersion, bool> PostDownloadAction;
        /// <summary>
        /// Consulted only when the target is not an existing .dll or .exe.
        /// </summary>
        public Func<string, SemanticVersion> GetInstalledVersionAction;

        /// <summary>
        /// Holds the remote version parsed in DownloadVersionComplete, which is later handed to
        /// PostDownloadAction.
        /// </summary>
        private SemanticVersion _currentVersion = new SemanticVersion("0.0.0.0");

        public AccessoryDownloader(string sourceLocation, string targetFolder = "", string fileName = "",
            string fileType = "tmp")
        {
            sourceURL = sourceLocation;
            // An empty folder falls back to the system temp path.
            if (string.IsNullOrEmpty(targetFolder))
            {
                targetFileFolder = Path.GetTempPath();
            }
            else
            {
                targetFileFolder = targetFolder;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                _generatedName = true;
                // Produces a name like "CyvinixAcc_<guid>.tmp", whose prefix matches the pattern
                // CleanAllTempFiles searches for.
                targetFileName = string.Format("CyvinixAcc_{0}.{1}", Guid.NewGuid(), fileType);
            }
            else
            {
                targetFileName = fileName;
            }
        }

        /// <summary>
        /// Deletes a generated file when the object is collected; CleanTempFile catches and logs
        /// its own errors.
        /// </summary>
        ~AccessoryDownloader()
        {
            CleanTempFile();
        }

        public void CleanTempFile()
        {
            try
            {
                if (_generatedName && File.Exists(GetFullTargetFilePath()))
                {
                    File.Delete(GetFullTargetFilePath());
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while deleting temp file.");
            }

        }

        public static void CleanAllTempFiles()
        {
            try
            {
                // Only the temp path is scanned. Because the catch sits outside the loop, the
                // first failing delete stops the remaining deletions.
                foreach (string file in Directory.GetFiles(Path.GetTempPath(), "CyvinixAcc_*.*"))
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (UnauthorizedAccessException ux)
            {
                _logger.Error(ux, "Unauthorized exception while cleaning accessory temp files.");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception while cleaning accessory temp files.");
            }
        }

        public string VersionTextFileURL
        {
            set
            {
                _versionTextFileURL = value;
            }

            get
            {
                // The default is lazily derived and cached, so ".../tool.exe" gives
                // ".../tool.exe.txt". Setting the value to null or empty brings the default back
                // on the next read.
                if (string.IsNullOrEmpty(_versionTextFileURL))
                {
                    _versionTextFileURL = sourceURL + ".txt";
                }
                return _versionTextFileURL;
            }
        }

        private string GetFullTargetFilePath()
        {
            return Path.Combine(targetFileFolder, targetFileName);
        }

        public void BeginDownloadAccessory()
        {
            try
            {
                if (!Directory.Exists(targetFileFolder))
                {
                    Directory.CreateDirectory(targetFileFolder);
                }
                // The download starts only if the folder exists after the creation attempt. This
                // method returns at once, and the result arrives in DownloadVersionComplete.
                if (Directory.Exists(targetFileFolder))
                {
                    WebClientOneShotDownload downloader = new WebClientOneShotDownload(VersionTextFileURL);
                    downloader.SafeDownloadDataAsync(DownloadVersionComplete);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while downloading accessory.");
            }

        }

        SemanticVersion GetInstalledVersion()
        {
            SemanticVersion currentVer = new SemanticVersion("0.0.0.0");
            try
            {
                // The extension is lowercased so ".DLL" and ".EXE" also match.
                string ext = Path.GetExtension(GetFullTargetFilePath())?.ToLower();
                if (File.Exists(this.GetFullTargetFilePath()) && (ext == ".dll" || ext == ".exe"))
                {
                    // For an existing executable file, trust the file's product version.
                    currentVer = new SemanticVersion(FileVersionInfo.GetVersionInfo(GetFullTargetFilePath()).ProductVersion);
                }
                else if (this.GetInstalledVersionAction != null)
                {
                    // For anything else, different apps may use different criteria. 
                    currentVer = this.GetInstalledVersionAction(GetFullTargetFilePath());
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while getting installed accessory version");
            }

            return currentVer;
        }

        void DownloadVersionComplete(Object sender, DownloadDataCompletedEventArgs e)
        {
            // Proceeds only on a completed, uncancelled, error-free download; otherwise the
            // accessory is not fetched.
            if (e != null && e.Error == null && !e.Cancelled)
            {
                try
                {
                    byte[] versionBytes = e.Result;
                    if (versionBytes != null && versionBytes.Length > 0)
                    {
                        // Text that SemanticVersion cannot parse throws, the catch below logs it,
                        // and no download happens.
                        string verstr = Encoding.Default.GetString(versionBytes);
                        _currentVersion = new SemanticVersion(verstr);

                        // Requires a strictly newer version: remote 1.2.0 against installed 1.1.5
                        // downloads, while equal versions skip.
                        if (_currentVersion > this.GetInstalledVersion())
                        {
                            WebClientOneShotDownload downloader = new WebClientOneShotDownload(this.sourceURL);
                            // Downloads to the same path the installed version was read from.
                            downloader.SafeDownloadFileAsync(this.DownloadAccessoryComplete, this.GetFullTargetFilePath());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while downloading accessory version.");
                }
            }
            else
            {
                if (e?.Error != null)
                {
                    _logger.Error("Error while downloading accessory version. Error: {0}", e.Error.ToString());
                }

                return;
            }
        }

        void DownloadAccessoryComplete(Object sender, AsyncCompletedEventArgs e)
        {
            if (e != null && e.Error == null && !e.Cancelled)
            {
                // The callback runs only after a successful, uncancelled file download.
                this.PostDownloadAction?.Invoke(GetFullTargetFilePath(), _currentVersion);
            }
            else
            {
                if (e?.Error != null)
                {
                    _logger.Error("Error while downloading accessory version. Error: {0}", e.Error.ToString());
                }

                return;
            }
        }

        /// <summary>
        /// Sample callbacks. DemoGetInstalledVersionAction reads the "Test.AccessoryVersion"
        /// preference and DemoJsonDownloadComplete stores the new version there, so used together
        /// the pair tracks versions for files that carry no product version.
        /// </summary>
        public static bool DemoDownloadComplete(string fileName, SemanticVersion newVersion)
        {
            System.Windows.MessageBox.Show(fileName + " updated to version " + newVersion.ToString());
            return true;
        }

        public static SemanticVersion DemoGetInstalledVersionAction(string fileName)
        {
            return new SemanticVersion(QuavaVex.Models.PrefCache.Instance.GetPref("Test.AccessoryVersion", "0.0.0.0", true));
        }

        public static bool DemoJsonDownloadComplete(string fileName, SemanticVersion newVersion)
        {
            QuavaVex.Models.PrefCache.Instance.SetPref("Test.AccessoryVersion", newVersion.ToString(), true);
            System.Windows.MessageBox.Show(fileName);
            return true;
        }
    }
}
