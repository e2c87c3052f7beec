using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxbeRex;
using IxbeRex.AppMutex;
using IxbeRex.ProcessUtil;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Restart
{
    /// <summary>
    /// Responsible to handle the scenarios related to the crash,
    /// restarting with errors or otherwise scenarios.
    /// </summary>
    public class AppRestartManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AppRestartManager));

        internal static string RESTART_SENTINEL_FILE_NAME = "restart-sentinel";
        internal static string CRASH_EXCEPTION_FILE_NAME = "crash.txt";

        private readonly string restartSentinelFilePath;
        private readonly string crashExceptionFilePath;
        private readonly TimeSpan restartSentinelTTL;
        private readonly IAppMutexProvider mutexProvider;
        private readonly IProcessValidator processValidator;
        private readonly ITimeProvider timeProvider;
        private readonly bool restartApp;
        private readonly string exePath;
        private readonly string[] args;
        private readonly Action<string, string> processStarter;
        private readonly Func<object, string> kextVersionProviderOnFuseMountFailure;

        public AppRestartManager(
            IAppMutexProvider mutexProvider,
            IProcessValidator processValidator,
            string appDataPath,
            TimeSpan restartSentinelTTL,
            bool restartApp,
            string exePath,
            string[] args,
            Func<object, string> kextVersionProviderOnFuseMountFailure = null)
            : this(mutexProvider,
                processValidator,
                DefaultTimeProvider.INSTANCE,
                appDataPath,
                restartSentinelTTL,
                restartApp,
                exePath,
                args,
                StartProcessWithLogging,
                kextVersionProviderOnFuseMountFailure)
        {
        }

        internal AppRestartManager(
            IAppMutexProvider mutexProvider,
            IProcessValidator processValidator,
            ITimeProvider timeProvider,
            string appDataPath,
            TimeSpan restartSentinelTTL,
            bool restartApp,
            string exePath,
            string[] args,
            Action<string, string> processStarter,
            Func<object, string> kextVersionProviderOnFuseMountFailure)
        {
            this.mutexProvider = mutexProvider;
            this.processValidator = processValidator;
            this.timeProvider = timeProvider;
            this.restartSentinelFilePath = Path.Combine(appDataPath, RESTART_SENTINEL_FILE_NAME);
            this.crashExceptionFilePath = Path.Combine(appDataPath, CRASH_EXCEPTION_FILE_NAME);
            this.restartSentinelTTL = restartSentinelTTL;
            this.restartApp = restartApp;
            this.exePath = exePath;
            this.args = args ?? new string[0];
            this.processStarter = processStarter;
            this.kextVersionProviderOnFuseMountFailure = kextVersionProviderOnFuseMountFailure;
        }

        /// <summary>
        /// Tries to take the app mutex while blocking until it gets the mutex or the timeout is reached.
        /// <br />
        /// If it is detected that it is a restarting process, it will separate two steps of taking mutex.
        /// Firstly, it waits until this instance becomes the last process. Secondly, it tries to get the app mutex.
        /// </summary>
        /// <param name="timeout">the timeout when waiting to get the lock</param>
        /// <returns>true when it gets the mutex, false otherwise</returns>
        public bool TakeAppMutex(TimeSpan timeout)
        {
            bool isRestartSentinelPresent = IsRestartSentinelPresent();
            // If this instance is restarting from the last instance automatically, we should wait until this
            // very instance is the last instance running. This done not to compete the mutex with the old process that
            // is still running of this process' predecessor.
            if (restartApp && isRestartSentinelPresent)
            {
                SpinWait.SpinUntil(() => Functions.RunSafely(() =>
                {
                    var onlyCurrentAppInstanceIsRunning = processValidator.OnlyThisProcessInstanceIsRunning();
                    if (!onlyCurrentAppInstanceIsRunning)
                    {
                        Thread.Sleep(100);
                    }
                    return onlyCurrentAppInstanceIsRunning;
                }, true).ValueOrDefault(false), timeout);
            }

            // Try to get the mutex
            var whenTakingTheMutex = mutexProvider.TakeAppMutex();

            // schedule the removal of the restart sentinel file
            if (isRestartSentinelPresent)
            {
                ScheduleRestartSentinelRemoval(restartSentinelTTL);
            }

            return whenTakingTheMutex;
        }

        /// <summary>
        /// Releases the app mutex (the global one) whenever this cleanup message happens.
        /// </summary>
        /// <param name="message">just for logging</param>
        public void ReleaseAppMutex(string message)
        {
            mutexProvider.ReleaseAppMutex(message);
        }

        /// <summary>
        /// Restarts the app only if a restart sentinel doesn't exist. This prevents
        /// the app from restarting for many restarts in a short period of time.
        /// </summary>
        /// <param name="restartReason">the reason for restarting</param>
        public void RestartApplicationIfNeeded(RestartReason restartReason)
        {
            if (restartReason == RestartReason.Crashed || restartReason == RestartReason.JournalCrashed)
            {
                if (IsRestartSentinelPresent())
                {
                    LOG.Info($"Not restarting after crash because found restart sentinel");
                     return;
                }
            }

            LOG.Info($"Restarting DranoRel because {restartReason.Description()}");
            var updatedArgs = new System.Collections.Generic.List<string>(args);
            // if we crash, add the clean cache flag that causes a cache wipe
            if ((RestartReason.Crashed == restartReason || RestartReason.ToCleanCache == restartReason) && !updatedArgs.Contains("--cleanCache"))
            {
                updatedArgs.Add("--cleanCache");
            }
            // if we require to deregister add the flag so we avoid failure if user session is expired.
            if (RestartReason.ToDeregister == restartReason && !updatedArgs.Contains("--loggedOut"))
            {
                updatedArgs.Add("--loggedOut");
            }
            if (RestartReason.ToMountWithoutRetryAndErrorPromptEnabled == restartReason)
            {
                if (!updatedArgs.Contains("--enableMountErrorPrompt"))
                {
                    updatedArgs.Add("--enableMountErrorPrompt");
                }
                if (!updatedArgs.Contains("--maxRetryOnMountError"))
                {
                    updatedArgs.Add("--maxRetryOnMountError");
                    updatedArgs.Add("0");
                }
            }
            if (!updatedArgs.Contains("--restartApp"))
            {
                updatedArgs.Add("--restartApp");
                updatedArgs.Add("true");
            }

            CreateRestartSentinel(restartReason);

            // this is necessary to handle paths with spaces
            var quotedArgs = updatedArgs.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a).ToList();
            processStarter.Invoke(exePath, string.Join(" ", quotedArgs));
        }

        /// <summary>
        /// Stores the received exception to a fail message file that later will be read
        /// by the new instance when it is restarting with errors.
        /// </summary>
        /// <param name="failure">the failure (usually an exception) that happened before this instance crashed.</param>
        public void StoreCrashFailureMsg(object failure)
        {
            var crashFailureMsg = GetCrashFailureMsg(failure);
            Functions.RunSafely(() => System.IO.File.WriteAllText(crashExceptionFilePath, crashFailureMsg),
                Optional.of<string>("Creating Crash Exception Msg File"), true
            );
        }

        internal string GetCrashFailureMsg(object failure)
        {
            string failureMsg = failure == null
                ? "Unknown - No exception provided"
                : $"{failure.GetType()}" + " - " + $"{failure}";

            string time = "locTime='" + timeProvider.Now.ToString("o") + "'";
            time = "utcTime='" + timeProvider.UtcNow.ToString("o") + "'" + Environment.NewLine + time;
            time = string.Format("version='{0}-{1}'{2}{3}", Constants.VERSION, Constants.BUILD_TYPE.Description(), Environment.NewLine, time);
            if(kextVersionProviderOnFuseMountFailure != null) {
                string kextVersion = Functions.RunSafely<string>(() => kextVersionProviderOnFuseMountFailure.Invoke(failure), true).ValueOrDefault("Unknown");
                time = "Kext Version=" + kextVersion + Environment.NewLine + time;
            }

            return time + Environment.NewLine + failureMsg;
        }

        /// <summary>
        /// Indicates whether this process instance is starting after a crash. If so, returns the crash
        /// failure message stored (using StoreCrashFailureMsg method).
        /// </summary>
        /// <param name="crashFailureMsg">exception description from the last process</param>
        /// <returns>true if starting after crash</returns>
        public bool StartingAfterACrash(out string crashFailureMsg)
        {
            var crashFailureMsgOptional = Files.ReadFile(crashExceptionFilePath);
            if(crashFailureMsgOptional.HasValue)
            {
                crashFailureMsg = crashFailureMsgOptional.Value;
                return true;
            }

            crashFailureMsg = null;
            return false;
        }

        /// <summary>
        /// Indicates whether this process instance is starting after a crash while processing the journal.
        /// </summary>
        /// <returns>true if starting after a journal processing crash</returns>
        public bool StartingAfterAJournalProcessingCrash()
        {
            if (!StartingAfterACrash(out var crashFailureMsg))
            {
                return false;
            }

            var restartSentinelValue = Files.ReadFile(restartSentinelFilePath);
            return restartSentinelValue.IfPresent(msg => RestartReason.JournalCrashed.ToString().Equals(msg)).ValueOrDefault();
        }

        /// <summary>
        /// Removes the crash failure msg store at the file. Should be called on a starting process after a crash when
        /// it is cleaning the internal eviction queue.
        /// </summary>
        public void DeleteCrashFailureMsg()
        {
            Functions.RunSafely(() => System.IO.File.Delete(crashExceptionFilePath),
                Optional.of<string>("Deleting Crash Exception Msg File"), true
            );
        }

        internal void CreateRestartSentinel(RestartReason restartReason)
        {
            Files.SafeWriteTextToFile(restartSentinelFilePath, restartReason.ToString());
        }

        internal bool IsRestartSentinelPresent()
        {
            return Functions.RunSafely(() =>
            {
                return System.IO.File.Exists(restartSentinelFilePath);
            }, true).ValueOrDefault(false);
        }

        internal Task ScheduleRestartSentinelRemoval(TimeSpan delay)
        {
            // This task is not going to be waited for the sake of responsiveness. It will be shortly and even
            // if it is interrupted when exiting the process, is fine. We don't risk data losses.
            return Task.Run(() =>
            {
                LOG.Info($"Sleeping to remove the restart sentinel delay='{delay}'");
                Thread.Sleep(delay);
                LOG.Info("Removing the restart sentinel...");
                Files.TryDeleteFile(restartSentinelFilePath);
            });
        }

        private static void StartProcessWithLogging(string fileName, string arguments)
        {
            LOG.Info($"Starting process: path='{fileName}'");
            LOG.Info($"Starting process: args='{arguments}'");
            try
            {
                Process.Start(fileName, arguments);
            }
            catch (Exception exception)
            {
                LOG.Error($"Starting process: failed", exception);
                throw;
            }
        }
    }
}
