using IxbeRex.ProcessUtil;
using log4net;
using System;
using System.Threading;

namespace AlbeRix.Util
{
    /// <summary>
    /// Keep an application alive by restarting it if it exits, while its feature is enabled
    /// </summary>
    class AppKeepAlive : IDisposable
    {
        private readonly object timerLock = new object();
        private Timer timer;
        private readonly TimeSpan intervalCheck;
        private readonly IProcessManager processManager;

        private static readonly ILog Log = LogManager.GetLogger(typeof(AppKeepAlive));

        public AppKeepAlive(TimeSpan intervalCheck, IProcessManager processManager)
        {
            this.intervalCheck = intervalCheck;
            this.processManager = processManager;
        }

        /// <summary>
        /// Starts checking, every interval, that the application runs, and starts it when it does not.
        /// </summary>
        public void OnEnableFeatureEvent(object sender, EventArgs e)
        {
            lock (timerLock)
            {
                if (timer == null)
                {
                    timer = new Timer((state) =>
                    {
                        try
                        {
                            processManager.StartProcessIfNotAlreadyRunning();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error occurred while trying to start the application", ex);
                        }
                    }, null, TimeSpan.Zero, intervalCheck);
                }
            }
        }

        /// <summary>
        /// Stops checking and stops the application.
        /// </summary>
        public void OnDisableFeatureEvent(object sender, EventArgs e)
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                    processManager.StopProcess();
                }
            }
        }

        public void Dispose()
        {
            OnDisableFeatureEvent(this, EventArgs.Empty);
        }
    }
}
