using System;
using System.Windows.Forms;

namespace GarneVik
{
    class ProcessIcon : IDisposable
    {
        NotifyIcon ni;
        /// <summary>
        /// Constructor
        /// </summary>
        public ProcessIcon()
        {
            // Instantiate the NotifyIcon object.
            ni = new NotifyIcon();
        }

        /// <summary>
        /// Displays the icon in the system tray.
        /// </summary>
        public void Display()
        {
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.Icon = Properties.Resources.LANRAVEXTrayIcon;
            ni.Text = "LANRAVEX Desktop Tray Launcher";
            ni.Visible = true;
            // Attach a context menu.
            ni.ContextMenuStrip = new ContextMenus().Create();
        }

        /// <summary>
        /// Releases the icon from the system tray.
        /// </summary>
        public void Dispose()
        {
            ni.Dispose();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                string path = Application.StartupPath + "\\QuavaVex.exe";
                path = String.Format("\"{0}\"", path);
                System.Diagnostics.Process.Start(path);
            }
        }

    }
}
