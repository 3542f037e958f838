using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuavaVex.Util
{
    /// <summary>
    /// Win32 mailslot that the running instance reads; later launches hand their command line to it.
    /// </summary>
    public class MailslotServer : IDisposable
    {
        private readonly SafeFileHandle _handle;

        public MailslotServer(string name)
        {
            _handle = MailslotNative.CreateMailslot(MailslotNative.PathFor(name), 0, 0, IntPtr.Zero);
            if (_handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Returns the oldest waiting message, or an empty string when none is waiting.
        /// </summary>
        public string GetNextMessage()
        {
            if (!MailslotNative.GetMailslotInfo(_handle, IntPtr.Zero, out int nextSize, out int count, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (count == 0 || nextSize == MailslotNative.MAILSLOT_NO_MESSAGE)
                return string.Empty;
            var buffer = new byte[nextSize];
            if (!MailslotNative.ReadFile(_handle, buffer, buffer.Length, out int read, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return Encoding.Unicode.GetString(buffer, 0, read);
        }

        public void Dispose() => _handle.Dispose();
    }

    /// <summary>
    /// Writes messages into the mailslot of the instance that is already running.
    /// </summary>
    public class MailslotClient : IDisposable
    {
        private readonly SafeFileHandle _handle;

        public MailslotClient(string name)
        {
            _handle = MailslotNative.CreateFile(MailslotNative.PathFor(name), MailslotNative.GENERIC_WRITE, MailslotNative.FILE_SHARE_READ, IntPtr.Zero, MailslotNative.OPEN_EXISTING, 0, IntPtr.Zero);
            if (_handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void SendMessage(string message)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(message ?? string.Empty);
            if (!MailslotNative.WriteFile(_handle, bytes, bytes.Length, out int _, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void Dispose() => _handle.Dispose();
    }

    internal static class MailslotNative
    {
        public const int MAILSLOT_NO_MESSAGE = -1;
        public const uint GENERIC_WRITE = 0x40000000;
        public const uint FILE_SHARE_READ = 0x00000001;
        public const uint OPEN_EXISTING = 3;

        public static string PathFor(string name) => @"\\.\mailslot\" + name;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateMailslot(string lpName, uint nMaxMessageSize, uint lReadTimeout, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetMailslotInfo(SafeFileHandle hMailslot, IntPtr lpMaxMessageSize, out int lpNextSize, out int lpMessageCount, IntPtr lpReadTimeout);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);
    }
}
