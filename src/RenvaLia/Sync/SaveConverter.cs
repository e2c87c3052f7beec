/*
 * Buffers one batch of journal entries and rewrites save patterns: a path is deleted or moved
 * away, then recreated by a Create or Move within the save timeout, and the pair becomes synthetic
 * Create, Update and Delete entries. Optimize empties the caller's list into bufferedEntries,
 * process runs each entry through a handler chain, and every entry ends up as a deferred
 * Func<Result> in results. Removal closures read pathToRemoval and replaceWith only during the
 * drain, after the whole batch is processed, so a later match can still replace or drop an earlier
 * removal. The list is refilled in queue order up to the first result that is not ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.Util;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Sync
{
    public class SaveConverter : BaseOptimizer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SaveConverter));

        /// <summary>
        /// This is the default window for pairing a removal with a recreation at the same path.
        /// Optimize switches to LONG_SAVE_TIMEOUT when ExtendSaveConverterTimeout is enabled.
        /// </summary>
        private static readonly TimeSpan SAVE_TIMEOUT = TimeSpan.FromSeconds(2);

        private static readonly TimeSpan LONG_SAVE_TIMEOUT = TimeSpan.FromSeconds(5); 
        /// <summary>
        /// Holds a snapshot of the current batch, which process consumes first in, first out.
        /// </summary>
        private readonly Queue<OptimizedEntry> bufferedEntries = new Queue<OptimizedEntry>();
        private readonly IFeatureManager featureManager;

        /// Map of source path to future completed onRemovalEntry
        private readonly IDictionary<string, OptimizedEntry> pathToRemoval = new Dictionary<string, OptimizedEntry>();
        /// <summary>
        /// Keyed by the MessageId of a pending removal. The value is what that removal's closure
        /// emits instead: either a synthetic Create, or null, which Result turns into an empty
        /// ready result that drops the removal.
        /// </summary>
        private readonly IDictionary<long, OptimizedEntry> replaceWith = new Dictionary<long, OptimizedEntry>();
        /// <summary>
        /// Keyed by FileId, this holds source resource ids learned from PLACEHOLDER moves. Later
        /// entries for the same file that have no source state reuse them.
        /// </summary>
        private readonly IDictionary<long, string> sourceFileIdToResourceIdMap = new Dictionary<long, string>();
        /// <summary>
        /// Holds one deferred result per output slot, in input order. The closures are invoked only
        /// while Optimize drains the queue.
        /// </summary>
        private readonly Queue<Func<Result>> results = new Queue<Func<Result>>();
        private readonly TimeSpan shortSaveTimeout;
        private readonly TimeSpan longSaveTimeout;
        /// <summary>
        /// Overwritten with each buffered entry's creation ticks and passed to NotExpired by the
        /// removal closures.
        /// </summary>
        private long maxTicks = long.MinValue;
        private TimeSpan durationSinceLastMessage = TimeSpan.Zero;
        /// <summary>
        /// Counts conversion groups within one batch.
        /// </summary>
        private int groupNumber;

        public SaveConverter(IFeatureManager featureManager) : this(SAVE_TIMEOUT, LONG_SAVE_TIMEOUT, featureManager)
        {}

        internal SaveConverter(TimeSpan shortSaveTimeout, TimeSpan longSaveTimeout, IFeatureManager featureManager)
        {
            this.shortSaveTimeout = shortSaveTimeout;
            this.longSaveTimeout = longSaveTimeout;
            this.featureManager = featureManager;
        }

        public override void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage,
            IxbeRex.Metrics.MetricsReport report, bool canDeferMessages)
        {
            // The feature flag is re-read on every call, so the window can change from one batch
            // to the next.
            TimeSpan saveTimeout = shortSaveTimeout;
            if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.ExtendSaveConverterTimeout))
            {
                saveTimeout = longSaveTimeout;
            }

            // Discards everything left from the previous batch, including results that were never
            // ready. maxTicks is not reset here; the buffering loop overwrites it when the batch
            // has entries.
            cleanState();

            // When deferral is not allowed, the elapsed duration handed to NotExpired is the full
            // save timeout instead of the caller's value.
            this.durationSinceLastMessage = canDeferMessages ? durationSinceLastMessage : saveTimeout;

            // Insert entries into a buffer for each group processing
            foreach (var entry in entries)
            {
                bufferedEntries.Enqueue(entry);
                // Each entry replaces the value, so after ticks of 100, 300 and 200, maxTicks
                // holds 200, the last entry's ticks.
                maxTicks = entry.Entry.CreationTicks;
            }

            // The caller's list becomes the output, and only ready results refill it below.
            entries.Clear();

            process(saveTimeout);

            // Peek-then-Dequeue leaves a not-ready head in place and stops, so nothing behind a
            // pending removal is emitted ahead of it. For example, [A ready, pending delete, B
            // ready] emits only A and reports 2 omitted entries.
            while (results.Count > 0)
            {
                var result = results.Peek()();

                if (!result.IsReady)
                {
                    if (result.Entry.HasValue)
                    {
                        LOG.Info(
                            $"Delaying journal entries, starting at: [{result.Entry.Value.Entry}]");
                    }
                    else
                    {
                        LOG.Info("Delaying remaining journal entries ...");
                    }

                    break;
                }

                results.Dequeue();
                // A ready result without an entry comes from a removal whose replacement is null,
                // and it emits nothing.
                if (result.Entry.HasValue)
                {
                    entries.Add(result.Entry.Value);
                }
            }

            // Counts the results still queued, including the blocking head, and cleanState
            // discards them at the start of the next call.
            report.AddCount("omittedEntries", results.Count);
        }

        private void cleanState()
        {
            bufferedEntries.Clear();
            results.Clear();
            pathToRemoval.Clear();
            replaceWith.Clear();
            sourceFileIdToResourceIdMap.Clear();
            // Group numbers restart per batch, so a number only relates entries from the same
            // call.
            groupNumber = 0;
        }

        private void process(TimeSpan saveTimeout)
        {
            // Combinations are:
            //   DELETE followed by CREATE  => UDPATE
            //   MOVE   followed by CREATE  => CREATE + UPDATE
            //   DELETE followed by MOVETO  => UPDATE + DELETE
            //   MOVE   followed by MOVETO  => CREATE + UPDATE + DELETE

            // This processes the previously taken snapshot
            while (bufferedEntries.Count > 0)
            {
                // Each handler returns true once it has queued a result for the entry, which ends
                // the chain. recreatedHandler must come before removalHandler because a Move is
                // both a move-to at CurrentPath and a move-away from PreviousPath. In the other
                // order, removalHandler would claim every Move, and its move-to side would never
                // be paired with a pending removal.
                var entry = bufferedEntries.Dequeue();

                // NOTE: The order of these handlers is paramount
                if (!nonSynthesizableHandler(entry) &&
                    !recreatedHandler(entry, saveTimeout) &&
                    !removalHandler(entry, saveTimeout) &&
                    !deleteFolderHandler(entry))
                {
                    // Entries that no handler claims, such as an Update or a Create with no
                    // pending removal at its path, pass through ready immediately.
                    results.Enqueue(() => new Result(entry));
                }
            }
        }

        private bool nonSynthesizableHandler(OptimizedEntry entry)
        {
            if (!entry.Entry.IsSynthesizable)
            {
                results.Enqueue(() => new Result(entry));
                return true; // Ignore non-synthesizable actions for now
            }

            return false;
        }

        /// <summary>
        /// A Delete is keyed by the path it removed and a Move by the path it vacated. This lets a
        /// later Create or Move into that path find it in pathToRemoval.
        /// </summary>
        private bool removalHandler(OptimizedEntry entry, TimeSpan saveTimeout)
        {
            if (entry.Entry.Action == Actions.Delete)
            {
                results.Enqueue(onRemovalEntry(entry.Entry.CurrentPath, entry, saveTimeout));
                return true;
            }

            if (entry.Entry.Action == Actions.Move)
            {
                results.Enqueue(onRemovalEntry(entry.Entry.PreviousPath, entry, saveTimeout));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the pending removals that Directories.IsPredecessor matches against the deleted
        /// folder, so later entries at those paths no longer pair with them. Their queued closures
        /// stay, find no replacement, and emit the original entries once NotExpired no longer holds
        /// them.
        /// </summary>
        private bool deleteFolderHandler(OptimizedEntry entry)
        {
            if (entry.Entry.Action == Actions.DeleteFolder)
            {
                // ToList copies the matching keys first, because removing from a Dictionary while
                // enumerating its Keys throws.
                foreach (var key in pathToRemoval.Keys
                    .Where(k => Directories.IsPredecessor(k, entry.Entry.CurrentPath))
                    .ToList())
                {
                    pathToRemoval.Remove(key);
                }

                results.Enqueue(() => new Result(entry));
                
                return true;
            }

            return false;
        }

        private bool recreatedHandler(OptimizedEntry entry, TimeSpan saveTimeout)
        {
            var result = false;

            OptimizedEntry previous;
            // Example: with a 2 s timeout, Delete doc.txt at 0 s followed by Create doc.txt at 1 s
            // becomes one Update. A Create at 3 s stays unmatched and passes through the chain
            // unchanged.
            if (entry.Entry.Action == Actions.Create &&
                pathToRemoval.TryGetValue(entry.Entry.CurrentPath, out previous) &&
                notExpired(previous, entry, saveTimeout))
            {
                if (previous.Entry.Action == Actions.Delete)
                {
                    convertDeleteCreate(previous, entry);
                    result = true;
                }
                else if (previous.Entry.Action == Actions.Move)
                {
                    convertMoveAwayCreate(previous, entry);
                    result = true;
                }
            }

            // A Move is matched on its destination. When it pairs, the convert method registers
            // the vacated PreviousPath itself through the synthetic Delete.
            if (entry.Entry.Action == Actions.Move &&
                pathToRemoval.TryGetValue(entry.Entry.CurrentPath, out previous) &&
                notExpired(previous, entry, saveTimeout))
            {
                if (previous.Entry.Action == Actions.Delete)
                {
                    convertDeleteMoveTo(previous, entry, saveTimeout);
                    result = true;
                }
                else if (previous.Entry.Action == Actions.Move)
                {
                    convertMoveAwayMoveTo(previous, entry, saveTimeout);
                    result = true;
                }
            }

            if (result)
            {
                // Consumes the pending removal so that a second recreation of the path is not
                // paired with it again. The removal's own closure still runs and finds its
                // replaceWith entry.
                pathToRemoval.Remove(entry.Entry.CurrentPath);
            }

            return result;
        }

        /// <summary>
        /// A Delete then a Create of the same path is an in-place save, so both become one
        /// synthetic Update. That Update elides both originals and completes them when it
        /// completes.
        /// </summary>
        private void convertDeleteCreate(OptimizedEntry previous, OptimizedEntry entry)
        {
            // Generates:
            // UPDATE

            var groupNumber = GetGroupNumber(previous, entry);

            var update = new OptimizedEntry(
                new JournalEntry(entry.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticUpdate"),
                    entry.Entry.FileId,
                    Actions.Update,
                    entry.Entry.CurrentPath, entry.Entry.Attributes, false),
                true,
                groupNumber);

            update.Elide(previous);
            update.Elide(entry);

            replaceWith[previous.Entry.MessageId] = null; // This delete is redundant
            // The Update takes the Create's slot. The Delete's earlier closure finds null in
            // replaceWith and yields an empty ready result, so it no longer blocks the queue.
            results.Enqueue(() => new Result(update));

            LOG.InfoFormat("Converted [{0}, {1}] into [{2}] with groupNumber: {3}", previous.Entry, entry.Entry,
                update.Entry, groupNumber);
        }

        /// <summary>
        /// Example: Move a.txt to a.txt~, then Create a.txt, yields a synthetic Create of a.txt~
        /// (the Move's destination) and an Update of a.txt. The Create becomes CreateLocal when
        /// a.txt~ is hidden or temporary.
        /// </summary>
        private void convertMoveAwayCreate(OptimizedEntry previous, OptimizedEntry entry)
        {
            // Generates:
            // CREATE
            // UPDATE
            var isPreviousPathHiddenOrTemporary =
                Files.IsHiddenOrTemporaryFile(previous.Entry.Attributes, previous.Entry.CurrentPath);
            var groupNumber = GetGroupNumber(previous, entry);

            // Default to the sourceResourceId field (if present), otherwise do the FileId/ResourceId lookup
            var sourceResourceId = GetSourceResourceId(previous.Entry);

            var create = new OptimizedEntry(
                new JournalEntryBuilder()
                    .WithCreationTicks(previous.Entry.CreationTicks)
                    .WithMetricsReport(previous.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticCreate"))
                    .WithFileId(previous.Entry.FileId)
                    .WithAction(isPreviousPathHiddenOrTemporary
                        ? Actions.CreateLocal
                        : Actions.Create)
                    .WithCurrentPath(previous.Entry.CurrentPath)
                    .WithAttributes(previous.Entry.Attributes)
                    .WithSourceResourceInfo(sourceResourceId, previous.Entry.SourceResourceState)
                    .Build(),
                true,
                groupNumber);

            var update = new OptimizedEntry(
                new JournalEntry(entry.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticUpdate"),
                    entry.Entry.FileId,
                    Actions.Update,
                    entry.Entry.CurrentPath, entry.Entry.Attributes, false),
                true,
                groupNumber);

            update.Elide(previous);
            update.Elide(entry);

            // The Create is emitted in the Move's slot when that closure runs, so it comes before
            // the Update in the Create's slot. The Create elides nothing, so only the Update
            // completes the original entries.
            replaceWith[previous.Entry.MessageId] = create;
            results.Enqueue(() => new Result(update));

            LOG.InfoFormat("Converted [{0}, {1}] into [{2}, {3}] with groupNumber: {4}", previous.Entry, entry.Entry,
                create.Entry, update.Entry, groupNumber);
        }

        /// <summary>
        /// Example: Delete doc.txt, then Move doc.tmp to doc.txt, becomes an Update of doc.txt with
        /// the moved file's id and source info, plus a Delete of doc.tmp without a FileId. The
        /// original Delete is dropped.
        /// </summary>
        private void convertDeleteMoveTo(OptimizedEntry previous, OptimizedEntry entry, TimeSpan saveTimeout)
        {
            // Generates:
            // UPDATE
            // DELETE
            var groupNumber = GetGroupNumber(previous, entry);

            // Default to the sourceResourceId field (if present), otherwise do the FileId/ResourceId lookup
            var sourceResourceId = GetSourceResourceId(entry.Entry);

            var update = new OptimizedEntry(
                new JournalEntryBuilder()
                    .WithMetricsReport(previous.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticUpdate"))
                    .WithFileId(entry.Entry.FileId)
                    .WithAction(Actions.Update)
                    .WithCurrentPath(previous.Entry.CurrentPath)
                    .WithAttributes(entry.Entry.Attributes)
                    .WithSourceResourceInfo(sourceResourceId, entry.Entry.SourceResourceState)
                    .WithRequireReferenceId(false)
                    .Build(),
                true,
                groupNumber
            );

            var delete = new OptimizedEntry(
                new JournalEntry(entry.Entry.CreationTicks,
                    entry.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticDelete"),
                    fileId: null,
                    action: Actions.Delete,
                    currentPath: entry.Entry.PreviousPath,
                    previousPath: entry.Entry.PreviousPath,
                    referenceId: null,
                    attributes: entry.Entry.Attributes),
                true,
                groupNumber);

            // Both originals are elided into the synthetic Delete, so they complete when that
            // deferred Delete does, not with the Update.
            delete.Elide(previous);
            delete.Elide(entry);

            replaceWith[previous.Entry.MessageId] = null; // This delete is redundant
            results.Enqueue(() => new Result(update));
            // The synthetic Delete is registered at doc.tmp with the Move's creation ticks, so it
            // is deferred in its turn. A later Create or Move into doc.tmp can pair with it and
            // join the same group.
            results.Enqueue(onRemovalEntry(delete.Entry.CurrentPath, delete, saveTimeout));

            LOG.InfoFormat("Converted [{0}, {1}] into [{2}, {3}] with groupNumber: {4}", previous.Entry, entry.Entry,
                update.Entry, delete.Entry, groupNumber);
        }

        /// <summary>
        /// Example: Move doc.txt to doc.bak, then Move doc.tmp to doc.txt, becomes a Create of
        /// doc.bak in the first Move's slot, an Update of doc.txt, and a deferred Delete of doc.tmp
        /// that elides both originals.
        /// </summary>
        private void convertMoveAwayMoveTo(OptimizedEntry previous, OptimizedEntry entry, TimeSpan saveTimeout)
        {
            // Generates:
            // CREATE
            // UPDATE
            // DELETE
            var groupNumber = GetGroupNumber(previous, entry);
            
            // Default to the sourceResourceId field (if present), otherwise do the FileId/ResourceId lookup
            var previousSourceResourceId = GetSourceResourceId(previous.Entry);
            // Each side resolves its own source id: the previous entry's id goes on the Create and
            // the current entry's id on the Update.
            var entrySourceResourceId    = GetSourceResourceId(entry.Entry);

            // Determine if we need to create a CREATE_LOCAL or a CREATE.
            var isPreviousPathHiddenOrTemporary = Files.IsHiddenOrTemporaryFile(previous.Entry.Attributes, previous.Entry.CurrentPath);

            // Generate the synthetic CREATE
            var create = new OptimizedEntry(
                new JournalEntryBuilder()
                    .WithCreationTicks(previous.Entry.CreationTicks)
                    .WithMetricsReport(previous.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticCreate"))
                    .WithFileId(previous.Entry.FileId)
                    .WithAction(isPreviousPathHiddenOrTemporary
                        ? Actions.CreateLocal
                        : Actions.Create)
                    .WithCurrentPath(previous.Entry.CurrentPath)
                    .WithAttributes(previous.Entry.Attributes)
                    .WithSourceResourceInfo(previousSourceResourceId, previous.Entry.SourceResourceState)
                    .Build(),
                true,
                groupNumber);

            // Generate the synthetic UPDATE
            var update = new OptimizedEntry(
                new JournalEntryBuilder()
                    .WithMetricsReport(entry.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticUpdate"))
                    .WithFileId(entry.Entry.FileId)
                    .WithAction(Actions.Update)
                    .WithCurrentPath(entry.Entry.CurrentPath)
                    .WithAttributes(entry.Entry.Attributes)
                    .WithSourceResourceInfo(entrySourceResourceId, entry.Entry.SourceResourceState)
                    .WithRequireReferenceId(false)
                    .Build(),
                true,
                groupNumber);

            // Generate the synthetic DELETE
            var delete = new OptimizedEntry(
                new JournalEntry(entry.Entry.CreationTicks,
                    entry.Entry.MetricsReport.MetricsReporter.CreateReport("syntheticDelete"),
                    fileId: null,
                    action: Actions.Delete,
                    currentPath: entry.Entry.PreviousPath,
                    previousPath: entry.Entry.PreviousPath,
                    referenceId: null,
                    attributes: entry.Entry.Attributes),
                true,
                groupNumber);

            // Link the synthetic records so that they ack together.
            delete.Elide(previous);
            delete.Elide(entry);

            // As in the move-away case, the Create replaces the original Move when that Move's
            // closure runs, and the Update and the deferred Delete follow in later slots.
            replaceWith[previous.Entry.MessageId] = create;
            results.Enqueue(() => new Result(update));
            results.Enqueue(onRemovalEntry(delete.Entry.CurrentPath, delete, saveTimeout));

            LOG.InfoFormat("Converted [{0}, {1}] into [{2}, {3}, {4}] with groupNumber: {5}", previous.Entry,
                entry.Entry, create.Entry, update.Entry, delete.Entry, groupNumber);
        }

        // Helper method to encapsulate setting up a delayed/buffered entry
        private Func<Result> onRemovalEntry(string path, OptimizedEntry entry, TimeSpan saveTimeout)
        {
            // Registering at once lets later entries in the same batch find this removal by path.
            // A later removal at the same path overwrites the mapping.
            pathToRemoval[path] = entry;
            // Runs only during the drain and resolves one of three ways. A conversion's
            // replaceWith entry is emitted, or dropped when it is null, and both maps are cleared.
            // A removal that NotExpired still holds is not ready and blocks the queue. Otherwise
            // the original entry is emitted.
            return () => {
                OptimizedEntry replacement;
                if (replaceWith.TryGetValue(entry.Entry.MessageId, out replacement)) // Check for re-created
                {
                    replaceWith.Remove(entry.Entry.MessageId);
                    pathToRemoval.Remove(path);
                    return new Result(replacement);
                }

                // No deferring messages when there are no more messages to process
                if (NotExpired(maxTicks, durationSinceLastMessage, entry.Entry.CreationTicks, saveTimeout, featureManager))
                {
                    return new Result(); // Not ready, try again!
                }

                OptimizedEntry removeAny;
                if (pathToRemoval.TryGetValue(path, out removeAny))
                {
                    // Clears the path only while it still maps to this removal, so a newer removal
                    // at the same path stays registered.
                    if (removeAny.Entry.MessageId == entry.Entry.MessageId)
                    {
                        pathToRemoval.Remove(path);
                    }
                }

                return new Result(entry);
            };
        }

        /// <summary>
        /// Three cases: a state other than PLACEHOLDER gives null; no state looks the FileId up in
        /// the cache, giving null if it is unknown; PLACEHOLDER records the entry's id under its
        /// FileId and returns it. For example, a PLACEHOLDER Move of file 7 with id r1 makes a
        /// later stateless entry for file 7 resolve to r1.
        /// </summary>
        private string GetSourceResourceId(JournalEntry moveEntry)
        {
            if (moveEntry.SourceResourceState.HasValue &&
                moveEntry.SourceResourceState != ResourceState.PLACEHOLDER)
            {
                return null;
            }

            // Only a missing state or PLACEHOLDER reaches this point. A missing nullable compares
            // unequal to PLACEHOLDER, so it takes the lookup branch.
            if (moveEntry.SourceResourceState != ResourceState.PLACEHOLDER)
            {
                // The SourceResourceId field is not sent along with these actions, so must
                // be inferred using the FileId field.
                string sourceResourceId;
                // TryGetValue leaves sourceResourceId null for an unknown FileId, and FileId.Value
                // requires the entry to carry a FileId.
                sourceFileIdToResourceIdMap.TryGetValue(moveEntry.FileId.Value, out sourceResourceId);

                return sourceResourceId;
            }
            else
            {
                // The SourceResourceId is provided in the journal entry for Move actions where the state is PLACEHOLDER.

                // Add the mapping to a cache so that we can support the CREATE_LOCAL resolution.
                var fileId = moveEntry.FileId.Value;
                var sourceResourceId = moveEntry.SourceResourceId;
                sourceFileIdToResourceIdMap[fileId] = sourceResourceId;

                return sourceResourceId;

            }
        }


        /// <summary>
        /// A pair that involves a synthetic entry from an earlier conversion inherits its group,
        /// which chains conversions. For example, a Create that pairs with group 1's synthetic
        /// Delete also gets 1, while the next unrelated pair of originals gets 2.
        /// </summary>
        private int GetGroupNumber(OptimizedEntry previous, OptimizedEntry current)
        {
            if (previous.IsSynthetic)
            {
                return previous.GroupNumber;
            }

            if (current.IsSynthetic)
            {
                return current.GroupNumber;
            }

            return ++groupNumber;
        }

        /// <summary>
        /// The comparison is strict and in ticks. With a 2 s timeout (20,000,000 ticks), a gap of
        /// exactly 2 s counts as expired and is not converted.
        /// </summary>
        private bool notExpired(OptimizedEntry previous, OptimizedEntry current, TimeSpan saveTimeout)
        {
            return current.Entry.CreationTicks - previous.Entry.CreationTicks < saveTimeout.Ticks;
        }

        /// <summary>
        /// IsReady false halts the drain, and a ready result with an empty Entry emits nothing.
        /// </summary>
        private class Result
        {
            public readonly bool IsReady;
            public readonly Optional<OptimizedEntry> Entry;

            public Result()
            {
                IsReady = false;
            }

            public Result(OptimizedEntry entry)
            {
                // ofNullable turns a null replacement from replaceWith into an empty entry.
                Entry = Optional.ofNullable(entry);
                IsReady = true;
            }
        }
    }
}
