/*
 * Static helpers that open files and folders through the shell, hash file contents, and check or
 * sanitize file names. Failures to open are logged through NLog, and OpenFile also shows an error
 * dialog that names the path. ComputeChecksum reuses one lazily created MD5 instance and returns
 * Guid.Empty when the file is absent or cannot be read.
 */
using System;
using QuavaVex.Properties;
using NLog;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace QuavaVex.Util
{
    public class FileUtility
    {
        /// <summary>
        /// Created on the first ComputeChecksum call and shared by every later call.
        /// </summary>
        private static MD5 md5;

        /// <summary>
        /// Opens a file or locates it in Explorer
        /// </summary>
        /// <param name="filePath">Full path with file name and extension </param>
        /// <param name="locateFile">Open in explorter or show just in the folder</param>
        public static void OpenFile(string filePath, bool locateFile = false)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // Locating skips the existence check, so explorer is started even for a
                    // missing path; opening requires the file to exist.
                    if (locateFile || File.Exists(filePath))
                    {
                        // With locateFile the argument becomes /select,"C:\x\a.txt", which opens
                        // the folder with the file selected; otherwise only the quoted path is
                        // passed.
                        Process.Start("explorer.exe", string.Format("{0}\"{1}\"", locateFile ? "/select," : "", filePath));
                    }
                    else
                    {
                        if (!locateFile)
                        {
                            LogManager.GetLogger(nameof(FileUtility)).Error("Can't open file because it doesn't exist");
                        }
                    }
                }
            }
            catch (Win32Exception win32E)
            {
                DialogHandler.ShowLanravexMessage(Resources.Error, string.Format(Resources.FileAccessDenied, filePath));

                LogManager.GetLogger(nameof(FileUtility)).Error(win32E, "Win32 Exception: {0}. {1}", win32E.NativeErrorCode.ToString(), win32E.Message);
            }
            catch (Exception e)
            {
                DialogHandler.ShowLanravexMessage(Resources.Error, string.Format(Resources.FailedToOpenFile, filePath));

                LogManager.GetLogger(nameof(FileUtility)).Error(e, "Can't open file because of general exception");
            }
        }

        public static void OpenFolder(String folderPath)
        {
            if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
            {
                Process.Start(folderPath);
            }
            else
            {
                LogManager.GetLogger(nameof(FileUtility)).Error("Can't open folder because it doesn't exist");
            }
        }

        public static System.Guid ComputeChecksum(string filePath)
        {
            if (null == md5)
            {
                md5 = MD5.Create();
            }

            if (File.Exists(filePath))
            {
                try
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        // An MD5 digest is 16 bytes, the exact length Guid's byte-array
                        // constructor needs, so the hash is returned as a Guid.
                        return new System.Guid(md5.ComputeHash(stream));
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(nameof(FileUtility)).Error(ex, "Error computing file checksum");
                }
            }
            return System.Guid.Empty;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/62771/how-check-if-given-string-is-legal-allowed-file-name-under-windows
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsValidPath(string path)
        {
            bool isValid = true;

            try
            {
                // Only whether GetFullPath throws matters; the result is discarded, so any
                // exception, including one for a null or empty path, yields false.
                string fullPath = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/309485/c-sharp-sanitize-file-name
        /// </summary>
        /// <param name="name">The source name to convert to a valid windows file name</param>
        /// <returns>name with all invalid file characters replace with _</returns>
        public static string MakeValidFileName(string name)
        {
            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            // The first alternative matches trailing dots plus any invalid characters before them,
            // so "a.." becomes "a_". The second replaces each run of invalid characters with one
            // underscore, so "a<>b" becomes "a_b".
            string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
            return Regex.Replace(name, invalidReStr, "_");
        }

    }
}
