using System;
using System.Threading;
using IxbeRex.AppMutex;
using log4net;

namespace WinClientCommon.AppMutex
{
    /// <summary>
    /// The application's single-instance mutex: a named semaphore of one count in the user's session, named after the
    /// process. Unlike a mutex, any thread may release it, as the thread that fails does at a crash.
    /// </summary>
    public class WinMutexProvider : IAppMutexProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WinMutexProvider));

        private readonly Semaphore mutex;
        private bool owned;

        public WinMutexProvider(string processName)
        {
            mutex = new Semaphore(1, 1, @"Local\" + processName + "-AppMutex");
        }

        /// <returns>whether this instance holds the mutex now; false when another instance holds it</returns>
        public bool TakeAppMutex()
        {
            owned = owned || mutex.WaitOne(TimeSpan.Zero);
            return owned;
        }

        public void ReleaseAppMutex(string message)
        {
            if (owned)
            {
                LOG.Info("Releasing the application mutex: " + message);
                mutex.Release();
                owned = false;
            }
        }
    }
}
