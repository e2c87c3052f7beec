using RenvaLia.Cache.Model;
using RenvaLia.StatusMonitor;
using RenvaLia.Sync.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;
using System;
using System.IO;

namespace RenvaLia.Sync
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using IxbeRex.Exceptions;
    using IxbeRex.Metrics;
    using IxbeRex.Util;
    using Newtonsoft.Json;

    /// <summary>
    /// Abstraction around local modifications
    /// of files within the drive.
    /// </summary>
    public class JournalEntry
    {
        private static long messageCounter = 0;

        /// <summary>
        /// MessageId - mimics typical
        /// messageId of a queue based
        /// abstraction.
        /// </summary>
        public readonly long MessageId;

        /// <summary>
        /// CreationTicks at which
        /// this message was produced.
        /// </summary>
        public readonly long CreationTicks;

        /// <summary>
        /// A report of metrics collected around this
        /// specific message.
        /// </summary>
        public readonly MetricsReport MetricsReport;

        /// <summary>
        /// FileId.
        /// </summary>
        public readonly long? FileId;

        /// <summary>
        /// The id on the service associated with the file on the previous path if we know it.
        /// Non-null when a file is moved.
        /// </summary>
        public readonly string SourceResourceId;

        /// <summary>
        /// The <see cref="ResourceState"/> recorded for <see cref="SourceResourceId"/>. Non-null when
        /// a file is moved. Functionally equiavalent to the old ResourceMetadata.State for the file on the
        /// previous path while building the journal.
        /// </summary>
        public readonly ResourceState? SourceResourceState;

        /// <summary>
        /// Action associated with this
        /// journal entry.
        /// </summary>
        public readonly Actions Action;

        /// <summary>
        /// Reference id associated with this journal entry.
        /// </summary>
        public readonly string ReferenceId;

        /// <summary>
        /// IsSynthesizable. True if this journal entry can live
        /// past the processing lifecycle. False if the journal entry
        /// gets added to journal at one point (i.e. fake operation to
        /// trigger journal processing) and then a complete operation against
        /// it puts it back to the queue. Auto-optimization will 
        /// result in an exception if we  attempt to optimize away
        /// operations that declare `IsSynthesizable` as `false`.
        /// </summary>
        public readonly bool IsSynthesizable;

        /// <summary>
        /// CurrentPath of the file (relative to sync home).
        /// </summary>
        public readonly string CurrentPath;

        /// <summary>
        /// Previous Path of the file (set only during move).
        /// </summary>
        public readonly string PreviousPath;

        /// <summary>
        /// CreationTime of the file (UTC).
        /// </summary>
        public readonly long? FileCreationTimeTicks;

        /// <summary>
        /// Attributes.
        /// </summary>
        public readonly FileAttributes Attributes;

        private readonly Action<JournalEntry> completionHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Default constructor for use in almost all cases except where
        /// one needs to explicitly disallow a journal entry to be
        /// optimized via the "IsSynthesizable" property.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string currentPath,
            FileAttributes attributes,
            bool requireReferenceId = true) : this(
                metricsReport,
                fileId,
                action,
                true,
                currentPath,
                attributes,
                requireReferenceId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Default constructor for use in almost all cases except where
        /// one needs to explicitly disallow a journal entry to be
        /// optimized via the "IsSynthesizable" property.
        /// </summary>
        /// <param name="creationTicks">Specify the message ticks explicitly.</param>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            long creationTicks,
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string currentPath,
            FileAttributes attributes,
            bool requireReferenceId = true) : this(
                creationTicks,
                metricsReport,
                fileId,
                action,
                true,
                currentPath,
                attributes, requireReferenceId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Default constructor for use in almost all cases except where
        /// one needs to explicitly disallow a journal entry to be
        /// optimized via the "IsSynthesizable" property.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        /// <param name="fileCreationTimeTicks">File creation time in UTC ticks.</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string currentPath,
            FileAttributes attributes,
            long? fileCreationTimeTicks,
            bool requireReferenceId = true) : this(
                metricsReport,
                fileId,
                action,
                true,
                currentPath,
                attributes,
                fileCreationTimeTicks,
                requireReferenceId)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Default constructor for use in almost all cases except where
        /// one needs to explicitly disallow a journal entry to be
        /// optimized via the "IsSynthesizable" property.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="referenceId">hardlink referenceId assigned for the operation</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string referenceId,
            string currentPath,
            FileAttributes attributes) : this(
                metricsReport,
                fileId,
                action,
                referenceId,
                currentPath,
                null,
                attributes,
                true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Default constructor for use in almost all cases except where
        /// one needs to explicitly disallow a journal entry to be
        /// optimized via the "IsSynthesizable" property.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="referenceId">hardlink referenceId assigned for the operation</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        /// <param name="isSynthesizable">Indicate if this journal entry is
        /// a oneshot entry, that passes through the lifetime of entry,
        /// optimization, processing, and completion.</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string referenceId,
            string currentPath,
            string previousPath,
            FileAttributes attributes,
            bool? isSynthesizable = true) : this(
                DateTime.Now.Ticks,
                metricsReport,
                fileId,
                action,
                referenceId,
                currentPath,
                previousPath,
                attributes,
                isSynthesizable)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Constructor to be used in non-oneshot processing cases where the
        /// journal entry can be passed through multiple times from explicit
        /// lifetime, optimization, processing, and completion.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="isSynthesizable">Indicate if this journal entry is
        /// a oneshot entry, that passes through the lifetime of entry,
        /// optimization, processing, and completion.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            bool isSynthesizable,
            string currentPath,
            FileAttributes attributes,
            bool requireReferenceId = true) : this(
                DateTime.Now.Ticks,
                metricsReport,
                fileId,
                action,
                isSynthesizable,
                currentPath,
                attributes, requireReferenceId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Constructor to be used in non-oneshot processing cases where the
        /// journal entry can be passed through multiple times from explicit
        /// lifetime, optimization, processing, and completion.
        /// </summary>
        /// <param name="creationTicks">Specify the message ticks explicitly.</param>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="isSynthesizable">Indicate if this journal entry is
        /// a oneshot entry, that passes through the lifetime of entry,
        /// optimization, processing, and completion.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            long creationTicks,
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            bool isSynthesizable,
            string currentPath,
            FileAttributes attributes,
            bool requireReferenceId = true) : this(
                GetIncrementedMessageCounter(),
                creationTicks,
                metricsReport,
                fileId,
                action,
                null,
                isSynthesizable,
                currentPath,
                null,
                attributes, null, requireReferenceId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Constructor to be used in non-oneshot processing cases where the
        /// journal entry can be passed through multiple times from explicit
        /// lifetime, optimization, processing, and completion.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="isSynthesizable">Indicate if this journal entry is
        /// a oneshot entry, that passes through the lifetime of entry,
        /// optimization, processing, and completion.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        /// <param name="fileCreationTimeTicks">File creation time in UTC ticks</param>
        public JournalEntry(
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            bool isSynthesizable,
            string currentPath,
            FileAttributes attributes,
            long? fileCreationTimeTicks,
            bool requireReferenceId = true) : this(
                GetIncrementedMessageCounter(),
                DateTime.Now.Ticks,
                metricsReport,
                fileId,
                action,
                null,
                isSynthesizable,
                currentPath,
                null,
                attributes,
                null,
                fileCreationTimeTicks: fileCreationTimeTicks,
                null, null, requireReferenceId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalEntry"/> class.
        /// Constructor to be used in non-oneshot processing cases where the
        /// journal entry can be passed through multiple times from explicit
        /// lifetime, optimization, processing, and completion.
        /// </summary>
        /// <param name="metricsReport">Metrics report related to this journal entry.</param>
        /// <param name="fileId">FileId (if exists). Required for
        /// ``Action.Create``, ``Action.CreateLocal`` and ``Action.Update``.</param>
        /// <param name="action">Action to perform.</param>
        /// <param name="referenceId">HardLink referenceId in the context of this action (where applicable).</param>
        /// <param name="isSynthesizable">Indicate if this journal entry is
        /// a oneshot entry, that passes through the lifetime of entry,
        /// optimization, processing, and completion.</param>
        /// <param name="currentPath">Current FQ Path of the document.</param>
        /// <param name="attributes">Attributes of this  document.</param>
        public JournalEntry(
            long creationTicks,
            IxbeRex.Metrics.MetricsReport metricsReport,
            long? fileId,
            Actions action,
            string referenceId,
            string currentPath,
            string previousPath,
            FileAttributes attributes,
            bool? isSynthesizable = true) : this(
                GetIncrementedMessageCounter(),
                creationTicks,
                metricsReport,
                fileId,
                action,
                referenceId,
                isSynthesizable,
                currentPath,
                previousPath,
                attributes,
                null, requireReferenceId: true)
        {
        }

        /// <summary>
        /// SetMessageCounter should only ever be used by in specific
        /// use cases like testing & journal deserialization to
        /// provide control of message counter to ensure sequential
        /// and monotonically increasin ordering.
        /// </summary>
        /// <param name="startingMessageCounter">Value to begin
        /// message counter at.</param>
        public static void SetMessageCounter(long startingMessageCounter)
        {
            System.Threading.Interlocked.Exchange(ref messageCounter, startingMessageCounter);
        }

        /// <summary>
        /// Used by JournalMapper only to properly sequence
        /// messages during their conversion from serialized
        /// representation to constructed journal entries.
        /// </summary>
        /// <returns>Incremented message counter.</returns>
        public static long GetIncrementedMessageCounter()
        {
            return System.Threading.Interlocked.Increment(ref messageCounter);
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="entry">entry to copy from</param>
        /// <param name="completionHandler">Completion handler for this journal entry.</param>
        public JournalEntry(JournalEntry entry, Action<JournalEntry> completionHandler) : this(
            entry.MessageId,
            entry.CreationTicks,
            entry.MetricsReport,
            entry.FileId,
            entry.Action,
            entry.ReferenceId,
            entry.IsSynthesizable,
            entry.CurrentPath,
            entry.PreviousPath,
            entry.Attributes,
            completionHandler,
            entry.FileCreationTimeTicks,
            entry.SourceResourceId,
            entry.SourceResourceState,
            true)
        {
        }

        internal JournalEntry(
            long MessageId,
            long CreationTicks,
            IxbeRex.Metrics.MetricsReport MetricsReport,
            long? fileId,
            Actions Action,
            string referenceId,
            bool? isSynthesizable,
            string CurrentPath,
            string PreviousPath,
            FileAttributes Attributes,
            Action<JournalEntry> completionHandler, bool requireReferenceId = true) :
            this(
                MessageId,
                CreationTicks,
                MetricsReport,
                fileId,
                Action,
                referenceId,
                isSynthesizable,
                CurrentPath,
                PreviousPath,
                Attributes,
                completionHandler,
                null, null, null, requireReferenceId)
        {
        }

        /// <summary>
        /// JournalEntries used to be serialized via Newtonsoft.
        /// The lowercase member names of this constructor reflect
        /// the names that were used during serialization in older code
        /// and must not be changed.
        /// </summary>
        [JsonConstructor]
        internal JournalEntry(
            long MessageId,
            long CreationTicks,
            MetricsReport MetricsReport,
            long? fileId,
            Actions Action,
            string referenceId,
            bool? isSynthesizable,
            string CurrentPath,
            string PreviousPath,
            FileAttributes Attributes,
            Action<JournalEntry> completionHandler,
            long? fileCreationTimeTicks,
            string sourceResourceId,
            ResourceState? sourceResourceState,
            bool requireReferenceId = true)
        {
            this.MessageId = MessageId;
            this.CreationTicks = CreationTicks;
            this.MetricsReport = MetricsReport;
            this.FileId = Objects.Require(
                fileId,
                (id) => id.HasValue || (Action != Actions.Create && Action != Actions.CreateLocal && Action != Actions.Update));
            this.SourceResourceId = Objects.Require(
                sourceResourceId,
                (id) => !string.IsNullOrWhiteSpace(id) || Action != Actions.Move || !sourceResourceState.HasValue || sourceResourceState.Value != default(ResourceState));
            this.SourceResourceState = sourceResourceState;
            this.Action = Action;
            this.ReferenceId = referenceId;
            this.IsSynthesizable = isSynthesizable == null ? true : isSynthesizable.Value;
            this.CurrentPath = Objects.RequireNonNull(CurrentPath);
            this.PreviousPath = PreviousPath;
            this.Attributes = Attributes;
            this.completionHandler = completionHandler != null ? completionHandler : (e) => { };

            // All journal entries include
            // the messageId property for proper tracking.
            this.MetricsReport.Properties["messageId"] = MessageId.ToString();

            this.FileCreationTimeTicks = fileCreationTimeTicks;
        }

        /// <summary>
        /// Complete the journal entry, owner of this
        /// journal entry lifecycle can invoke this method,
        /// though should only be used by journal entry
        /// processing related code, not journal proper.
        /// </summary>
        public virtual void Complete()
        {
            this.completionHandler(this);
        }

        /// <summary>
        /// Overriden ToString for debuggingwith minimal cost.
        /// </summary>
        /// <returns>Serialized as string</returns>
        public override string ToString()
        {
            return Objects.ToString(new Dictionary<string, string>
            {
                { "messageId", MessageId.ToString() },
                { "creationTicks", CreationTicks.ToString() },
                { nameof(FileId), FileId.ToString() },
                { nameof(SourceResourceId), SourceResourceId ?? string.Empty },
                { nameof(SourceResourceState), SourceResourceState.ToString() },
                { "action", Action.ToString() },
                { "referenceId", "'" + ReferenceId + "'" },
                { nameof(IsSynthesizable), IsSynthesizable.ToString() },
                { "currentPath", "'" + CurrentPath + "'" },
                { "previousPath", "'" + PreviousPath + "'" },
                { "attributes", "'" + Attributes.ToString() + "'" },
                { nameof(FileCreationTimeTicks), FileCreationTimeTicks.ToString() }
            });
        }

        /// <summary>
        /// Deserialize JournalEntry..
        /// </summary>
        /// <param name="rawEntry">Serialized entry.</param>
        /// <param name="completionHandler">Optional specific completion handler invoked when entry is completed.</param>
        /// <returns>Deserialized entry.</returns>
        public static JournalEntry Deserialize(string rawEntry, Action<JournalEntry> completionHandler)
        {
            return new JournalEntry(
                JsonConvert.DeserializeObject<JournalEntry>(rawEntry),
                completionHandler);
        }
    }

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
