/*
 * Uninstall helper that clears the QuavaVex data folders under the user's local application data
 * and, if asked, removes itself. Main asks the user whether to delete data. Yes clears the data
 * folder, removes the main install folder and then hands the last cleanup to a batch file. No only
 * removes the install folder. Empty marker files written into the data folder record how far Main
 * got.
 */
using JalriTia.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace JalriTia
{
    class Program
    {
        /// <summary>
        /// The batch file sits inside the data folder, which is why AttemptDeleteDirectory spares
        /// any file with this name.
        /// </summary>
        private static string _bootstrapPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVexData\\bootstrap.bat");
        private static string _dataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVexData");

        static void Main(string[] args)
        {
            try
            {
                File.WriteAllText(Path.Combine(_dataFolderPath, ".starting"), "");
                // Button2 is the default, so pressing Enter picks No and keeps the data.
                DialogResult result = MessageBox.Show(Resources.KeepDataText, Resources.KeepDataCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (result == DialogResult.Yes)
                {
                    File.WriteAllText(Path.Combine(_dataFolderPath, ".promptYes"), "");
                    // This pass leaves any bootstrap.bat and JalriTia.exe in place, so the folder
                    // holding them cannot be removed yet.
                    AttemptDeleteDirectory(_dataFolderPath);
                    DeleteMainInstallFolder();
                    File.WriteAllText(Path.Combine(_dataFolderPath, ".dead"), "");
                    // The data folder still exists here, so the bootstrap can be written into it
                    // before this process hands over.
                    CallSelfDestruct();
                }
                else
                {
                    File.WriteAllText(Path.Combine(_dataFolderPath, ".promptNo"), "");
                    DeleteMainInstallFolder();
                }
            }
            catch (Exception)
            {
                // Any failure above, including a failed marker write, ends up here with only this
                // marker to show for it.
                File.WriteAllText(Path.Combine(_dataFolderPath, ".BOOM"), "");
            }
        }

        private static void CallSelfDestruct()
        {
            WriteOutSelfDestructBootstrap();
            CallBootstrapAndExit();
        }

        private static void WriteOutSelfDestructBootstrap()
        {
            // CreateText overwrites a bootstrap.bat left from an earlier run.
            using (StreamWriter file = File.CreateText(_bootstrapPath))
            {
                // The pause lets this process exit, so its executable is no longer in use when the
                // next line deletes it.
                file.WriteLine("timeout /t 2");
                file.WriteLine("del JalriTia.exe");
                // From the data folder this steps up to local application data, where the folder
                // can be removed by name.
                file.WriteLine("cd..");
                file.WriteLine("rmdir /s /q QuavaVexData");
            }
        }

        private static void CallBootstrapAndExit()
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.CreateNoWindow = true;
            // The batch commands use relative paths, so they resolve against the data folder set
            // here.
            processStartInfo.WorkingDirectory = _dataFolderPath;
            processStartInfo.FileName = _bootstrapPath;

            // Start does not wait for the batch file, so it runs on after this process ends.
            Process.Start(processStartInfo);
            Application.Exit();
        }

        private static void DeleteMainInstallFolder()
        {
            string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string mainInstallPath = Path.Combine(localAppDataFolder, "QuavaVex");
            DirectoryInfo target = new DirectoryInfo(mainInstallPath);
            if (!target.Exists)
            {
                return;
            }

            // The install folder is removed, with everything in it, only when it holds a .dead
            // marker. Otherwise it is left untouched.
            if (File.Exists(Path.Combine(mainInstallPath, ".dead")))
            {
                Directory.Delete(mainInstallPath, true);
            }
        }

        private static void DeleteDataFolder()
        {
            DirectoryInfo target = new DirectoryInfo(_dataFolderPath);
            if (!target.Exists)
            {
                return;
            }

            if (File.Exists(Path.Combine(_dataFolderPath, ".dead")))
            {
                AttemptDeleteDirectory(_dataFolderPath);
            }
        }

        //https://support.microsoft.com/en-us/help/304655/how-to-programmatically-delete-folders-in-visual-c-net

        public static void AttemptDeleteDirectory(string target_dir)
        {
            // Both lists are taken before anything is deleted. Files are removed first, then
            // subfolders depth first, then the folder itself.
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                try
                {
                    string fileName = Path.GetFileName(file);
                    // The names are compared exactly and case-sensitively, at every depth of the
                    // tree.
                    if (!fileName.Equals("bootstrap.bat") && !fileName.Equals("JalriTia.exe"))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception)
                {
                    //ignore exceptions and try to delete as much as possible
                }
            }

            foreach (string dir in dirs)
            {
                AttemptDeleteDirectory(dir);
            }

            try
            {
                // This delete is not recursive, so it fails and is ignored while anything remains,
                // such as a spared file. The folder then stays.
                Directory.Delete(target_dir, false);
            }
            catch (Exception)
            {
                //ignore exceptions and try to delete as much as possible
            }
        }
    }
}
