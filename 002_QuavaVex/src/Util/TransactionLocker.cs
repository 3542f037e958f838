/*
 * Serializes database transactions through one Mutex, which callers take with AcquireLock and
 * return with Release, passing the same owning object both times. A wait lasts at most MaxDbWait
 * ms; on timeout a fresh mutex replaces the old one and the caller takes it. The first owner's
 * hash and stack since the last reset are kept for the wait and failure logs. A request from the
 * WPF dispatcher thread logs a warning once per distinct stack.
 */
using System;
using System.Threading;

namespace QuavaVex.Util
{
    /// <summary>
    /// Global Transaction Locker.
    /// All database transaction are coordinated through this class.
    /// </summary>
    public class TransactionLocker
    {
        /// <summary>
        /// Milliseconds; the constructor always overwrites this initializer, with 60000 when no
        /// argument is given.
        /// </summary>
        public int MaxDbWait { get; private set; } = 1000;
        private Mutex _singleTranscationLock;
        private int _lastOwnerHash = -1;
        private string _lastSuccessfullAcquireLockStack = "";
        /// <summary>
        /// Makes acquirers enter the wait one at a time; Release does not take this lock.
        /// </summary>
        private object toLock = new object();
        private static LimitedLogger _logger = new LimitedLogger("TransactionLocker");

        public TransactionLocker(int maxTimeout = 60000)
        {
            MaxDbWait = maxTimeout;
            _singleTranscationLock = new Mutex();
        }

        public void AcquireLock(object owningObj)
        {
            if (Thread.CurrentThread == System.Windows.Application.Current?.Dispatcher?.Thread)
            {
                string fullStack = string.Empty;
                try
                {
                    // The trace is cut at the eleventh carriage return, keeping about eleven lines
                    // for the log key and message; a shorter trace is kept whole.
                    fullStack = Environment.StackTrace;
                    int nthCR = -1;
                    int linesLeft = 10;
                    do
                    {
                        nthCR = fullStack.IndexOf("\r", nthCR + 1);
                    } while (linesLeft-- > 0 && nthCR != -1);
                    if (nthCR > 0)
                    {
                        fullStack = fullStack.Substring(0, nthCR);
                    }
                }
                catch (Exception)
                {
                    //something awful happened trying to parse the stack
                }

                _logger.LogOnce(fullStack, NLog.LogLevel.Warn, "Attempting to acquire the TransactionLocker from the UI thread.\r\n" + fullStack);
            }
            bool wasSuccessful = false;
            int owningObjHashCode = owningObj == null ? 0 : owningObj.GetHashCode();

            lock (toLock)
            {
                DateTime lockRequestTime = DateTime.Now;
                try
                {
                    // An AbandonedMutexException still grants ownership, so it counts as success;
                    // any other exception counts as failure and is logged once per HResult.
                    wasSuccessful = _singleTranscationLock.WaitOne(MaxDbWait);
                }
                catch (AbandonedMutexException)
                {
                    wasSuccessful = true;
                }
                catch (Exception ex)
                {
                    wasSuccessful = false;
                    _logger.LogOnce(ex.HResult.ToString(), NLog.LogLevel.Warn, ex);
                }

                if (!wasSuccessful)
                {
                    // After a timeout the old mutex is discarded and a new, unowned one is waited
                    // on for 10 ms, so that wait succeeds and this caller holds it.
                    _logger.BaseLogger.Error("TransactionLocker failed to release - _lastOwner: {0}\r\nLast Opener - Stack Trace: {1}", _lastOwnerHash, _lastSuccessfullAcquireLockStack);
                    _singleTranscationLock.Dispose();
                    _singleTranscationLock = new Mutex();
                    _singleTranscationLock.WaitOne(10);
                    _lastSuccessfullAcquireLockStack = "";
                    _lastOwnerHash = -1;
                }
                else
                {
                    try
                    {
                        DateTime lockAcquireTime = DateTime.Now;
                        double time = (lockAcquireTime - lockRequestTime).TotalMilliseconds;
                        // Only waits over two seconds are reported: 2500 ms warns, 1500 ms does
                        // not.
                        if (2000d < time)
                        {
                            _logger.BaseLogger.Warn("TransactionLocker waited {0} ms for lock - _lastOwner: {1}\r\nLast Opener - Stack Trace: {2}", time, _lastOwnerHash, _lastSuccessfullAcquireLockStack);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.BaseLogger.Warn(ex, "TransactionLocker failed to compute wait time - _lastOwner: {0}", _lastOwnerHash);
                    }
                }
                // Owner details are filled only when empty, so they describe the earliest holder
                // since the last matching Release or timeout reset.
                if (string.IsNullOrWhiteSpace(_lastSuccessfullAcquireLockStack))
                {
                    _lastSuccessfullAcquireLockStack = Environment.StackTrace;
                }

                if (-1 == _lastOwnerHash)
                {
                    _lastOwnerHash = owningObjHashCode;
                }
            }
            _logger.BaseLogger.Info($"TransactionLocker lock acquired for - owner: {owningObjHashCode}");
        }

        /// <summary>
        /// releases the global lock
        /// </summary>
        /// <param name="owningObj">object requesting lock</param>
        public void Release(object owningObj)
        {
            // A null owner hashes to 0, so a null acquire pairs with a null release; the record is
            // cleared only when the hashes match.
            int owningObjHashCode = owningObj == null ? 0 : owningObj.GetHashCode();
            _logger.BaseLogger.Info($"TransactionLocker lock requested relase for: {owningObjHashCode}   last owner: {_lastOwnerHash}");
            int lastOwnerHash = _lastOwnerHash;
            string lastStack = _lastSuccessfullAcquireLockStack;

            if(owningObjHashCode == _lastOwnerHash)
            {
                _lastSuccessfullAcquireLockStack = "";
                _lastOwnerHash = -1;
            }
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // logged once per HResult with the owner details captured before clearing.
                _singleTranscationLock.ReleaseMutex();
            }
            catch (Exception ex)
            {
                _logger.LogOnce(ex.HResult.ToString(), NLog.LogLevel.Error, ex, "TransactionLocker ReleaseMutex failed - _lastOwner: {0}\r\nLast Opener - Stack Trace: {1}", lastOwnerHash, lastStack);
            }
        }
    }
}
