/*
 * Owns a native handle that is freed through Win32API.DeleteObject when disposed or finalized; a
 * zero handle counts as invalid and is not released.
 */
using System;
using System.Runtime.InteropServices;

namespace QuavaVex.Util
{
    public class SafeBitmapHandle : SafeHandle
    {
        public SafeBitmapHandle(IntPtr handle) : base(handle, true) { }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// The raw value stays valid only while this object is not released.
        /// </summary>
        public IntPtr GetHandle()
        {
            return this.handle;
        }

        protected override bool ReleaseHandle()
        {
            return Win32API.DeleteObject(handle);
        }
    }
}
