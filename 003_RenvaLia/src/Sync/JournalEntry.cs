using RenvaLia.Cache.Model;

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
                attributes, requireReferenceId)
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
}
