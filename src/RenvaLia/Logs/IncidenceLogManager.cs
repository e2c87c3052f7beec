/*
 * Records failures to a separate incidence logger and triggers upload of those logs. LogIncidence
 * writes environment and user details through the info logger, then the failure with its
 * WinErrorCode and optional kext version through the error logger, with the failure text passed
 * through Sanitize, and finally overwrites a one-line type summary file. Sanitize works line by
 * line, replacing the user home with a marker and cutting each line at the earliest My Documents
 * or Shared with me path. UploadIncidenceLogs forces the incidence appender to roll, calls the
 * orchestrator under a dedupe lock, and records skipped, upload and executed metrics.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.WorkDocs.Util;
using IxbeRex;
using IxbeRex.Exceptions;
using IxbeRex.Logs;
using IxbeRex.Metrics;
using IxbeRex.SystemProperties;
using IxbeRex.Util;
using log4net;
using log4net.Appender;

namespace RenvaLia.Logs
{
    /// <summary>
    /// Manages incidence log creation and log uploads.
    /// </summary>
    public class IncidenceLogManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(IncidenceLogManager));
        /// <summary>
        /// Logger with a PIIFree suffix; the public constructor routes InfoLogger and ErrorLogger
        /// to it, and UploadIncidenceLogs searches its repository for the appender to roll.
        /// </summary>
        private static readonly ILog INCIDENCE_LOG = LogManager.GetLogger(typeof(IncidenceLogManager).FullName + "PIIFree");
        internal static String INCIDENCE_LOG_SUMMARY_FILE_NAME = "IncidenceLogSummary.txt";

        /// <summary>
        /// Logged in place of the failure text when Sanitize throws, so text that failed sanitation
        /// is not passed on.
        /// </summary>
        internal const String SANITIZE_FAIL_STR = "omitted because sanitation failed";

        internal const String PATH_MARKER = "{path-marker}";
        internal const String USER_HOME_MARKER = "{user-home-marker}";
        private const String INCIDENCE_LOG_TYPE_CONTENT = "Sanitized incidence logs";

        internal const String METRICS_SKIPPED_PREFIX = "UploadIncidenceLogs.Skipped";
        internal const String METRICS_UPLOAD_PREFIX = "UploadIncidenceLogs.Upload";
        internal const String METRICS_EXECUTED_PREFIX = "UploadIncidenceLogs.Executed";

        /// <summary>
        /// Shared by every UploadIncidenceLogs call on this instance and passed to
        /// Functions.Dedupe.
        /// </summary>
        private readonly object uploadLogsLock = new object();

        /// <summary>
        /// Gets or sets the logs upload orchestrator. Use this for modifying
        /// the upload behaviour. Set it to none to prevent uploads.
        /// </summary>
        public Optional<ILogsUploadOrchestrator> LogsUploadOrchestrator { get; set; }

        /// <summary>
        /// Gets or sets the user info.
        /// </summary>
        public Optional<IxbeRex.User.UserInfo> UserInfo { get; set; }

        private readonly SystemType systemType;
        private readonly string osVersion;
        private readonly string dotNetVersion;
        private readonly StorageProviderType storageProviderType;
        private readonly string incidenceLogSummaryPath;
        /// <summary>
        /// Targets for the header and failure lines; the public constructor passes
        /// INCIDENCE_LOG.Info and INCIDENCE_LOG.Error.
        /// </summary>
        private readonly System.Action<object> InfoLogger;
        private readonly System.Action<object> ErrorLogger;
        /// <summary>
        /// May be null, as with the public constructor, in which case no Kext Version line is
        /// written.
        /// </summary>
        private readonly System.Func<object, string> kextVersionProviderOnFuseMountFailure;

        public IncidenceLogManager(SystemType systemType, string osVersion, string dotNetVersion,
            StorageProviderType storageProviderType)
            : this(systemType, osVersion, dotNetVersion, storageProviderType,
                Path.Combine(Constants.LOGS_PATH, INCIDENCE_LOG_SUMMARY_FILE_NAME), INCIDENCE_LOG.Info, INCIDENCE_LOG.Error, null)
        {
        }

        /// <summary>
        /// Lets every output be redirected: the summary path, both loggers and the kext version
        /// provider are all supplied by the caller.
        /// </summary>
        internal IncidenceLogManager(
            SystemType systemType,
            string osVersion,
            string dotNetVersion,
            StorageProviderType storageProviderType,
            string incidenceLogSummaryPath,
            System.Action<object> infoLogger,
            System.Action<object> errorLogger,
            System.Func<object, string> kextVersionProviderOnFuseMountFailure)
        {
            this.systemType = systemType;
            this.osVersion = osVersion;
            this.dotNetVersion = dotNetVersion;
            this.storageProviderType = storageProviderType;
            this.incidenceLogSummaryPath = incidenceLogSummaryPath;
            // Both optionals start empty, so uploads are skipped and no user lines are logged
            // until the properties are set.
            this.LogsUploadOrchestrator = Optional.Empty<ILogsUploadOrchestrator>();
            this.UserInfo = Optional.Empty<IxbeRex.User.UserInfo>();
            this.InfoLogger = infoLogger;
            this.ErrorLogger = errorLogger;
            this.kextVersionProviderOnFuseMountFailure = kextVersionProviderOnFuseMountFailure;
        }

        /// <summary>
        /// Logs an incidence.
        /// </summary>
        public void LogIncidence(object failure)
        {
            // A null failure writes nothing, not even the environment header.
            if (failure == null)
            {
                LOG.Info("No failure was provided, skipping ...");
                return;
            }

            // Only WorkDocs is handled; for any other provider nothing is written to the incidence
            // logs or the summary file.
            if (StorageProviderType.WorkDocs != this.storageProviderType)
            {
                LOG.Info($"Sanitation is not supported for storageProviderType='{this.storageProviderType}'");
                return;
            }

            this.InfoLogger($"Version: '{Constants.VERSION}'");
            this.InfoLogger($"Build Type: '{Constants.BUILD_TYPE.Description()}'");
            this.InfoLogger($"System Type: '{this.systemType.Description()}'");
            this.InfoLogger($"OS Version: '{this.osVersion}'");
            this.InfoLogger($"dotNet Version: '{this.dotNetVersion}'");
            this.InfoLogger($"CLR Version: '{System.Environment.Version}'");
            this.InfoLogger($"Thread Culture: '{Thread.CurrentThread.CurrentCulture}'");
            this.InfoLogger($"Thread UI Culture: '{Thread.CurrentThread.CurrentUICulture}'");
            this.InfoLogger($"Storage Provider: '{this.storageProviderType}'");

            // User lines appear only when UserInfo has a value; a missing organization name is
            // logged as NONE.
            this.UserInfo.IfPresent(userInfo => {
                this.InfoLogger($"User Id: '{userInfo.Id}'");
                this.InfoLogger($"User Org: '{userInfo.OrganizationName.ValueOrDefault("NONE")}'");
                this.InfoLogger($"User Region: '{userInfo.RegionSystemName}'");
            });

            this.ErrorLogger("=== begin failure info ===");
            // The WinErrorCode and kext lines apply to exceptions only; any other object goes
            // straight to its sanitized ToString.
            if (failure is Exception)
            {
                this.ErrorLogger(
                    $"WinErrorCode='{ExceptionUtils.HResultToErrorCode(failure as Exception)}'");

                if (kextVersionProviderOnFuseMountFailure != null)
                {
                    // When RunSafely yields no value the line reads Unknown, so a Kext Version
                    // line is written whenever a provider is set.
                    String kextVer = Functions.RunSafely(() => kextVersionProviderOnFuseMountFailure(failure))
                        .ValueOrDefault("Unknown");
                    this.ErrorLogger($"Kext Version=" + kextVer);
                }
            }
            // For an Exception, ToString includes the stack trace and inner exceptions, all of
            // which pass through Sanitize before logging.
            this.ErrorLogger(this.Sanitize(failure.ToString()));
            this.ErrorLogger("=== end failure info ===");

            // best-effort incidence log summary, since the logs above may not include the type of failure
            Functions.RunSafely(() => {
                // WriteAllText replaces the file, so it holds only the latest failure's summary.
                File.WriteAllText(incidenceLogSummaryPath, GetIncidenceLogSummary(failure));
            }, Optional.of("Failure when storing incidence log summary"));
        }

        internal string GetIncidenceLogSummary(object failure)
        {
            // Built from runtime types only, no messages. Example: an InvalidOperationException
            // wrapping an IOException gives Type='System.InvalidOperationException' _
            // InnerType='System.IO.IOException'. Only the first inner level is included; a
            // non-exception failure gives just the Type part.
            String summary = $"Type='{failure.GetType()}'";

            // for exceptions - include inner exception that could be hidden
            Exception ex = failure as Exception;
            if (ex != null && ex.InnerException != null)
            {
                String innerSummary = $"InnerType='{ex.InnerException.GetType()}'";
                summary = $"{summary} _ {innerSummary}";
            }

            return summary;
        }

        /// <summary>
        /// Uploads incidence logs using the <see cref="LogsUploadOrchestrator"/>
        /// if one is available.
        /// </summary>
        public void UploadIncidenceLogs(MetricsReport metricsReport)
        {
            // Without an orchestrator only the skipped metric is counted; the executed metric is
            // not written in that case.
            if (!this.LogsUploadOrchestrator.HasValue)
            {
                LOG.Info("Skipping incidence logs upload because the logs upload orchestrator is not available ...");
                Functions.RunSafely(() => metricsReport.AddCount(METRICS_SKIPPED_PREFIX));
            }
            else
            {
                // Starts true and is cleared only inside the action, so it stays true when Dedupe
                // does not run that action.
                bool deduped = true;

                Functions.Dedupe(
                    uploadLogsLock,
                    () => Functions.RunSafely(
                        () => MetricsUtils.Instrument(
                                metricsReport,
                                METRICS_UPLOAD_PREFIX,
                                () => {
                                    // Cleared before any work, so the call counts as executed even
                                    // if the roll or the upload then fails.
                                    deduped = false;
                                    // Finds the AutoDeleteRollingFileAppender named
                                    // IncidenceLogAppender and, when found, forces it to roll
                                    // before the orchestrator collects the incidence log files.
                                    Functions.RunSafely(() => INCIDENCE_LOG.Logger.Repository.GetAppenders()
                                            .FirstOrDefault(appender => appender is AutoDeleteRollingFileAppender && appender.Name == "IncidenceLogAppender") as AutoDeleteRollingFileAppender, true)
                                        .IfPresent(appender => appender.ForceRoll());
                                    // The GUID returned by the orchestrator is not used here.
                                    this.LogsUploadOrchestrator.Value.UploadIncidenceLogs(INCIDENCE_LOG_TYPE_CONTENT, metricsReport);
                                },
                                false)));

                if (deduped)
                {
                    LOG.Info("Deduping incidence logs upload ...");
                }

                // Adds 0 for a deduped call and 1 otherwise, so this metric is written on every
                // call that has an orchestrator.
                metricsReport.AddCount(METRICS_EXECUTED_PREFIX, deduped ? 0 : 1);
            }
        }

        internal string Sanitize(string text)
        {
            // Splits on any newline StringReader recognises and rejoins with Environment.NewLine,
            // without a trailing one: text a CRLF b LF becomes a, newline, b. A null text throws
            // inside this try and yields SANITIZE_FAIL_STR.
            try
            {
                StringBuilder result = new StringBuilder();
                bool addNewLine = false;
                using (StringReader reader = new StringReader(text))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The separator goes before each line except the first, which is why a
                        // trailing newline is dropped.
                        if (addNewLine)
                        {
                            result.AppendLine();
                        }
                        result.Append(this.SanitizeLine(line));
                        addNewLine = true;
                    }
                }

                return result.ToString();
            }
            catch (Exception e)
            {
                // Any failure, in reading or in SanitizeLine, returns the fixed marker instead of
                // partial output.
                LOG.Warn("Sanitation failed", e);
                return SANITIZE_FAIL_STR;
            }
        }

        /// <summary>
        /// Home replacement runs first, so the indexes below are measured on the already-replaced
        /// line.
        /// </summary>
        internal string SanitizeLine(string line)
        {
            // replace all references to the user's home with a visible marker
            line = line.Replace(Constants.USER_HOME, USER_HOME_MARKER);

            // remove information from the first usage of My Documents or Shared with me onwards
            int lastMyDocumentsIndex = line.IndexOf(Constants.MY_DOCUMENTS_PATH, StringComparison.Ordinal);
            int lastShareWithMeIndex = line.IndexOf(Constants.SHARED_WITH_ME_PATH, StringComparison.Ordinal);

            // The earlier of the two matches when both occur, otherwise whichever was found.
            // Example: indexes 12 and 30 cut at 12; -1 and 30 gives Max 30; both -1 leave the line
            // unchanged.
            int cutOffIndex =
                (lastMyDocumentsIndex != -1 && lastShareWithMeIndex != -1) ?
                    Math.Min(lastMyDocumentsIndex, lastShareWithMeIndex) :
                    Math.Max(lastMyDocumentsIndex, lastShareWithMeIndex);

            if (cutOffIndex != -1)
            {
                // Keeps the text before the match and replaces the rest of the line with
                // PATH_MARKER.
                line = line.Substring(0, cutOffIndex) + PATH_MARKER;
            }
            return line;
        }
    }
}
