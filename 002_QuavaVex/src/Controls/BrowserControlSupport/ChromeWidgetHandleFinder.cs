using System;
using System.Runtime.InteropServices;
using System.Text;
using QuavaVex.Util;

namespace QuavaVex.Controls.BrowserControlSupport
{
    /// <summary>
    /// Finds the Chrome_RenderWidgetHostHWND window among the children of a browser window.
    /// </summary>
    internal static class ChromeWidgetHandleFinder
    {
        private const string ChromeWidgetClassName = "Chrome_RenderWidgetHostHWND";

        private delegate bool EnumWindowProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowProc callback, IntPtr lParam);

        public static bool TryFindHandle(IntPtr browserHandle, out IntPtr chromeWidgetHandle)
        {
            IntPtr found = IntPtr.Zero;
            EnumChildWindows(browserHandle, (hWnd, lParam) =>
            {
                var className = new StringBuilder(256);
                Win32API.GetClassName(hWnd, className, className.Capacity);
                if (className.ToString() != ChromeWidgetClassName)
                {
                    return true;
                }
                found = hWnd;
                return false;
            }, IntPtr.Zero);
            chromeWidgetHandle = found;
            return found != IntPtr.Zero;
        }
    }
}
