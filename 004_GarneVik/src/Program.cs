/*
 * Entry point of the tray app. Main returns at once unless it can take a named mutex. It then
 * hooks logging for unhandled exceptions, clears the tray area through Win32 calls, and starts the
 * desktop executable with --preload unless the command line contains --installorupdate. Finally it
 * starts a daily update timer and shows the tray icon while Application.Run pumps messages.
 * Application.Run returns only after Application.Exit is called, for example by the exit menu
 * item, and the finally block then releases the mutex.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarneVik
{
    static class Program
    {
        /// <summary>
        /// The mutex is named so that other processes in the session open the same one. It requests
        /// ownership when constructed, and EnsureSingleInstance then tests whether this process
        /// actually holds it.
        /// </summary>
        static Mutex _singleInstanceMutex = new Mutex(true, "BrisaRiaSingleInstanceMutex");

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Sequential layout matches the native four-int rectangle that GetClientRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (!EnsureSingleInstance())
            {
                return;
            }

            // Catch exceptions from UI threads.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // Catch exceptions from other threads.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            RefreshTrayArea();


            // IndexOf returns -1 when the flag is absent, compared ignoring case, so only an
            // ordinary launch preloads the desktop app.
            if (Environment.CommandLine.IndexOf("--installorupdate", StringComparison.OrdinalIgnoreCase) == -1)
            {
                string path = Application.StartupPath + "\\QuavaVex.exe";
                path = String.Format("\"{0}\"", path);
                System.Diagnostics.Process.Start(path, "--preload");
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                _updateCheckTimer.Tick += timer_Tick;
                // One day is 86,400,000 ms, which fits in the int Interval. This Windows Forms
                // timer ticks on the UI thread, so it fires only while Application.Run below is
                // pumping messages.
                _updateCheckTimer.Interval = (int)TimeSpan.FromDays(1).TotalMilliseconds; // run every day
                _updateCheckTimer.Start();
                // Disposing the ProcessIcon when the message loop ends removes the icon from the
                // tray.
                using (ProcessIcon pi = new ProcessIcon())
                {
                    pi.Display();
                    // Make sure the application runs!
                    Application.Run();
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown during setup or out of the message loop are logged here
                // instead of ending the process with an error.
                _logger.Fatal(e, "Exception while startying tray icon.");
            }
            finally
            {
                _singleInstanceMutex.ReleaseMutex();
            }
        }

        private static Logger _logger = LogManager.GetLogger("Tray_Program");
        private static System.Windows.Forms.Timer _updateCheckTimer = new System.Windows.Forms.Timer();

        private static void timer_Tick(object sender, EventArgs e)
        {
            // The Task is discarded; RunUpdateAsync logs its own failures.
            RunUpdateAsync();
        }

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

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            _logger.Fatal(e.Exception, "Caught unhandled exception in Tray app.");
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger.Fatal(e.ExceptionObject as Exception, "Caught unhandled exception in Tray app.");
        }

        static bool EnsureSingleInstance()
        {
            bool isFirstInstance = false;

            try
            {
                // The zero timeout makes the call return immediately. It returns true when this
                // process owns the mutex and false when another instance holds it.
                isFirstInstance = _singleInstanceMutex.WaitOne(TimeSpan.Zero, true);
            }
            catch (AbandonedMutexException)
            {
                // This exception is thrown when a previous owner ended without releasing the
                // mutex. This thread then holds it, so the process counts as the first instance.
                isFirstInstance = true;
            }

            if (!isFirstInstance)
            {
                return false;
            }



            return true;
        }

        public static void RefreshTrayArea()
        {
            // Walks the taskbar window hierarchy by class name to reach the pager that contains
            // the notification toolbar. Each FindWindowEx searches the children of the handle
            // found in the step before.
            IntPtr systemTrayContainerHandle = Program.FindWindowEx(Program.FindWindowEx(Program.FindWindow("Shell_TrayWnd", null), IntPtr.Zero, "TrayNotifyWnd", null), IntPtr.Zero, "SysPager", null);
            IntPtr systemTrayHandle = Program.FindWindowEx(systemTrayContainerHandle, IntPtr.Zero, "ToolbarWindow32", "Notification Area");
            if (systemTrayHandle == IntPtr.Zero)
            {
                // When the toolbar is not found under its first caption, the alternate caption is
                // tried and the overflow toolbar is processed as well.
                systemTrayHandle = Program.FindWindowEx(systemTrayContainerHandle, IntPtr.Zero, "ToolbarWindow32", "User Promoted Notification Area");
                RefreshTrayArea(Program.FindWindowEx(Program.FindWindow("NotifyIconOverflowWindow", null), IntPtr.Zero, "ToolbarWindow32", "Overflow Notification Area"));
            }
            if (systemTrayHandle == IntPtr.Zero)
            {
                return;
            }
            RefreshTrayArea(systemTrayHandle);
        }

        /// <summary>
        /// Returns on a zero handle. Otherwise it sends message 512 to the window at every point of
        /// a grid laid over its client rectangle.
        /// </summary>
        private static void RefreshTrayArea(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }
            Program.RECT clientRect;
            Program.GetClientRect(windowHandle, out clientRect);
            // The grid uses 5-pixel steps in both directions, so a 100 by 40 client area gets 20 ×
            // 8 = 160 messages.
            for (int i = 0; i < clientRect.right; i += 5)
            {
                for (int j = 0; j < clientRect.bottom; j += 5)
                {
                    // The lParam packs y into the high 16 bits and x into the low 16 bits. For i =
                    // 10 and j = 20 it is (20 << 16) + 10 = 1310730.
                    Program.SendMessage(windowHandle, 512u, 0, (j << 16) + i);
                }
            }
        }
    }
}
