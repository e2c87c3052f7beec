using System;
using System.Diagnostics;
using System.Linq;
using IxbeRex.ProcessUtil;
using log4net;

namespace WinClientCommon.ProcessUtil
{
    /// <summary>
    /// Starts a program in the user's session unless it runs there already, and stops it by the action given (the
    /// program's own way to exit gracefully).
    /// </summary>
    public class WinProcessManager : IProcessManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WinProcessManager));

        private readonly string processName;
        private readonly string exePath;
        private readonly Action stopProcess;

        public WinProcessManager(string processName, string exePath, Action stopProcess)
        {
            this.processName = processName;
            this.exePath = exePath;
            this.stopProcess = stopProcess;
        }

        public void StartProcessIfNotAlreadyRunning()
        {
            int sessionId = Process.GetCurrentProcess().SessionId;
            if (!Process.GetProcessesByName(processName).Any(process => process.SessionId == sessionId))
            {
                LOG.Info($"Starting '{exePath}'");
                using (Process.Start(exePath))
                {
                }
            }
        }

        public void StopProcess()
        {
            try
            {
                stopProcess();
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to stop '{processName}'", e);
            }
        }
    }
}
