/*
 * Builds the tray icon's right-click menu and handles its items: launching the desktop executable,
 * showing the system-info and about dialogs, checking for updates, creating shortcuts and exiting.
 * Create wires each item's Click to a private handler, and most handlers then record a metric
 * through TrayMetrics.Instance.TrackEvent with a DlBeaconEvents name. Update checks go to
 * TrayUpdateHandler.UpdateAppAsync through RunUpdateAsync, and shortcut creation goes through a
 * Squirrel UpdateManager. Both log failures with NLog instead of letting them escape. The only
 * instance state is the flag that keeps the about dialog from opening twice.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;
using NLog;
using Squirrel;

namespace GarneVik
{
    class ContextMenus
    {
        /// <summary>
        /// These are combined flags, so the single CreateShortcutsForExecutable call makes both a
        /// Start Menu shortcut and a desktop shortcut.
        /// </summary>
        const ShortcutLocation DesktopLocations = ShortcutLocation.StartMenu | ShortcutLocation.Desktop;
        public const String APPLICATION_NAME = "QuavaVex";
        private static Logger _logger = LogManager.GetLogger("Update");

        /// <summary>
        /// Each call returns a new menu with these items in order: launch, system info, check for
        /// updates, about, separator, create desktop shortcut, separator, exit.
        /// </summary>
        public ContextMenuStrip Create()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem item;
            ToolStripSeparator sep;

            // Launch App
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.LaunchDesktop;
            item.Click += new EventHandler(LaunchApp_Click);
            // One bitmap converted from the tray icon is shared by the first three items; the
            // other items use their own resource images.
            var icon = Properties.Resources.LANRAVEXTrayIcon.ToBitmap();
            item.Image = icon;
            menu.Items.Add(item);

            // Sys Info
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.SystemInfoMenuItem;
            item.Click += new EventHandler(SysInfo_Click);
            item.Image = icon;
            menu.Items.Add(item);

            // Check for updates
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.CheckForUpdatesMenuItem;
            item.Click += new EventHandler(CheckForUpdate_Click);
            item.Image = icon;
            menu.Items.Add(item);

            // About
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.AboutMenuItem;
            item.Click += new EventHandler(About_Click);
            item.Image = (Properties.Resources.About);
            menu.Items.Add(item);

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            // CreateDeskTopshortcut
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.CreateDesktopShortcutMenuItem;
            item.Click += new EventHandler(CreateDesktopShortcut_Click);
            item.Image = (Properties.Resources.About);
            menu.Items.Add(item);

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);


            // Exit
            item = new ToolStripMenuItem();
            item.Text = Properties.Resources.ExitMenuItem;
            item.Click += new EventHandler(Exit_Click);
            item.Image = (Properties.Resources.Exit);
            menu.Items.Add(item);
            return menu;
        }

        /// <summary>
        /// Set while the about dialog is open, so a second About click during that time does
        /// nothing.
        /// </summary>
        private bool isAboutLoaded = false;

        void LaunchApp_Click(object sender, EventArgs e)
        {
            // The path is quoted so that a startup folder containing spaces stays one file name.
            string path = Application.StartupPath + "\\QuavaVex.exe";
            path = String.Format("\"{0}\"", path);
            System.Diagnostics.Process.Start(path);
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.LaunchApp.ToString());
        }

        void SysInfo_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the dialog closes. The using block then disposes it, and
            // only after that is the metric recorded.
            using (SystemInfo systemInfo = new SystemInfo())
            {
                systemInfo.ShowDialog();
            }
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.SysInfoEvent.ToString());
        }

        void CheckForUpdate_Click(object sender, EventArgs e)
        {
            // The metric is recorded before the update starts, so it counts requests rather than
            // completed updates.
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.UpdateStartedEvent.ToString());
            CheckForUpdates();
        }

        public void CheckForUpdates()
        {
            // The returned Task is not awaited, so the click handler returns at once while the
            // update runs. Failures are caught and logged inside RunUpdateAsync.
            RunUpdateAsync();
        }

        /// <summary>
        /// Catches every exception from UpdateAppAsync and logs it, because callers here discard
        /// the Task and would not observe a fault.
        /// </summary>
        public static async Task RunUpdateAsync()
        {
            try
            {
                await TrayUpdateHandler.UpdateAppAsync(true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Caught exception whilte running update in tray app.");
            }
        }

        void About_Click(object sender, EventArgs e)
        {
            if (!isAboutLoaded)
            {
                isAboutLoaded = true;

                using (AboutBox ab = new AboutBox())
                {
                    ab.ShowDialog();
                }

                isAboutLoaded = false;
            }
        }

        void Exit_Click(object sender, EventArgs e)
        {
            // Quit without further ado.
            Application.Exit();
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.UserExited.ToString());
        }

        void CreateDesktopShortcut_Click(object sender, EventArgs e)
        {
            CreateShortcuts();
            TrayMetrics.Instance.TrackEvent(TrayMetrics.DlBeaconEvents.CreateDesktopShortcut.ToString());
        }

        public static void CreateShortcuts()
        {
            string desktopExe = Path.Combine(
                Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                "QuavaVex.exe");
            string rootDirectory = null;
            try
            {
                // The manager is created only to make shortcuts, is given an empty update URL, and
                // is disposed right afterwards.
                using (UpdateManager updateMgr = new UpdateManager("", APPLICATION_NAME, rootDirectory))
                {
                    updateMgr.CreateShortcutsForExecutable("QuavaVex.exe", DesktopLocations, false);
                }
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning and swallowed, so the click handler still
                // goes on to record its metric.
                _logger.Warn(e);
            }
        }
    }
}
