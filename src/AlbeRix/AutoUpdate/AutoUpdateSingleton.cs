/*
 * Creates one object per process that checks an appcast for a newer version, downloads and
 * validates its installer, and hands it to the service through sentinel files. A successful
 * CheckForUpdate stores DownloadUrl, UpdateVersion and DsaSignature, and DownloadUpdate and
 * InstallUpdate read them, so the three steps must run in that order. A static timer stays idle
 * until CheckForUpdateAsync starts it. From then on it repeats the check on a thread-pool thread
 * and raises UpdateAvailable. The metrics helpers accept a null reporter or report and swallow
 * their own errors, so metrics never change the result of an update step.
 */
using AlbeRix.AutoUpdate;
using IxbeRex;
using IxbeRex.AutoUpdate;
using IxbeRex.AutoUpdate.InstallerValidation;
using IxbeRex.Metrics;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using WinClientCommon;
using System.Linq;

namespace AlbeRix.AutoUpdate
{
    /// <summary>
    /// Raised from the timer job, on a thread-pool thread, each time a periodic check finds a newer
    /// version.
    /// </summary>
    public delegate void UpdateAvailableEventHandler(object sender, EventArgs e);
    /// <summary>
    /// Raised synchronously by CheckForUpdateAsyncCancel, after the timer has been stopped.
    /// </summary>
    public delegate void UpdateCanceledEventHandler(object sender, EventArgs e);

    public sealed class AutoUpdateSingleton
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AutoUpdateSingleton));

        /// <summary>
        /// Volatile so that the unlocked first read in Instance sees the reference published inside
        /// the locked block.
        /// </summary>
        private static volatile AutoUpdateSingleton instance = null;
        private static object theLock = new object();
        /// <summary>
        /// Only the timer job takes this lock, and it uses TryEnter, so a tick that arrives during
        /// a running check is skipped rather than queued. Direct calls to CheckForUpdate do not
        /// take it.
        /// </summary>
        private static object checkForUpdateLock = new object();

        /// <summary>
        /// Created with infinite due time and period, so it never fires until CheckForUpdateAsync
        /// sets a schedule.
        /// </summary>
        private static System.Threading.Timer CheckForUpdatesTimer;

        /// <summary>
        /// Empty until a CheckForUpdate finds a newer version; DownloadUpdate reads it.
        /// </summary>
        private string DownloadUrl = "";
        /// <summary>
        /// Copied from the appcast result with DownloadUrl, then passed to DsaSignatureValidator
        /// after the download.
        /// </summary>
        private string DsaSignature = "";

        private AutoUpdateSingleton()
        {

        }

        ~AutoUpdateSingleton()
        {
            if (CheckForUpdatesTimer != null)
            {
                CheckForUpdatesTimer.Dispose();
            }
        }

        /// <summary>
        /// Read only when CheckForUpdateAsync is called, so changing it afterwards has no effect
        /// until that method is called again.
        /// </summary>
        public TimeSpan CheckInterval { get; set; }
        /// <summary>
        /// Set in the finally block, so it records failed checks as well as successful ones, in
        /// local time.
        /// </summary>
        public DateTime TimeOfLastUpdateCheck { get; set; }
        public string CurrentStage { get; set; }

        // The URL location of the appcast XML file.
        public Uri UpdateLocation { get; set; }
        /// <summary>
        /// May be null, in which case CreateMetricsReport returns null and every metric call does
        /// nothing.
        /// </summary>
        public IMetricsReporter MetricsReporterInstance { get; set; }


        /// <summary>
        /// The operators short-circuit: if the check finds nothing, nothing is downloaded, and if
        /// the download fails, no install is attempted. For example, check true, download false
        /// returns false.
        /// </summary>
        public bool DownloadAndInstallUpdateIfAvailable()
        {
            return CheckForUpdate() && DownloadUpdate() && InstallUpdate();
        }

        /// <summary>
        /// Used as the folder name under INSTALL_DATA_PATH, so it must be set by a successful
        /// CheckForUpdate before GetUpdateDir can build a path.
        /// </summary>
        public string UpdateVersion { get; set; }

        // Auto Update params used for integration testing
        public string ClientId { get; set; }
        /// <summary>
        /// Copied into AutoUpdateParams on every check; Organization goes into OrganizationIdHash.
        /// </summary>
        public string Organization { get; set; }
        public string Region { get; set; }
        public string UserId { get; set; }

        /// <summary>
        /// Passed through to AutoUpdateParams on each check; the shown code does not act on it
        /// otherwise.
        /// </summary>
        public bool BlockAutoUpdate { get; set; }

        /// <summary>
        /// Double-checked locking: the first caller creates the object, sets the default interval
        /// and builds the idle timer, and later callers get the same object without locking.
        /// </summary>
        public static AutoUpdateSingleton Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (theLock)
                    {
                        if (instance == null)
                        {
                            instance = new AutoUpdateSingleton();

                            // A default only; callers may overwrite it before starting the timer.
                            instance.CheckInterval = WinClientConstants.AUTOUPDATE_APPCAST_CHECK_INTERVAL;

                            // Initialize the timer
                            CheckForUpdatesTimer = new System.Threading.Timer((state) => instance.CheckForUpdateAsyncTimerJob(state),
                                                                                null,
                                                                                System.Threading.Timeout.InfiniteTimeSpan,
                                                                                System.Threading.Timeout.InfiniteTimeSpan);
                        }
                    }
                }

                return instance;
            }
        }

        public event UpdateAvailableEventHandler UpdateAvailable;
        public event UpdateCanceledEventHandler UpdateCancelled;

        /// <summary>
        /// With no subscribers nothing happens. Handlers run on whatever thread calls this, which
        /// here is the timer's thread-pool thread.
        /// </summary>
        private void OnUpdateAvailable(EventArgs e)
        {
            if (UpdateAvailable != null)
            {
                UpdateAvailable(this, e);
            }
        }

        private void OnUpdateCanceled(EventArgs e)
        {
            if (UpdateCancelled != null)
            {
                UpdateCancelled(this, e);
            }
        }

        /// <summary>
        /// CheckForUpdate already catches its own errors, so this catch mainly sees exceptions from
        /// UpdateAvailable handlers. It records them and rethrows.
        /// </summary>
        private void CheckForUpdateAsyncTimerJob(Object stateInfo)
        {
            // TryEnter with no timeout returns false at once if another tick holds the lock.
            // Monitor.Exit in finally is reached only after a successful enter.
            if (Monitor.TryEnter(checkForUpdateLock))
            {
                var report = CreateMetricsReport("CheckForUpdateAsyncTimerJob");
                Stopwatch sinceStart = Stopwatch.StartNew();
                try
                {
                    if (this.CheckForUpdate())
                    {
                        // Notify the caller that we've found a new update.  At that point they can decide
                        // what to do with that information.  Typically they will call DownloadUpdateAsync
                        // to begin downloading the update.
                        EventArgs e = new EventArgs();
                        OnUpdateAvailable(e);
                    }
                    AddSuccessMetric(report, "local", 1);
                }
                catch (Exception e)
                {
                    AddSuccessMetric(report, "local", 0);
                    AddExceptionMetric(report, "local", e);
                    throw;
                }
                finally
                {
                    AddDurationMetric(report, "local", sinceStart);
                    Monitor.Exit(checkForUpdateLock);
                }
            }
        }

        /// <summary>
        /// Builds fresh parameters from the current properties and asks AutoUpdateManager to parse
        /// the appcast. It returns false instead of throwing on any error, including a null
        /// UpdateLocation.
        /// </summary>
        public bool CheckForUpdate()
        {
            bool hasNewDownload = false;
            AutoUpdateParams updateParams;

            var report = CreateMetricsReport("CheckForUpdate");
            Stopwatch sinceStart = Stopwatch.StartNew();

            try
            {
                LOG.Info("AutoUpdate: checking for updates from update location: " + UpdateLocation.ToString());

                updateParams = new AutoUpdateParams(WinClientConstants.SYSTEM_TYPE);
                updateParams.ClientId = ClientId;
                updateParams.UserId = UserId;
                updateParams.OrganizationIdHash = Organization;
                updateParams.Region = Region;
                updateParams.BlockAutoUpdate = BlockAutoUpdate;

                hasNewDownload = false;
                MetricsUtils.Instrument(report, "parseAppcast", () =>
                {
                    AutoUpdateResult result;
                    // The three fields are overwritten only when a newer version is found, so a
                    // later check that finds nothing leaves an earlier result in place.
                    hasNewDownload = AutoUpdateManager.ParseAppcast(UpdateLocation, updateParams, out result);
                    if (hasNewDownload)
                    {
                        LOG.Info("AutoUpdate: new version detected when checking for update.");
                        DownloadUrl = result.DownloadUrl;
                        UpdateVersion = result.UpdateVersion;
                        DsaSignature = result.DsaSignature;
                    }
                });

                AddSuccessMetric(report, "local", 1);
                return hasNewDownload;
            }
            catch (Exception e)
            {
                LOG.Error("AutoUpdate: exception thrown while checking for updates " + e.ToString());
                AddSuccessMetric(report, "local", 0);
                AddExceptionMetric(report, "local", e);
                return false;
            }
            finally
            {
                // Runs on both the success and the error path.
                TimeOfLastUpdateCheck = DateTime.Now;
                AddDurationMetric(report, "local", sinceStart);
            }
        }

        /// <summary>
        /// Due time and period are both CheckInterval, so no check happens at once. With 3600
        /// seconds, the first check runs an hour after the call and then hourly; a repeated call
        /// restarts that schedule.
        /// </summary>
        public void CheckForUpdateAsync()
        {
            CheckForUpdatesTimer.Change(CheckInterval, CheckInterval);
        }

        /// <summary>
        /// Stops future ticks only; a check already running finishes. UpdateCancelled is raised
        /// even if the timer was never started.
        /// </summary>
        public void CheckForUpdateAsyncCancel()
        {
            CheckForUpdatesTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            // Notify the caller that update checking has been canceled.
            EventArgs e = new EventArgs();
            OnUpdateCanceled(e);
        }

        /// <summary>
        /// One folder per version, for example version 2.1.0 gives INSTALL_DATA_PATH\2.1.0, so one
        /// version's sentinel files never affect another's.
        /// </summary>
        private string GetUpdateDir()
        {
            return Path.Combine(WinClientConstants.INSTALL_DATA_PATH, UpdateVersion);
        }

        /// <summary>
        /// Steps: skip if the downloaded sentinel exists, otherwise download, validate the
        /// signature, then write the sentinel. Any exception returns false and leaves no sentinel,
        /// so the next call downloads again.
        /// </summary>
        public bool DownloadUpdate()
        {
            string UpdateFileDest;

            var report = CreateMetricsReport("DownloadUpdate");
            Stopwatch sinceStart = Stopwatch.StartNew();

            try
            {
                string updateDir = GetUpdateDir();
                UpdateFileDest = Path.Combine(updateDir, "installer.msi");
                string downloadedSentinelFile = Path.Combine(updateDir, WinClientConstants.AUTOUPDATE_INSTALLER_DOWNLOADED_SENTINEL);

                // Don't download update again if the downloaded file sentinel is already on the device
                if (File.Exists(downloadedSentinelFile))
                {
                    LOG.Info($"AutoUpdate: Not downloading update again as downloaded file sentinel already exists locally for {UpdateFileDest}");
                    // The existing installer is not validated again here; the sentinel is only
                    // ever written after validation has passed.
                    return true;
                }

                MetricsUtils.Instrument(report, "download", () =>
                {
                        AutoUpdateManager.DownloadUpdate(DownloadUrl, UpdateVersion, UpdateFileDest);
                });
                // A tampered or incomplete installer is refused: no sentinel is written for it
                new DsaSignatureValidator(DsaSignature).Validate(UpdateFileDest);
                // Written last, so its presence means the download and the validation both
                // completed. Only its existence is checked; its text is just its own file name.
                using (StreamWriter outputFile = new StreamWriter(downloadedSentinelFile, false, Encoding.UTF8))
                {
                    outputFile.WriteLine(Path.GetFileName(downloadedSentinelFile));
                }

                AddSuccessMetric(report, "local", 1);
                return true;
            }
            catch (Exception e)
            {
                LOG.Error("AutoUpdate: exception thrown while trying to download update", e);
                AddSuccessMetric(report, "local", 0);
                AddExceptionMetric(report, "local", e);
            }
            finally
            {
                AddDurationMetric(report, "local", sinceStart);
            }

            // Reached only through the catch block.
            return false;
        }

        /// <summary>
        /// Returns false only when the doinstall sentinel cannot be written. Otherwise the process
        /// ends through ExitApp or Kill. GetUpdateDir runs outside the try, so a failure to build
        /// the path reaches the caller.
        /// </summary>
        public bool InstallUpdate()
        {
            string updateDir = GetUpdateDir();
            string installer = Path.Combine(updateDir, "installer.msi");

            // Write the doinstall sentinel file to indicate that the service should begin updating. This is because the current executing code
            // is not in the main service exe process, so it cannot safely update the main service exe.
            string doInstallSentinelFilePath = Path.Combine(updateDir, WinClientConstants.AUTOUPDATE_INSTALLER_DOINSTALL_SENTINEL);
            var report = CreateMetricsReport("UpdateFileDoInstallSentinel");
            Stopwatch sinceStart = Stopwatch.StartNew();
            try
            {
                // Overwrites any earlier doinstall sentinel for the same version.
                using (StreamWriter outputFile = new StreamWriter(doInstallSentinelFilePath, false, Encoding.UTF8))
                {
                    outputFile.WriteLine(Path.GetFileName(doInstallSentinelFilePath));
                }
                AddSuccessMetric(report, "local", 1);
            }
            catch (Exception ex)
            {
                LOG.Error("AutoUpdate: unable to write doinstall file sentinel for service to check, exception thrown", ex);
                AddSuccessMetric(report, "local", 0);
                AddExceptionMetric(report, "local", ex);
                return false;
            }
            finally
            {
                // Metrics are flushed on both the success and the error path, before the process
                // may end.
                AddDurationMetric(report, "local", sinceStart);
                // Since ExitApp won't return, we need to report metrics before we call ExitApp
                ReportMetrics();
            }

            // Begin shutdown process - but of this current process (client). The service will update itself (the main service process).
            report = CreateMetricsReport("ExitAppFromAutoUpdateFailed");
            // The report's name describes only the failure path; nothing is added to it when
            // ExitApp succeeds.
            sinceStart = Stopwatch.StartNew();
            try
            {
                WorkDriveClient.ExitApp();
                return true;
            }
            catch (Exception ex)
            {
                AddSuccessMetric(report, "local", 0);
                AddExceptionMetric(report, "local", ex);
                AddDurationMetric(report, "local", sinceStart);
                // Flushed before Kill, because Kill ends the process without running any later
                // code.
                ReportMetrics();
                LOG.Error("Unable to gracefully shutdown, it's likely the client is not mounted or have already initiated shutdown. Attempting to kill the process.", ex);
                Process.GetCurrentProcess().Kill();
                return true;
            }
        }

        /// <summary>
        /// Returns null when there is no reporter or when creating the report throws, and every
        /// helper below accepts null.
        /// </summary>
        private MetricsReport CreateMetricsReport(string reportName)
        {
            MetricsReport report = null;
            try
            {
                if (MetricsReporterInstance != null)
                {
                    report = MetricsReporterInstance.CreateReport(reportName);
                }
                else
                {
                    LOG.Info(string.Format("Skipping creation of MetricsReport with report name: {0} since MetricsReporterInstance is null", reportName));
                }
            }
            catch (Exception ex)
            {
                LOG.Error(String.Format("Error occurred while creating MetricsReport instance with reportName : {0}", reportName), ex);
                return null;
            }
            return report;
        }

        /// <summary>
        /// The key is prefix plus ".success"; for example "local.success" gets 1 on success and 0
        /// on failure.
        /// </summary>
        private void AddSuccessMetric(MetricsReport metricsReport, string prefix, double count)
        {
            try
            {
                if (metricsReport != null) metricsReport.AddCount(prefix + ".success", count);
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while adding success metric", ex);
                return;
            }
        }
        /// <summary>
        /// Records the time elapsed since the caller started the stopwatch, under the prefix alone,
        /// for example "local".
        /// </summary>
        private void AddDurationMetric(MetricsReport metricsReport, string prefix, Stopwatch sinceStart)
        {
            try
            {
                if (metricsReport != null) metricsReport.AddDuration(prefix, sinceStart.Elapsed);
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while adding duration metric", ex);
                return;
            }
        }
        /// <summary>
        /// Type.ToString gives the full type name, so an IOException counts 1 under
        /// "local.System.IO.IOException".
        /// </summary>
        private void AddExceptionMetric(MetricsReport metricsReport, string prefix, Exception ex)
        {
            try
            {
                if (metricsReport != null) metricsReport.AddCount(prefix + "." + ex.GetType(), 1);
            }
            catch (Exception err)
            {
                LOG.Error("Error occurred while adding exception metric", err);
                return;
            }
        }
        /// <summary>
        /// Calls Report on the shared reporter; a null reporter or a failure is only logged.
        /// </summary>
        private void ReportMetrics()
        {
            try
            {
                if (MetricsReporterInstance != null) MetricsReporterInstance.Report();
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while reporting metrics", ex);
                return;
            }
        }
    }
}
