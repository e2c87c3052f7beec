/*
 * Measures how long newly created files live before being deleted, and reports that gap as a
 * duration metric. Optimize reads each batch of journal entries in order without changing them. It
 * records creation ticks, emits a metric when a tracked file is deleted within two minutes, and
 * stops tracking a file when it is moved or its folder is moved or deleted. State lives in three
 * maps that add and remove steps update together: file to creation ticks, file to its ancestor
 * folders, and folder to the tracked files beneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using IxbeRex.Metrics;
using static IxbeRex.Constants;
using RenvaLia.FeatureManager;

namespace RenvaLia.Sync
{
    public class CreateDeleteAnalyzer : BaseOptimizer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CreateDeleteAnalyzer));
        internal static readonly string TIME_TILL_FILE_DELETION_METRIC = "TimeTillFileDeletion";

        /// <summary>
        /// Two minutes is 1,200,000,000 ticks; a create and delete farther apart than this produce
        /// no metric.
        /// </summary>
        private readonly TimeSpan MAX_LIFESPAN = TimeSpan.FromMinutes(2);
        private readonly IFeatureManager featureManager;
        private readonly bool collectMetrics;
        /// <summary>
        /// Invariant: this map and createdFileToParentsMap hold the same file keys, since
        /// RemoveFileCreationEntry indexes the parents map directly and would throw for a file that
        /// only one of them holds.
        /// </summary>
        private readonly Dictionary<string, long> createdFileToTimestampMap;
        private readonly Dictionary<string, ISet<string>> createdFileToParentsMap;
        private readonly Dictionary<string, ISet<string>> parentToCreatedFilesMap;

        public CreateDeleteAnalyzer(
            bool collectMetrics,
            IFeatureManager featureManager) : this(
                collectMetrics,
                featureManager,
                new Dictionary<string, long>(),
                new Dictionary<string, ISet<string>>(),
                new Dictionary<string, ISet<string>>())
        {
        }

        /// <summary>
        /// Lets the caller supply the three maps, which this instance then mutates in place.
        /// </summary>
        internal CreateDeleteAnalyzer(
            bool collectMetrics,
            IFeatureManager featureManager,
            Dictionary<string, long> createdFileToTimestampMap,
            Dictionary<string, ISet<string>> createdFileToParentsMap,
            Dictionary<string, ISet<string>> parentToCreatedFilesMap)
        {
            this.collectMetrics = collectMetrics;
            this.featureManager = featureManager;
            this.createdFileToTimestampMap = createdFileToTimestampMap;
            this.createdFileToParentsMap = createdFileToParentsMap;
            this.parentToCreatedFilesMap = parentToCreatedFilesMap;
        }
      
        public override void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages)
        {
            // With collection off, nothing is tracked and all three maps stay empty.
            if (!collectMetrics)
            {
                return;
            }

            try
            {
                // Everything runs inside the try, so any failure while tracking is logged and
                // never reaches the sync pipeline.
                MetricsUtils.Instrument(report, nameof(CreateDeleteAnalyzer), () =>
                {
                    if (entries.Count == 0)
                    {
                        return;
                    }

                    // The last entry's creation ticks act as "now" for the expiry sweep after the
                    // loop.
                    var currentEntryCreationTicks = entries[entries.Count - 1].Entry.CreationTicks;

                    for (var entryIndex = 0; entryIndex < entries.Count; entryIndex++)
                    {
                        var entry = entries[entryIndex];
                        var actionType = entry.Entry.Action;
                        var currentPath = entry.Entry.CurrentPath;
                        var previousPath = entry.Entry.PreviousPath;

                        switch (actionType)
                        {
                            case Actions.Create:
                            case Actions.CreateLocal:
                                // Creation tickets both kinds of create, local and remote, because
                                // either can be followed by a quick delete.
                                AddFileCreationEntry(currentPath, entry.Entry.CreationTicks);
                                break;
                            case Actions.Delete:
                                // Deletes of files created before tracking began, or already
                                // dropped, are ignored.
                                if (!createdFileToTimestampMap.ContainsKey(currentPath))
                                {
                                    break;
                                }
                                // The metric is recorded before the entry is removed, because it
                                // reads the stored creation ticks.
                                RecordFileDeletionMetrics(report, currentPath, entry.Entry.CreationTicks);
                                RemoveFileCreationEntry(currentPath);
                                break;
                            case Actions.Move:
                                // A moved file stops being tracked under both its new and old
                                // paths, so a later delete of it yields no metric.
                                if (createdFileToTimestampMap.ContainsKey(currentPath))
                                {
                                    RemoveFileCreationEntry(currentPath);
                                }
                                else if (previousPath != null && createdFileToTimestampMap.ContainsKey(previousPath))
                                {
                                    RemoveFileCreationEntry(previousPath);
                                }
                                break;
                            case Actions.MoveFolder:
                                // Folder moves use the old path, because tracked ancestors were
                                // stored under the paths that existed at creation.
                                RemoveFileCreationEntriesByFolderPath(previousPath);
                                break;
                            case Actions.DeleteFolder:
                                RemoveFileCreationEntriesByFolderPath(currentPath);
                                break;
                            default:
                                break;
                        }
                    }

                    // Expired entries are swept once per batch so that files never deleted do not
                    // accumulate.
                    CleanUpCreatedFilesEntries(currentEntryCreationTicks, durationSinceLastMessage);
                });
            }
            catch (Exception ex)
            {
                LOG.Error("Error occurred while collecting create delete metrics", ex);
            }
        }

        private void AddFileCreationEntry(string filePath, long creationTicks)
        {
            // A repeated create of the same path only refreshes its ticks; its ancestor folders
            // cannot differ, so they are left as they are.
            if (createdFileToTimestampMap.ContainsKey(filePath))
            {
                createdFileToTimestampMap[filePath] = creationTicks;
            }
            else
            {
                createdFileToTimestampMap[filePath] = creationTicks;
                AddParentsInfoOnFileCreation(filePath);
            }
        }

        /// <summary>
        /// Walks up the directory chain and stops at the first of three anchor paths, which are
        /// themselves never recorded. For example, anchor\A\B\f.txt records anchor\A\B and anchor\A
        /// as parents, and f.txt is added to each of their file sets.
        /// </summary>
        private void AddParentsInfoOnFileCreation(string filePath)
        {
            ISet<string> parentsSet = new HashSet<string>();

            var parentDirPath = Path.GetDirectoryName(filePath);
            while (!MY_DOCUMENTS_PATH.Equals(parentDirPath) &&
                !SHARED_WITH_ME_PATH.Equals(parentDirPath) &&
                !ROOT_RELATIVE_PATH.Equals(parentDirPath))
            {
                parentsSet.Add(parentDirPath);

                ISet<string> filesUnderParent;
                if (!parentToCreatedFilesMap.TryGetValue(parentDirPath, out filesUnderParent))
                {
                    filesUnderParent = new HashSet<string>();
                }

                filesUnderParent.Add(filePath);
                parentToCreatedFilesMap[parentDirPath] = filesUnderParent;
                parentDirPath = Path.GetDirectoryName(parentDirPath);
            }

            createdFileToParentsMap[filePath] = parentsSet;
        }

        /// <summary>
        /// Callers must check that filePath is tracked, because the parents-map indexer throws for
        /// an unknown key.
        /// </summary>
        private void RemoveFileCreationEntry(string filePath)
        {
            createdFileToTimestampMap.Remove(filePath);

            ISet<string> parentsSet = createdFileToParentsMap[filePath];
            createdFileToParentsMap.Remove(filePath);

            foreach (string parentDirPath in parentsSet)
            {
                if (parentToCreatedFilesMap.ContainsKey(parentDirPath))
                {
                    ISet<string> filesUnderParent = parentToCreatedFilesMap[parentDirPath];
                    filesUnderParent.Remove(filePath);
                    // Empty folder sets are dropped, so a folder key exists only while it has
                    // tracked files.
                    if (filesUnderParent.Count == 0)
                    {
                        parentToCreatedFilesMap.Remove(parentDirPath);
                    }
                }
            }
        }

        private void RemoveFileCreationEntriesByFolderPath(string folderPath)
        {
            ISet<string> createdFilesUnderPath;
            if (!parentToCreatedFilesMap.TryGetValue(folderPath, out createdFilesUnderPath))
            {
                return;
            }

            // The folder's own key is removed before the loop, so RemoveFileCreationEntry never
            // alters the set that is being enumerated. Other ancestor folders are still cleaned up
            // per file.
            parentToCreatedFilesMap.Remove(folderPath);
            foreach (var filePath in createdFilesUnderPath)
            {
                RemoveFileCreationEntry(filePath);
            }
        }

        private void CleanUpCreatedFilesEntries(long maxTicks, TimeSpan durationSinceLastMessage)
        {
            if (createdFileToTimestampMap.Count == 0)
            {
                return;
            }

            // Paths are gathered first and removed afterwards, because removing from a Dictionary
            // during its enumeration throws.
            var toBeRemoved = new List<string>();

            foreach (var pair in createdFileToTimestampMap)
            {
                // Expiry uses the inherited five-argument NotExpired, measured against the batch's
                // last ticks and the time since the last message.
                if (!NotExpired(maxTicks, durationSinceLastMessage, pair.Value, MAX_LIFESPAN, featureManager))
                {
                    toBeRemoved.Add(pair.Key);
                }
            }

            foreach (var path in toBeRemoved)
            {
                RemoveFileCreationEntry(path);
            }
        }

        private void RecordFileDeletionMetrics(MetricsReport report, string filePath, long deleteEntryCreationTicks)
        {
            if (!createdFileToTimestampMap.ContainsKey(filePath))
            {
                return;
            }

            var createEntryCreationTicks = createdFileToTimestampMap[filePath];

            // For example, a create at tick 0 followed by a delete 90 seconds later (900,000,000
            // ticks) is recorded, while a delete at 150 seconds is skipped.
            if (!NotExpired(createEntryCreationTicks, deleteEntryCreationTicks))
            {
                return;
            }

            TimeSpan timeBetweenCreateDelete = TimeSpan.FromTicks(deleteEntryCreationTicks - createEntryCreationTicks);
            LOG.InfoFormat("TimeDiff for path: {0} is {1}", filePath, timeBetweenCreateDelete.TotalMilliseconds);
            report.AddDuration(TIME_TILL_FILE_DELETION_METRIC, timeBetweenCreateDelete);
        }

        private bool NotExpired(long previousEntryCreationTicks, long currentEntryCreationTicks)
        {
            // The comparison is strict: a gap of exactly two minutes counts as expired.
            return currentEntryCreationTicks - previousEntryCreationTicks < MAX_LIFESPAN.Ticks;
        }
    }
}
