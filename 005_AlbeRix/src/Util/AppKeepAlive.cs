using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AlbeRix.Util
{
    /// <summary>
    /// Keep an application alive by restarting it if it exits
    /// </summary>
    class AppKeepAlive : IDisposable
    {
        private Timer timer;
        private TimeSpan intervalCheck;
        private Process process;
        private string appName;
        private string appArgs;

        private static readonly ILog Log = LogManager.GetLogger(typeof(AppKeepAlive));

        public AppKeepAlive(TimeSpan intervalCheck, string appName, string appArgs = null)
        {
            this.appName = appName;
            this.appArgs = appArgs;
            this.intervalCheck = intervalCheck;
        }

        public void Start()
        {
            timer = createKeepAlive(intervalCheck, appName);
        }

        /// <summary>
        /// Create a timer thread to periodically check if an application has exited
        /// </summary>
        /// <param name="intervalCheck">the time between each check</param>
        /// <param name="appName">the name of the application that will be checked</param>
        /// <returns>the timer thread</returns>
        private Timer createKeepAlive(TimeSpan intervalCheck, string appName)
        {
            return new Timer((state) =>
            {
                try
                {
                    if (process == null || process.HasExited || !IsApplicationRunningForUser(appName))
                    {
                        if (process != null)
                        {
                            process.Dispose();
                        }
                        process = RunApplication(string.Format("{0}.exe", appName), appArgs);
                    }
                }
                catch(Exception ex)
                {
                    Log.Error(string.Format("Error occurred while trying to start application with appName: {0} and appArgs: {1}", appName, appArgs), ex);
                }
                
            }, null, TimeSpan.Zero, intervalCheck);
        }

        private static bool IsApplicationRunningForUser(string appName)
        {
            var allProcesses = Process.GetProcesses();
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            var processes = allProcesses.Where(p => p.SessionId == currentSessionId).ToArray();
            var backgroundProcesses = processes.Where(p => p.ProcessName == appName).ToArray();
            return backgroundProcesses.Length != 0;
        }

        private static Process RunApplication(string appPath, string appArgs)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = appPath,
                Arguments = appArgs
            });
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                try
                {
                    process.Kill();
                }
                catch(Exception ex)
                {
                    Log.Error("Failed to stop backup process", ex);
                }
            }
            
            if (timer != null)
            {
                timer.Dispose();
            }
        }
    }
}
