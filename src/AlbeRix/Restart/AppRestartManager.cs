/*
 * Guards single-instance startup with a Mutex named after the process, and relaunches the app
 * after an unexpected exception. Before a restart it writes a sentinel file holding the current
 * process id, then starts the executable with "--restartApp true". A started instance with
 * restartApp set that sees the sentinel waits up to a timeout for other same-named processes in
 * its session to exit before trying the mutex. Whenever the sentinel exists, it schedules the
 * sentinel's deletion after a TTL. While the sentinel exists, RestartApplicationIfNeeded does not
 * restart again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenvaLia.Util;
using IxbeRex.Exceptions;
using IxbeRex.Util;
using log4net;

namespace AlbeRix.Restart {
    class AppRestartManager {

        private static readonly ILog LOG = LogManager.GetLogger(typeof(AppRestartManager));
        internal static readonly string RESTART_SENTINEL_FILE_NAME = "restart-sentinel";

        private readonly string restartSentinelFilePath;
        private readonly TimeSpan restartSentinelTTL;
        private readonly Process process;
        private readonly bool restartApp;
        private readonly string exePath;
        private readonly string[] args;
        private readonly Mutex mutex;

        public AppRestartManager(string appDataPath, TimeSpan restartSentinelTTL,
                    Process process, bool restartApp, string exePath, string[] args) {
            this.restartSentinelFilePath = Path.Combine(appDataPath, RESTART_SENTINEL_FILE_NAME);
            this.restartSentinelTTL = restartSentinelTTL;
            this.process = process;
            this.restartApp = restartApp;
            this.exePath = exePath;
            this.args = args;
            // Not initially owned. The name is shared by every process with this process name, and
            // ownership is taken later in TakeAppMutex.
            this.mutex = new Mutex(false, process.ProcessName);
        }

        /// <summary>
        /// Returns true when the mutex is owned after a non-blocking attempt. The wait for other
        /// instances only happens when restartApp is set and the sentinel exists.
        /// </summary>
        public bool TakeAppMutex(TimeSpan timeout) {
            bool restartSentinelExists = IsRestartSentinelPresent();

            if (restartApp) {
                // If the sentinel exists, that means we're waiting for old instances to die and release the mutex.
                if (restartSentinelExists) {
                    // SpinUntil re-evaluates the check until it returns true or the timeout
                    // passes. Each failing check sleeps 100 ms, and an exception inside it counts
                    // as false. After the timeout, execution continues to the mutex attempt
                    // anyway.
                    SpinWait.SpinUntil(new Func<bool>(() =>
                        {
                            return Functions.RunSafely(() =>
                            {
                                bool result = OnlyThisProcessInstanceIsRunning();
                                if (!result) {
                                    Thread.Sleep(100);
                                }
                                return result;
                            }).ValueOrDefault(false);
                        }), timeout);
                }
            }

            bool result2;
            try {
                // A zero timeout never blocks, and returns false if another instance holds the
                // mutex.
                result2 = this.mutex.WaitOne(TimeSpan.Zero);
            }
            catch (AbandonedMutexException e) {
                LOG.Info($"Acquired abandoned mutex", e);
                result2 = true;
            }

            // We need to know whether the MUTEX is acquired due to a restart intentionally.
            // This can cause unnecessary metrics alarms and false reporting.
            if (restartSentinelExists) {
                // The returned task is not awaited, so deletion happens in the background after
                // the TTL.
                ScheduleRestartSentinelRemoval(this.restartSentinelTTL);
            }

            return result2;
        }

        /// <summary>
        /// Mutex ownership is per thread and ReleaseMutex throws on a thread that does not own it.
        /// When a WPF Application exists, the release is therefore run on its dispatcher thread.
        /// </summary>
        public void ReleaseAppMutex(String message) {
            if (Application.Current != null) {
                Application.Current.Dispatcher.Invoke(() => { ReleaseMutexInternal(message); });
            } else {
                ReleaseMutexInternal(message);
            }
        }

        private void ReleaseMutexInternal(String message) {
            LOG.Info($"Releasing MUTEX, message='{message}'");
            try {
                this.mutex.ReleaseMutex();
            }
            catch (Exception e) {
                LOG.Info($"Unable to release mutex", e);
            }
        }

        /// <summary>
        /// Returns empty for null, for DoNotRestartAppException, or while a sentinel exists.
        /// Otherwise the arguments are joined with spaces and the restart flag is appended unless
        /// present. Example: {"--foo","x"} becomes "--foo x --restartApp true", and null args
        /// become " --restartApp true". The sentinel is written before the new process starts.
        /// </summary>
        public Optional<Process> RestartApplicationIfNeeded(Exception e) {
            if (e == null || e is DoNotRestartAppException || IsRestartSentinelPresent()) {
                return Optional.empty<Process>();
            } else {
                LOG.Info("Restarting DranoRel after an unexpected failure...");
                string s = args == null ? "" : String.Join(" ", args);
                int idx = args == null ? -1 : Array.FindIndex(args, s1 => s1.Equals("--restartApp"));
                if (idx == -1) {
                    s += $" --restartApp true";
                }

                CreateRestartSentinel();
                return Optional.of(Process.Start(exePath, s));
            }
        }

        internal void CreateRestartSentinel() {
            // The sentinel's content is the current process id.
            Files.SafeWriteTextToFile(this.restartSentinelFilePath, this.process.Id.ToString());
        }

        internal bool IsRestartSentinelPresent() {
            // An error while checking is treated as no sentinel.
            return Functions.RunSafely(() => System.IO.File.Exists(this.restartSentinelFilePath))
                .ValueOrDefault(false);
        }

        internal Task ScheduleRestartSentinelRemoval(TimeSpan delay) {
            return Task.Run(() => {
                LOG.Info($"Sleeping to remove the restart sentinel delay='{delay}'");
                Thread.Sleep(delay);
                LOG.Info($"Removing the restart sentinel...");
                Files.TryDeleteFile(restartSentinelFilePath);
            });
        }

        /// <summary>
        /// Counts processes in the same session with the same name. Example: an old instance still
        /// running gives two matches, so the result is false until it exits.
        /// </summary>
        internal bool OnlyThisProcessInstanceIsRunning() {
            int sessionId = this.process.SessionId;
            String name = this.process.ProcessName;
            int processId = this.process.Id;
            Process[] all = Process.GetProcesses();
            var p = all.Where(p1 => p1.SessionId == sessionId && p1.ProcessName == name).ToArray();
            return p.Length == 1 && p[0].Id == processId;
        }
    }
}
