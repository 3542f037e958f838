using NLog;
using System;

namespace QuavaVex.Util
{
    /// <summary>
    /// Base for doing synchronization,
    /// As it turns out, you need Timers, maybe Process...
    /// leave this to have locking and for the other ones to make their own usings to decay/process.etc
    /// </summary>
    public class LockUnlock : IDisposable
    {
        protected static Logger _logger = NLog.LogManager.GetLogger("LockUnlock");

        /// <summary>
        /// Call lock on creation
        /// </summary>
        /// <param name="inClient">the client whom is locking or unlocking</param>
        public LockUnlock(ILockUnlock inClient, int inId = 0)
        {
            client = inClient;
            id = inId;
            client?.Lock(id);
        }

        /// <summary>
        /// use dispose pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Get the client in and unlock the threads. if others want unlocking in future,
        /// here's the place.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if(disposed)
            {
                return;
            }

            if(disposing)
            {
                client?.Unlock(id);
            }

            disposed = true;
        }

        private ILockUnlock client;
        private int id;
        private bool disposed = false;
    }
}
