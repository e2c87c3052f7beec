using System;
using System.Threading;
using IxbeRex.AppMutex;
using log4net;

namespace WinClientCommon.AppMutex
{
    /// <summary>
    /// The application's single-instance mutex: a named mutex of the user's session, named after the process.
    /// </summary>
    public class WinMutexProvider : IAppMutexProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WinMutexProvider));

        private readonly Mutex mutex;
        private bool owned;

        public WinMutexProvider(string processName)
        {
            mutex = new Mutex(false, @"Local\" + processName + "-AppMutex");
        }

        /// <returns>whether this instance holds the mutex now; false when another instance holds it</returns>
        public bool TakeAppMutex()
        {
            try
            {
                owned = owned || mutex.WaitOne(TimeSpan.Zero);
            }
            catch (AbandonedMutexException)
            {
                LOG.Warn("The previous instance ended without releasing the application mutex");
                owned = true;
            }
            return owned;
        }

        public void ReleaseAppMutex(string message)
        {
            if (owned)
            {
                LOG.Info("Releasing the application mutex: " + message);
                mutex.ReleaseMutex();
                owned = false;
            }
        }
    }
}
