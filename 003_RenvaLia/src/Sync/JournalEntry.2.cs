using RenvaLia.Cache.Model;
using RenvaLia.StatusMonitor;
using RenvaLia.Sync.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using System;
using System.IO;

namespace RenvaLia.Sync
{
    public class JournalEntryBuilder
    {
        private long? messageId = null;
        private long? creationTicks = null;
        private MetricsReport metricsReport = null;
        private long? fileId = null;
        private string sourceResourceId = null;
        private ResourceState? sourceResourceState = null;
        private Actions action;
        private string referenceId;
        private bool requireReferenceId = true;
        private bool? isSynthesizable = null;
        private string currentPath;
        private string previousPath;
        private long? fileCreationTimeTicks = null;
        private FileAttributes attributes;
        public JournalEntryBuilder WithMessageId(long messageId)
        {
            this.messageId = messageId;
            return this;
        }

        public JournalEntryBuilder WithCreationTicks(long creationTicks)
        {
            this.creationTicks = creationTicks;
            return this;
        }

        public JournalEntryBuilder WithMetricsReport(MetricsReport metricsReport)
        {
            this.metricsReport = metricsReport;
            return this;
        }

        public JournalEntryBuilder WithFileId(long? fileId)
        {
            this.fileId = fileId;
            return this;
        }

        public JournalEntryBuilder WithSourceResourceInfo(string sourceResourceId, ResourceState? sourceResourceState)
        {
            this.sourceResourceId = sourceResourceId;
            this.sourceResourceState = sourceResourceState;
            return this;
        }

        public JournalEntryBuilder WithAction(Actions action)
        {
            this.action = action;
            return this;
        }

        public JournalEntryBuilder WithReferenceId(string referenceId)
        {
            this.referenceId = referenceId;
            return this;
        }

        public JournalEntryBuilder WithIsSynthesizable(bool? isSynthesizable)
        {
            this.isSynthesizable = isSynthesizable;
            return this;
        }

        public JournalEntryBuilder WithCurrentPath(string currentPath)
        {
            this.currentPath = currentPath;
            return this;
        }

        public JournalEntryBuilder WithPreviousPath(string previousPath)
        {
            this.previousPath = previousPath;
            return this;
        }

        public JournalEntryBuilder WithFileCreationTimeTicks(long? fileCreationTimeTicks)
        {
            this.fileCreationTimeTicks = fileCreationTimeTicks;
            return this;
        }

        public JournalEntryBuilder WithAttributes(FileAttributes attributes)
        {
            this.attributes = attributes;
            return this;
        }

        public JournalEntryBuilder WithCompletionHandler(Action<JournalEntry> completionHandler)
        {
            this.completionHandler = completionHandler;
            return this;
        }

        public JournalEntryBuilder WithRequireReferenceId(bool requireReferenceId)
        {
            this.requireReferenceId = requireReferenceId;
            return this;
        }

        public JournalEntry Build()
        {
            if (!messageId.HasValue)
            {
                messageId = JournalEntry.GetIncrementedMessageCounter();
            }
            if (!creationTicks.HasValue)
            {
                creationTicks = DateTime.Now.Ticks;
            }

            return new JournalEntry(messageId.Value, creationTicks.Value, metricsReport, fileId, action, referenceId,
                isSynthesizable, currentPath, previousPath, attributes, completionHandler, fileCreationTimeTicks,
                sourceResourceId, sourceResourceState, requireReferenceId);

        }

        private Action<JournalEntry> completionHandler;
    }


    internal static class JournalFailureReasonToExceptionMatcher
    {
        public static JournalFailureInfo FailureInfo(this JournalFailureReason reason)
        {
            switch (reason)
            {
                case JournalFailureReason.RetryableAndSubTypes:
                    return new JournalFailureInfo(JournalFailureReason.RetryableAndSubTypes,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) => e is IxbeRex.Exceptions.RetryableException);

                case JournalFailureReason.NoServerConnection:
                    return new JournalFailureInfo(JournalFailureReason.NoServerConnection,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) => e.SameAs<Util.Net.NoServerConnectionException>());

                case JournalFailureReason.InvalidAccessToken:
                    return new JournalFailureInfo(JournalFailureReason.InvalidAccessToken,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) => e.SameAs<Exceptions.InvalidAccessTokenException>());

                case JournalFailureReason.Throttling:
                    return new JournalFailureInfo(JournalFailureReason.Throttling,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) => e.IsAssignableTo<StorageProvider.Exceptions.ThrottlingException>());

                case JournalFailureReason.AmazonServiceUnknownWithWebException:
                    return new JournalFailureInfo(JournalFailureReason.AmazonServiceUnknownWithWebException,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) =>
                        {
                            Amazon.Runtime.AmazonServiceException amzEx;
                            return e.SameAs(out amzEx) &&
                                amzEx.StatusCode == default(System.Net.HttpStatusCode) &&
                                amzEx.InnerException.SameAs<System.Net.WebException>();
                        });
                case JournalFailureReason.WebException:
                    return new JournalFailureInfo(JournalFailureReason.WebException,
                        JournalFailureAction.ConsumeTheFailureAndContinue,
                        JournalFailureReasonCategory.RetryableFailure,
                        excMatcher: (e) => e.SameAs<System.Net.WebException>());

                case JournalFailureReason.WDHardlinkNotFound:
                    return new JournalFailureInfo(JournalFailureReason.WDHardlinkNotFound,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Cache.Exceptions.WDHardlinkNotFoundException>());

                case JournalFailureReason.MaxRecoveredCopiesExceeded:
                    return new JournalFailureInfo(JournalFailureReason.MaxRecoveredCopiesExceeded,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.MaxRecoveredCopiesExceeded,
                        excMatcher: (e) => e.SameAs<Cache.Exceptions.MaxRecoveredCopiesExceededException>());

                case JournalFailureReason.MSMQUnavailable:
                    return new JournalFailureInfo(JournalFailureReason.MSMQUnavailable,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.MSMQServiceDown,
                        excMatcher: (e) => e is IJournalUnavailableException
                            && JournalProvider.MSMQ == (e as IJournalUnavailableException).JournalProvider);

                case JournalFailureReason.LowLocalDiskSpace:
                    return new JournalFailureInfo(JournalFailureReason.LowLocalDiskSpace,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.LocalDiskSpaceLow,
                        excMatcher: (e) => e.SameAs<IxbeRex.Exceptions.LowDiskSpaceException>());

                case JournalFailureReason.Sqlite:
                    return new JournalFailureInfo(JournalFailureReason.Sqlite,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Microsoft.Data.Sqlite.SqliteException>());

                case JournalFailureReason.IO:
                    return new JournalFailureInfo(JournalFailureReason.IO,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.IsAssignableTo<IOException>());

                case JournalFailureReason.StorageLimitWillExceed:
                    return new JournalFailureInfo(JournalFailureReason.StorageLimitWillExceed,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.WorkDocsStorageFull,
                        excMatcher: (e) => e.SameAs<Amazon.WorkDocs.Model.StorageLimitWillExceedException>()
                            || e.SameAs<Amazon.WorkDocs.Model.StorageLimitExceededException>());

                case JournalFailureReason.UnauthorizedResourceAccess:
                    return new JournalFailureInfo(JournalFailureReason.UnauthorizedResourceAccess,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Amazon.WorkDocs.Model.UnauthorizedResourceAccessException>()
                            && System.Net.HttpStatusCode.NotFound
                            == (e as Amazon.WorkDocs.Model.UnauthorizedResourceAccessException).StatusCode);

                case JournalFailureReason.ProhibitedState:
                    return new JournalFailureInfo(JournalFailureReason.ProhibitedState,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Amazon.WorkDocs.Model.ProhibitedStateException>()
                            && System.Net.HttpStatusCode.Conflict
                            == (e as Amazon.WorkDocs.Model.ProhibitedStateException).StatusCode);

                case JournalFailureReason.PelriLioBadRequest:
                    return new JournalFailureInfo(JournalFailureReason.PelriLioBadRequest,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Amazon.WorkDocs.PelriLioException>()
                            && System.Net.HttpStatusCode.BadRequest
                            == (e as Amazon.WorkDocs.PelriLioException).StatusCode);

                case JournalFailureReason.PelriLioInternalServerError:
                    return new JournalFailureInfo(JournalFailureReason.PelriLioInternalServerError,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Amazon.WorkDocs.PelriLioException>()
                            && System.Net.HttpStatusCode.InternalServerError
                            == (e as Amazon.WorkDocs.PelriLioException).StatusCode);

                case JournalFailureReason.SqliteDatabaseFileNotFound:
                    return new JournalFailureInfo(JournalFailureReason.SqliteDatabaseFileNotFound,
                        JournalFailureAction.PropagateTheFailureUp,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => e.SameAs<Data.Exceptions.SqliteDatabaseFileNotFoundException>());

                case JournalFailureReason.Unknown:
                    return new JournalFailureInfo(JournalFailureReason.Unknown,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => false);

                default:
                    return new JournalFailureInfo(JournalFailureReason.Unknown,
                        JournalFailureAction.ConsumeTheFailureAndSwitchToReadOnly,
                        JournalFailureReasonCategory.UnrecoverableError,
                        excMatcher: (e) => false);
            }
        }
    }

    public class JournalFailureBaseInfo
    {
        public readonly JournalFailureReason Reason;
        public readonly JournalFailureAction Action;
        public readonly StatusMonitor.JournalFailureReasonCategory Category;
        public readonly StatusMonitor.JournalFailureMessageInfo MessageInfo;
        public JournalFailureBaseInfo(JournalFailureReason reason, JournalFailureAction action, StatusMonitor.JournalFailureReasonCategory category)
        {
            this.Reason = reason;
            this.Action = action;
            this.Category = category;
            this.MessageInfo = StatusMonitor.JournalFailureCategoryToErrorMessageInfoMatcher.GetFailureMessageInfo(category);
        }
    }
    internal class JournalFailureInfo : JournalFailureBaseInfo
    {
        public readonly Func<Exception, bool> ExceptionMatcher;
        public JournalFailureInfo(JournalFailureReason reason, JournalFailureAction action, StatusMonitor.JournalFailureReasonCategory category,
             Func<Exception, bool> excMatcher) : base(reason, action, category)
        {
            this.ExceptionMatcher = excMatcher;
        }
    }
}
