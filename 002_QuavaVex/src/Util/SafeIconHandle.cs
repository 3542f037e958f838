/*
 * Wraps an icon handle so that it is released through Win32API.DestroyIcon on dispose or
 * finalization; a zero handle counts as invalid.
 */
using System;
using System.Runtime.InteropServices;

namespace QuavaVex.Util
{
    public class SafeIconHandle : SafeHandle
    {
        public SafeIconHandle(IntPtr handle) : base(handle, true) { }

        public override bool IsInvalid => (handle == IntPtr.Zero);

        public IntPtr GetHandle()
        {
            return handle;
        }

        protected override bool ReleaseHandle()
        {
            return Win32API.DestroyIcon(handle);
        }
    }
}
