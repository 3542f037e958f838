/*
 * Shows the WPF wait cursor while an instance is alive and puts back the previous override cursor
 * on Dispose.
 */
using System;
using System.Windows.Input;

namespace QuavaVex.Util
{
    class MouseUtil
    {
        public class WpfWaitCursor : IDisposable
        {
            private Cursor _oldCursor;

            public WpfWaitCursor()
            {
                // Saving the prior override lets nested instances unwind correctly.
                _oldCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            #region IDisposable Members

            public void Dispose()
            {
                Mouse.OverrideCursor = _oldCursor;
            }
            #endregion
        }
    }
}
