using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JalriTia.Tests
{
    // Main shows a modal question, so these tests need an X display (run them under xvfb-run).
    public class JalriTiaTests
    {
        private static readonly string LocalAppData;
        private static readonly Type Program = Assembly.Load("LanravexInstallCleaner").GetType("JalriTia.Program");

        static JalriTiaTests()
        {
            // The program reads its folders once, from local application data ($XDG_DATA_HOME on Mono).
            string root = Path.Combine(Path.GetTempPath(), "JalriTiaTests" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "share"));
            LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        private static string DataFolder => Path.Combine(LocalAppData, "QuavaVexData");
        private static string InstallFolder => Path.Combine(LocalAppData, "QuavaVex");
        // The program names the script with a Windows separator; here that is one file name beside the data folder.
        private static string Bootstrap => Path.Combine(LocalAppData, "QuavaVexData\\bootstrap.bat");

        // A fresh install: the data folder holds user data, the helper itself and an old bootstrap.bat.
        private static void Install(bool installFolderDead)
        {
            if (Directory.Exists(LocalAppData))
                Directory.Delete(LocalAppData, true);
            Directory.CreateDirectory(Path.Combine(DataFolder, "Mail"));
            File.WriteAllText(Path.Combine(DataFolder, "Mail", "inbox.db"), "mail");
            File.WriteAllText(Path.Combine(DataFolder, "settings.xml"), "settings");
            File.WriteAllText(Path.Combine(DataFolder, "JalriTia.exe"), "helper");
            File.WriteAllText(Path.Combine(DataFolder, "bootstrap.bat"), "old");
            Directory.CreateDirectory(InstallFolder);
            File.WriteAllText(Path.Combine(InstallFolder, "QuavaVex.exe"), "app");
            if (installFolderDead)
                File.WriteAllText(Path.Combine(InstallFolder, ".dead"), "");
        }

        // Runs Main on its own UI thread and answers its question with the given button.
        private static void RunMain(DialogResult answer)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form form in Application.OpenForms)
                        {
                            timer.Stop();
                            form.DialogResult = answer;
                            return;
                        }
                    };
                    timer.Start();
                    Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] });
                    timer.Dispose();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(30000), "the question was not answered");
            Assert.Null(failure);
        }

        private static bool InData(string name) => File.Exists(Path.Combine(DataFolder, name));

        [Fact]
        public void YesRemovesDataSparingHelperAndWritesSelfDestruct()
        {
            Install(installFolderDead: true);

            RunMain(DialogResult.Yes);

            Assert.False(InData("settings.xml"));
            Assert.False(Directory.Exists(Path.Combine(DataFolder, "Mail")));
            Assert.True(InData("JalriTia.exe"));
            Assert.True(InData("bootstrap.bat"));
            Assert.True(InData(".dead"));
            Assert.False(Directory.Exists(InstallFolder));
            Assert.Equal(new[] { "timeout /t 2", "del JalriTia.exe", "cd..", "rmdir /s /q QuavaVexData" }, File.ReadAllLines(Bootstrap));
        }

        [Fact]
        public void FailureIsRecordedAsBoom()
        {
            Install(installFolderDead: false);
            Directory.CreateDirectory(Bootstrap); // the self-destruct script cannot be written

            RunMain(DialogResult.Yes);

            Assert.True(InData(".dead"));
            Assert.True(InData(".BOOM"));
        }

        [Fact]
        public void NoKeepsDataAndRemovesDeadInstallFolder()
        {
            Install(installFolderDead: true);

            RunMain(DialogResult.No);

            Assert.True(InData(".starting"));
            Assert.True(InData(".promptNo"));
            Assert.False(InData(".promptYes"));
            Assert.False(InData(".BOOM"));
            Assert.True(InData("settings.xml"));
            Assert.True(File.Exists(Path.Combine(DataFolder, "Mail", "inbox.db")));
            Assert.False(Directory.Exists(InstallFolder));
        }

        [Fact]
        public void InstallFolderWithoutDeadMarkerIsKept()
        {
            Install(installFolderDead: false);

            Program.GetMethod("DeleteMainInstallFolder", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            Assert.True(File.Exists(Path.Combine(InstallFolder, "QuavaVex.exe")));
        }
    }
}
