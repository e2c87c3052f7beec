/*
 * Decides what a failed journal pass means for the drive and tracks an ongoing failure.
 * HandleFailure classifies the exception by the first matching entry in the failure table. It then
 * lets the exception propagate, consumes it, or switches permissions to read-only, logs an
 * incidence and notifies observers. HandleSuccess restores read-write permissions. With the
 * feature on, it also clears the stored reason and start time and reports how long the failure
 * lasted. IsDriveInReadOnlyMode returns true only when JournalReaderResultHandlerEnabled is on and
 * permissions are read-only.
 */
using RenvaLia.FeatureManager;
using RenvaLia.Logs;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.Exceptions;
using RenvaLia.StorageProvider.WorkDocs.Util;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using IxbeRex.Exceptions;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Sync {
    public class JournalReaderResultHandler
        : Observable<JournalHandlerStatus>, IJournalReaderResultHandler {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(JournalReaderResultHandler));
        /// <summary>
        /// Holds one failure info per JournalFailureReason value, in enum order. The query is
        /// deferred, so each GetFailureInfo call runs it again, and the first matching reason wins.
        /// </summary>
        private static IEnumerable<JournalFailureInfo> ALL_JOURNAL_FAILURE_INFOS = IxbeRex.Util.Helpers.EnumValues<JournalFailureReason>().Select(r => JournalFailureReasonToExceptionMatcher.FailureInfo(r));

        private readonly IFeatureManager featureManager;
        private readonly IEnhancedPermissionsManager enhancedPermissionsManager;
        private readonly IncidenceLogManager incidenceLogManager;
        private readonly ITimeProvider timeProvider;
        /// <summary>
        /// Time of the first read-only failure since the last success; later failures report
        /// durations from it.
        /// </summary>
        internal Optional<DateTime> firstJournalFailure = Optional.Empty<DateTime>();
        /// <summary>
        /// Reason of the most recent read-only failure, used to log an incidence only when the
        /// reason changes.
        /// </summary>
        internal Optional<JournalFailureReason> failureReason = Optional.Empty<JournalFailureReason>();

        public JournalReaderResultHandler(IFeatureManager featureManager, IEnhancedPermissionsManager enhancedPermissionsManager, IncidenceLogManager incidenceLogManager) :
            this(featureManager, enhancedPermissionsManager, incidenceLogManager, DefaultTimeProvider.INSTANCE){ }
        
        internal JournalReaderResultHandler(IFeatureManager featureManager, IEnhancedPermissionsManager enhancedPermissionsManager, IncidenceLogManager incidenceLogManager, ITimeProvider timeProvider)
        {
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.enhancedPermissionsManager = Objects.RequireNonNull(enhancedPermissionsManager);
            this.incidenceLogManager = Objects.RequireNonNull(incidenceLogManager);
            this.timeProvider = Objects.RequireNonNull(timeProvider);
        }

        public bool HandleFailure(MetricsReport report, Exception failure, out JournalFailureBaseInfo handledFailureInfo) {
            var isJournalReaderResultHandlerEnable = featureManager
                        .IsFeatureEnabled(FeatureFetcher.FeatureName
                            .JournalReaderResultHandlerEnabled);
            LOG.Info($"HandleFailure - Is journal reader failure handler enable -> '{isJournalReaderResultHandlerEnable}'");
            // When the feature is off the failure is not handled, and returning false makes
            // ReadAll rethrow it.
            if (isJournalReaderResultHandlerEnable == false)
            {
                handledFailureInfo = null;
                return false;
            }
            // Unwrap and get the inner exception in case of journal processing exception
            failure = failure is JournalProcessingException ? failure.InnerException : failure;

            // handledFailureInfo is set before the action is checked, so callers receive it for
            // every outcome, including propagation.
            var failureInfo = handledFailureInfo = GetFailureInfo(failure);
            if (failureInfo.Action == JournalFailureAction.PropagateTheFailureUp)
            {
                LOG.Info($"Action='{failureInfo.Action}' - Encounter fatal failure with reason='{failureInfo.Reason}', type='{failure.GetType()}', letting the application to crash ...");
                return false;
            }
            // Retryable failures are recorded in the report but change no permissions, stored
            // state or observers.
            if (failureInfo.Action == JournalFailureAction.ConsumeTheFailureAndContinue)
            {
                LOG.Info($"Action='{failureInfo.Action}' (WinErrorCode='{failure.HResultToErrorCode()}') - Encounter a retryable failure with reason='{failureInfo.Reason}', will skip journal processing and continue ...", failure);
                report.AddFailure($"JournalFailure.Retryable.{failureInfo.Reason}", failure);
                return true;
            }
            LOG.Info($"Action='{failureInfo.Action}' (WinErrorCode='{failure.HResultToErrorCode()}') - Encounter a failure with reason='{failureInfo.Reason}', will enter read-only mode ...", failure);
            // Every remaining action, including the Unknown fallback, puts the drive in read-only
            // mode.
            enhancedPermissionsManager.Update(PermissionMode.READ_ONLY);
            if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.LogJournalReaderFailuresAsIncidence))
            {
                // Repeated failures with the same reason log one incidence; a different reason
                // logs again.
                if (!failureReason.IfPresent(r => r == failureInfo.Reason).ValueOrDefault())
                {
                    incidenceLogManager.LogIncidence(failure);
                }
            }
            failureReason = Optional.Of(failureInfo.Reason);
            // The first failure stores its time, and each later one reports the elapsed time. For
            // example, a first failure at 09:00 and another at 09:20 add a JournalFailure duration
            // of 20 minutes.
            if (firstJournalFailure.HasValue)
            {
                report.AddDuration("JournalFailure", timeProvider.Now - firstJournalFailure.Value);
            }
            else
            {
                firstJournalFailure = Optional.Of(timeProvider.Now);
            }
            Notify(JournalEventType.JournalError, failureInfo.Category, failureInfo.MessageInfo);
            report.AddFailure($"JournalFailure.Handled.{failureInfo.Reason}", failure);
            return true;
        }

        public void HandleSuccess(MetricsReport report) {
            var isJournalReaderResultHandlerEnable = featureManager
                        .IsFeatureEnabled(FeatureFetcher.FeatureName
                            .JournalReaderResultHandlerEnabled);
            LOG.Info($"HandleSuccess - Is journal reader failure handler enable -> '{isJournalReaderResultHandlerEnable}'");
            // Permissions return to read-write on every success, whether or not the feature is on.
            enhancedPermissionsManager.Update(PermissionMode.READ_WRITE);
            if (isJournalReaderResultHandlerEnable)
            {
                failureReason.IfPresent(reason => Notify(JournalEventType.JournalSuccess, JournalFailureReasonCategory.JournalFailuresCleared, JournalFailureCategoryToErrorMessageInfoMatcher.GetFailureMessageInfo(JournalFailureReasonCategory.JournalFailuresCleared)));
                // Runs before failureReason is cleared, so the metric name still carries the
                // reason.
                firstJournalFailure.IfPresent(value => report.AddDuration($"JournalFailure.{failureReason.ValueOrDefault()}.RecoveredAfter", timeProvider.Now - value));
                failureReason = Optional.Empty<JournalFailureReason>();
                firstJournalFailure = Optional.Empty<DateTime>();
            }
        }

        /// <summary>
        /// Returns false when the feature is off, even if permissions are read-only.
        /// </summary>
        public bool IsDriveInReadOnlyMode() {
            if (!featureManager
                    .IsFeatureEnabled(FeatureFetcher.FeatureName
                        .JournalReaderResultHandlerEnabled)) {
                return false;
            }
            return enhancedPermissionsManager.PermissionMode == PermissionMode.READ_ONLY;
        }

        /// <summary>
        /// A failure that no matcher recognises becomes Unknown, with the read-only action and the
        /// UnrecoverableError category.
        /// </summary>
        private JournalFailureBaseInfo GetFailureInfo(Exception failure) {
            return ALL_JOURNAL_FAILURE_INFOS
                .FirstOrDefault(info => info.ExceptionMatcher(failure)) ??
                new JournalFailureBaseInfo(JournalFailureReason.Unknown, JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly, JournalFailureReasonCategory.UnrecoverableError);
        }

        /// <summary>
        /// Packs the event into a JournalHandlerStatus and sends it to observers; because it is
        /// virtual, a subclass can replace it.
        /// </summary>
        internal virtual void Notify(JournalEventType journalEventType, JournalFailureReasonCategory failureReasonCategory, JournalFailureMessageInfo failureMessageInfo) {
            var status = new JournalHandlerStatus(new JournalHandlerData(journalEventType, failureReasonCategory, failureMessageInfo));
            Notify(status);
        }
    }
}
