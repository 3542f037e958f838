using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarneVik.Tests
{
    public class GarneVikTests
    {
        public GarneVikTests()
        {
            TestEnv.Init();
        }

        [Fact]
        public void TrayIcon_ShowsIconWithItsMenu()
        {
            using (var icon = new ProcessIcon())
            {
                icon.Display();
                var notifyIcon = (NotifyIcon)typeof(ProcessIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
                Assert.True(notifyIcon.Visible);
                Assert.NotNull(notifyIcon.Icon);
                Assert.Equal(
                    new[] { "La&unch LANRAVEX Desktop", "Sys&tem Info", "&Check for updates", "&About", "-", "Ma&ke launch shortcut on desktop", "-", "E&xit" },
                    notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text));
            }
        }

        [Fact]
        public void SystemInfo_ShowsSystemAndKeepsRunningWithoutWmi()
        {
            using (var form = new SystemInfo())
            {
                form.Show();
                var display = form.Controls["textBoxInfoDisplay"];
                Assert.Equal(new[] { "&System", "&CPU", "&Drives", "&Video" },
                    new[] { "buttonSystem", "buttonCPU", "buttonDrives", "buttonVideo" }.Select(n => form.Controls[n].Text));
                Assert.Contains("Processor Count:  " + Environment.ProcessorCount, display.Text);

                // WMI throws under Mono: the CPU view is empty instead of crashing, and System brings the base view back.
                ((Button)form.Controls["buttonCPU"]).PerformClick();
                Assert.DoesNotContain("Operating System:", display.Text);
                ((Button)form.Controls["buttonSystem"]).PerformClick();
                Assert.Contains("Operating System:", display.Text);
                form.Close();
            }
        }

        [Fact]
        public void AboutBox_ShowsAssemblyAttributes()
        {
            using (var about = new AboutBox())
            {
                Assert.Equal("About GarneVik", about.Text);
                Assert.Equal(
                    new[] { "LANRAVEX Desktop", "Version 11.0.0.0", "Copyright © LANRAVEX", "LANRAVEX", "LANRAVEX Desktop Tray Launcher" },
                    new[] { "labelProductName", "labelVersion", "labelCopyright", "labelCompanyName", "textBoxDescription" }
                        .Select(n => about.Controls.Find(n, true).Single().Text));
            }
        }

        [Fact]
        public void CreateShortcuts_WritesDesktopShortcutToTheApp()
        {
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QuavaVex.url");
            Assert.StartsWith(TestEnv.Home, link);
            File.Delete(link);

            ContextMenus.CreateShortcuts();

            Assert.Contains("URL=" + new Uri(Path.Combine(TestEnv.AppRoot, "QuavaVex.exe")).AbsoluteUri, File.ReadAllText(link));
        }

        [Fact]
        public void TrackEvent_SendsBeaconWithUserAndVersion()
        {
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.SysInfoEvent.ToString());

            var beacon = TestEnv.WaitForBeacon("outcm=Tray_SysInfoEvent");
            Assert.NotNull(beacon);
            Assert.StartsWith("LANRAVEX/AIM/11.0 AOLBUILD/" + TrayUpdateHandler.CurrentVersion + " /b?s=RAPID_SPACE_ID&st_sec=chan=Rapid-LANRAVEX-Desktop-Redux", beacon);
            Assert.Contains("&ver=" + Uri.EscapeDataString(TrayUpdateHandler.CurrentVersion) + "&ap_id=test-user&", beacon);
            Assert.EndsWith("&etrg=backgroundPost", beacon);
        }

        // GarneVik.runsettings sets TZ=UTC: a zero offset is sent as +00:00.
        [Fact]
        public void TrackEvent_SendsZeroUtcOffsetWithPlusSign()
        {
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.LaunchApp.ToString());

            Assert.Contains("&_tzoff=%2B00%3A00&", TestEnv.WaitForBeacon("outcm=Tray_LaunchApp"));
        }

        // The channel comes from the user's registry preference (gm when unset); with nothing installed the
        // forced-update branch runs.
        [Theory]
        [InlineData(null, "gm", "1.0.0")]
        [InlineData("beta", "beta", null)]
        public async Task UpdateAppAsync_InstallsNewestReleaseOfTheChannel(string preference, string channel, string installed)
        {
            Reset(installed);
            SetChannelPreference(preference);
            Publish(channel, "1.0.0", "1.0.0", null);
            Publish(channel, "1.1.0", "1.1.0 from " + channel, null);

            await TrayUpdateHandler.UpdateAppAsync(true);

            Assert.Equal("1.1.0 from " + channel, File.ReadAllText(Path.Combine(TestEnv.AppRoot, "app-1.1.0", "QuavaVex.exe")));
        }

        // A package that fails its SHA1 check, or a channel with no RELEASES, leaves the installed app alone.
        [Theory]
        [InlineData("gm", true)]
        [InlineData("alpha", false)]
        public async Task UpdateAppAsync_KeepsInstalledAppWhenReleasesAreBad(string channel, bool publishCorrupt)
        {
            Reset("1.0.0");
            SetChannelPreference(channel);
            if (publishCorrupt)
            {
                Publish(channel, "1.2.0", "1.2.0", "tampered");
            }

            await TrayUpdateHandler.UpdateAppAsync(true);

            Assert.Equal(new[] { "app-1.0.0" }, Directory.GetDirectories(TestEnv.AppRoot, "app-*").Select(Path.GetFileName));
        }

        // Empties the update site and the app folder, then installs the given version.
        static void Reset(string version)
        {
            foreach (var folder in new[] { TestEnv.UpdateSite, TestEnv.AppRoot })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(TestEnv.AppRoot);
            if (version != null)
            {
                Directory.CreateDirectory(Path.Combine(TestEnv.AppRoot, "app-" + version));
            }
        }

        static void SetChannelPreference(string channel)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
            {
                if (channel == null) key.DeleteValue("Config.ReleaseChannel", false);
                else key.SetValue("Config.ReleaseChannel", channel);
            }
            TrayUpdateHandler.ReleaseChannel = "";
        }

        // Writes a package holding lib/net45/QuavaVex.exe and appends its RELEASES line (with the SHA1 of
        // servedContent's package when given, to simulate a package altered on the server).
        static void Publish(string channel, string version, string content, string servedContent)
        {
            var folder = Path.Combine(TestEnv.UpdateSite, "updates", channel);
            Directory.CreateDirectory(folder);
            var name = "QuavaVex-" + version + "-full.nupkg";
            var package = Package(content);
            var listed = servedContent == null ? package : Package(servedContent);
            File.WriteAllBytes(Path.Combine(folder, name), package);
            string sha1;
            using (var hasher = SHA1.Create())
            {
                sha1 = BitConverter.ToString(hasher.ComputeHash(listed)).Replace("-", "");
            }
            File.AppendAllText(Path.Combine(folder, "RELEASES"), sha1 + " " + name + " " + listed.Length + "\n");
        }

        static byte[] Package(string content)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("lib/net45/QuavaVex.exe").Open(), new UTF8Encoding(false)))
                {
                    writer.Write(content);
                }
                return memory.ToArray();
            }
        }
    }
}
