/*
 * Small string and clipboard helpers that log failures through NLog instead of throwing. The
 * escape, unescape and clipboard methods catch their own exceptions and return an empty string or
 * false. ToStream and Right are extension methods that other code can call directly on strings.
 */
using System;
using System.IO;
using System.Windows;

namespace QuavaVex.Ext
{
    public static class StringUtil
    {
        private static NLog.Logger _logger = NLog.LogManager.GetLogger("StringUtil.cs");

        public static Stream ToStream(this string str)
        {
            // The writer is not disposed because disposing it would also close the memory stream
            // being returned; StreamWriter's default encoding is UTF-8.
            MemoryStream ms = new MemoryStream();

            StreamWriter sw = new StreamWriter(ms);
            sw.Write(str);
            sw.Flush();
            // Rewinds so the caller reads from the first byte instead of the end of the written
            // data.
            ms.Position = 0;
            return ms;
        }

        public static string UnquoteString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            // Only a matched pair is removed: "\"abc\"" becomes "abc", while a lone "\"" or
            // "\"abc" is returned unchanged.
            int strLen = str.Length;

            // strip off quotes at the start and end
            if (strLen > 1 && str[0] == '"' && str[strLen - 1] == '"')
                str = str.Substring(1, str.Length - 2);

            return str;
        }

        // uses escape, catches exceptions
        public static string SafeEscapeDataString(string input)
        {
            // Null, empty or failing input all yield string.Empty, so callers cannot tell them
            // apart.
            string escapedDataString = string.Empty;

            if (!string.IsNullOrEmpty(input))
            {
                try
                {
                    escapedDataString = Uri.EscapeDataString(input);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception while escaping string.");
                }
            }
            return escapedDataString;
        }

        // unescapes a string, catches exceptions
        public static string SafeUnescapeDataString(string input)
        {
            // As with escaping, null, empty and failing input all yield string.Empty.
            string unescapedString = string.Empty;

            if (!string.IsNullOrEmpty(input))
            {
                try
                {
                    unescapedString = Uri.UnescapeDataString(input);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception while un-escaping string.");
                }
            }
            return unescapedString;
        }

        // catches exceptions
        // returns true if successful, false otherwise
        public static bool SafeClipboardText(string input)
        {
            // Empty input counts as success and leaves the clipboard untouched.
            if (string.IsNullOrEmpty(input))
                return true;

            bool success = false;

            try
            {
                // Passing true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(input, true);
                success = true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not copy to clipboard.  It is being held open by another process.");
            }

            // this blob of code identifies who is holding the clipboard open and blocking the copy paste operation
            if (!success)
            {
                try
                {
                    int pid;
                    // GetOpenClipboardWindow gives the window that currently has the clipboard
                    // open; its owning process id is looked up only to name it in the log.
                    Util.Win32API.GetWindowThreadProcessId(Util.Win32API.GetOpenClipboardWindow(), out pid);
                    System.Diagnostics.Process proc = System.Diagnostics.Process.GetProcessById(pid);

                    _logger.Warn("{0} is holding the clipboard open, and blocking a copy", proc.ProcessName);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Could not identify app holding clipboard.");
                }
            }

            return success;
        }

        /// <summary>
        /// Returns the last length characters, for example "abcdef".Right(2) gives "ef"; if length
        /// is at least the string's length, the whole string comes back.
        /// </summary>
        public static string Right(this string value, int length)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            return value.Length <= length
                       ? value
                       : value.Substring(value.Length - length);
        }
    }
}
