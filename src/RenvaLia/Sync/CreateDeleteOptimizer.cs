using RenvaLia.FeatureManager;
using IxbeRex;
using IxbeRex.Metrics;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Sync
{
    public class CreateDeleteOptimizer : BaseOptimizer
    {
        private readonly bool performEliding;
        private readonly IFeatureManager featureManager;
        private readonly TimeSpan createDeleteTimeout;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(CreateDeleteOptimizer));
        private static readonly TimeSpan CREATE_DELETE_TIMEOUT = TimeSpan.FromSeconds(25);
        internal static readonly string SKIPPED_SYNTHETIC_ENTRIES_METRIC = "SkippedSyntheticEntries";

        private long maxTicks = long.MinValue;                                  // Creation ticks of the last entry in the batch
        private TimeSpan durationSinceLastMessage = TimeSpan.Zero;              // Time since the last message, or the timeout when messages can't be deferred

        public CreateDeleteOptimizer(bool performEliding, IFeatureManager featureManager) : this(performEliding, featureManager, CREATE_DELETE_TIMEOUT) {}

        internal CreateDeleteOptimizer(bool performEliding, IFeatureManager featureManager, TimeSpan createDeleteTimeout)
        {
            this.performEliding = performEliding;
            this.featureManager = featureManager;
            this.createDeleteTimeout = createDeleteTimeout;
        }

        public override void Optimize(IList<OptimizedEntry> entries, TimeSpan durationSinceLastMessage, MetricsReport report, bool canDeferMessages)
        {
            if (!performEliding)
            {
                return;
            }

            MetricsUtils.Instrument(report, nameof(CreateDeleteOptimizer), () =>
            {
                if (!featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.PerformCreateDeleteOptimization))
                {
                    LOG.Info("Skipping optimization because feature is not enabled");
                    return;
                }

                if (entries.Count == 0)
                {
                    return;
                }

                // Reset the per-batch state
                InitializeState();

                // Max number of ticks in entries
                maxTicks = entries[entries.Count - 1].Entry.CreationTicks;

                // Calculate relevant features
                this.durationSinceLastMessage = canDeferMessages ? durationSinceLastMessage : createDeleteTimeout;

                // Process journal entries in the order they were observed locally
                for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
                {
                    OptimizedEntry entry = entries[entryIndex];

                    tempEntriesList.Add(entry);

                    // Check if this entry was synthetic
                    ProcessSyntheticEntry(entry, entryIndex);

                    Actions action = entry.Entry.Action;

                    string currentPath = entry.Entry.CurrentPath;
                    string previousPath = entry.Entry.PreviousPath;

                    switch (action)
                    {
                        // File creation
                        case Actions.Create:
                        case Actions.CreateLocal:
                            AddFileCreationEntry(entry, entryIndex);
                            continue;

                        // Folder creation
                        case Actions.CreateFolder:
                        case Actions.CreateLocalFolder:
                            AddFolderCreationEntry(entry, entryIndex);
                            continue;
                        // File update
                        case Actions.Update:
                            UpdateActionHanlder(entry);
                            continue;

                        // Move File
                        case Actions.Move:
                            MoveActionHandler(entry);
                            continue;

                        // Move folder
                        case Actions.MoveFolder:
                            // Performing folder move cannot elide create/delete of contained files and sub-folders
                            MoveFolderActionHandler(entry);
                            continue;

                        // File deletion
                        case Actions.Delete:
                            // Handle file deletion
                            CreateDeleteFileMatching(entry, entryIndex);
                            continue;

                        // Folder deletion
                        case Actions.DeleteFolder:
                            DeleteFolderActionHandler(entry, entryIndex);
                            continue;

                        default:
                            continue;
                    }
                }

                if (createEntryMetadataList.Count == 0)
                {
                    return;
                }

                // Elide creates where there wasn't a paired delete and
                // update synthetic entries where necessary and repopulate
                // the entries list with the remaining entries
                PerformElidingAndRepopulateEntriesList(entries, report);

                ClearState();
            }, false);
        }

        /* Update Action Handler */
        private void UpdateActionHanlder(OptimizedEntry entry)
        {
            string filePath = entry.Entry.CurrentPath;

            // Check if there was a corresponding create entry preceding the update
            if (fileCreationPathToCreatedEntryMetadataMap.ContainsKey(filePath))
            {
                // Remember the update with the create so that it is elided together with the create
                fileCreationPathToCreatedEntryMetadataMap[filePath].UpdateEntries.Add(entry);
            }
        }

        /* Move Action Handler */
        private void MoveActionHandler(OptimizedEntry entry)
        {
            string destinationPath  = entry.Entry.CurrentPath; // Destination Path
            string sourcePath       = entry.Entry.PreviousPath; // Source Path

            // When we find a file move, we invalidate prior create entry corresponding to
            // both source and destination as well as invalidate create folder entries corresponding
            // to the ancestors of both source and destination. Since a file move modifies both source and destination
            // parent, we invalidate entries for parent for both source and destination.
            RemoveFileCreationEntry(destinationPath);
            RemoveFileCreationEntry(sourcePath);
            RemoveFolderCreationEntriesByChildFolderPath(Path.GetDirectoryName(destinationPath));
            RemoveFolderCreationEntriesByChildFolderPath(Path.GetDirectoryName(sourcePath));
        }

        /* Move Folder Action Handler */
        private void MoveFolderActionHandler(OptimizedEntry entry)
        {
            // When we find a folder move, we invalidate prior create entry corresponding to
            // both source and destination including all the descendants (files and folders) of the source.
            // We also invalidate create folder entries corresponding to the ancestors of both source and destination.
            // Since a folder move modifies both source and destination
            // parent, we invalidate entries for parent for both source and destination.
            string destinationPath = entry.Entry.CurrentPath; // Destination Path
            string sourcePath       = entry.Entry.PreviousPath; // Source Path

            RemoveFileCreationEntriesByParentsFolderPath(sourcePath);
            RemoveFolderCreationEntriesByParentsFolderPath(sourcePath);
            RemoveFolderCreationEntry(sourcePath);
            RemoveFolderCreationEntry(destinationPath);
            RemoveFolderCreationEntriesByChildFolderPath(Path.GetDirectoryName(destinationPath));
            RemoveFolderCreationEntriesByChildFolderPath(Path.GetDirectoryName(sourcePath));
        }

        /* Delete Folder Action Handler */
        private void DeleteFolderActionHandler(OptimizedEntry entry, int entryIndex)
        {
            // When we find a folder delete, we invalidate prior create entry corresponding to folder and
            // including all the descendants (files and folders). We also need to check for a preceding
            // create folder entry corresponding to the folder being deleted.
            string folderPath = entry.Entry.CurrentPath;
            RemoveFileCreationEntriesByParentsFolderPath(folderPath);
            RemoveFolderCreationEntriesByParentsFolderPath(folderPath);

            // Check if there was a corresponding create folder entry preceding the
            // delete entry and pair it for eliding.
            CreateDeleteFolderMatching(entry, entryIndex);
        }

        /* Create Delete File */
        private void CreateDeleteFileMatching(OptimizedEntry entry, int entryIndex)
        {
            CreateDeleteMatching(entry, entryIndex, fileCreationPathToCreatedEntryMetadataMap, fileCreationPathToParentsMap,
                parentToFileCreationPathsMap);
        }

        /* Create Delete Folder*/
        private void CreateDeleteFolderMatching(OptimizedEntry entry, int entryIndex)
        {
            CreateDeleteMatching(entry, entryIndex, folderCreationPathToCreatedEntryMetadataMap, folderCreationPathToParentsMap,
                parentToFolderCreationPathsMap);
        }

        /* Create delete folder*/
        private void CreateDeleteMatching(OptimizedEntry entry, int entryIndex,
                                          Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                          Dictionary<string, ISet<string>> creationPathToParentsMap,
                                          Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            string creationPath = entry.Entry.CurrentPath;
            // ASSUMPTION: Delete entry corresponds to a file/folder path that was created in one of the earlier entries or the latest entry
            if (!creationPathToCreatedEntryMetadataMap.ContainsKey(creationPath)) // If we don't find a create for this path, ignore the delete
            {
                return;
            }

            bool deleteEntryFound = false;
            CreateEntryMetadata createEntryMetadata = creationPathToCreatedEntryMetadataMap[creationPath];

            // Determine if its permissible to remove this matching create/delete pair
            if (NotExpired(createEntryMetadata.CreateEntry, entry))
            {
                deleteEntryFound = true;
                createEntryMetadata.DeleteEntry = entry;
                createEntryMetadata.DeleteEntryIndex = entryIndex;
            }

            // The path is no longer tracked. When a paired delete was found, the create entry metadata
            // stays in the all entries list so that the pair can be processed for eliding.
            RemoveCreationEntry(creationPath, creationPathToCreatedEntryMetadataMap, creationPathToParentsMap, parentToCreationPathsMap, deleteEntryFound);
        }

        // Elide creates where there wasn't a paired delete and update synthetic entries where necessary and repopulate
        // the entries list with the remaining entries
        private void PerformElidingAndRepopulateEntriesList(IList<OptimizedEntry> entries, MetricsReport report)
        {
            // Elide any necessary synthetic entries and
            // save any entries that can be potentially elided
            int deferrerEntryIndex = GetDeferrerEntryIndex();

            ProcessCreateEntryMetadataList(deferrerEntryIndex);

            // If no entries were deferred and the elidable entries list is empty,
            // then we don't need to repopulate the entries list
            if (deferrerEntryIndex == int.MaxValue && elidableEntries.Count == 0)
            {
                return;
            }

            // Repopulate entries list
            RePopulateEntriesList(entries, deferrerEntryIndex);

            // Log and emit metrics for synthetic entries that were neither processed nor part of the deferred and elidable list
            LogAndEmitMetricsForSkippedSyntheticEntries(deferrerEntryIndex, report);
        }

        private void ProcessCreateEntryMetadataList(int deferrerEntryIndex)
        {
            foreach (CreateEntryMetadata createEntryMetadata in createEntryMetadataList)
            {
                if (createEntryMetadata.CreateEntryIndex >= deferrerEntryIndex)
                {
                    break;
                }

                // Check if this is a candidate for conversion to elided/synthetic NoOp entries
                if (createEntryMetadata.DeleteEntry != null && createEntryMetadata.DeleteEntryIndex <= deferrerEntryIndex)
                {
                    // This operation can be potentially replaced by a synthetic NoOp and will potentially be elided as well
                    PopulateElidableAndNoOpEntries(createEntryMetadata);
                }
            }
        }

        private void RePopulateEntriesList(IList<OptimizedEntry> entries, int deferrerEntryIndex)
        {
            entries.Clear();

            int numEntries = Math.Min(deferrerEntryIndex, tempEntriesList.Count);
            for (int entryIndex = 0; entryIndex < numEntries; entryIndex++)
            {
                OptimizedEntry journalEntryToAdd = tempEntriesList[entryIndex];

                // If this is a synthetic NoOp to be added, we'll use it instead of the original delete
                // otherwise, we'll discard the entry if it was elidable or add the original
                if (deleteToNoOpEntryMap.ContainsKey(journalEntryToAdd))
                {
                    entries.Add(deleteToNoOpEntryMap[journalEntryToAdd]);
                }
                else if (!elidableEntries.Contains(journalEntryToAdd))
                {
                    entries.Add(journalEntryToAdd);
                }
            }
        }

        /// <summary>
        /// Adds the create and delete entries to the elidable list and adds a corresponding synthetic entry to the noop
        /// map. Also populates the elided entries for both the entries.
        /// </summary>
        /// <param name="createEntryMetadata">Metadata for the create entry</param>
        private void PopulateElidableAndNoOpEntries(CreateEntryMetadata createEntryMetadata)
        {
            // Make a note of create entry and create a conversion object
            OptimizedEntry createEntry = createEntryMetadata.CreateEntry;

            // Create a new synthetic NoOp using the delete attributes
            OptimizedEntry deleteEntry = createEntryMetadata.DeleteEntry;

            // The synthetic NoOp takes the creation ticks of the delete entry and the path, file id
            // and attributes of the create entry.
            JournalEntry deleteJournalEntry = deleteEntry.Entry;
            JournalEntry createJournalEntry = createEntry.Entry;
            OptimizedEntry noOpSynthetic = new OptimizedEntry(new JournalEntry(deleteJournalEntry.CreationTicks,
                                                                               createJournalEntry.MetricsReport.MetricsReporter.CreateReport("syntheticNoOp"),
                                                                               createJournalEntry.FileId, Actions.NoOp, createJournalEntry.CurrentPath,
                                                                               createJournalEntry.Attributes, false), true, GetGroupNumber(createEntry));

            // Remember the create and that it was elidable
            elidableEntries.Add(createEntry);

            // Elide the original entries with the synthetic entry
            noOpSynthetic.Elide(createEntry);

            foreach (OptimizedEntry updateEntry in createEntryMetadata.UpdateEntries)
            {
                elidableEntries.Add(updateEntry);
                noOpSynthetic.Elide(updateEntry);
            }

            // Remember the 'delete to noop' conversion
            deleteToNoOpEntryMap[deleteEntry] = noOpSynthetic;

            // Elide the original delete entry
            noOpSynthetic.Elide(deleteEntry);

            LOG.InfoFormat("Converted [{0}, {1}] into [{2}]", createEntry.Entry, deleteEntry.Entry, noOpSynthetic.Entry);
        }

        private int GetGroupNumber(OptimizedEntry createEntry)
        {
            if (createEntry.IsSynthetic)
            {
                return createEntry.GroupNumber;
            }

            return ++groupNumber;
        }

        /// <summary>
        /// Finds the index of the first deferred entry. Entries from this index onwards are not processed.
        /// </summary>
        /// <returns></returns>
        private int GetDeferrerEntryIndex()
        {
            if (deferrerEntriesList.Count == 0)
            {
                // There are no create entries that can defer.
                // The entire list can be processed
                return int.MaxValue;
            }

            // The first create entry that can defer, defers all entries that follow.
            int deferrerEntryIndex = deferrerEntriesList.First.Value.CreateEntryIndex;

            // Go through earlier create entries and check whether one of them has to defer instead
            foreach (CreateEntryMetadata createEntryMetadata in createEntryMetadataList)
            {
                if (createEntryMetadata.CreateEntryIndex >= deferrerEntryIndex)
                {
                    // We have crossed the candidates for eliding. Break and return the deferred index
                    break;
                }

                if (createEntryMetadata.CanBeDeferred && createEntryMetadata.DeleteEntry != null && createEntryMetadata.DeleteEntryIndex > deferrerEntryIndex)
                {
                    // The paired delete of this earlier create lies beyond the deferred index, so this create
                    // defers the entries from its own index onwards to keep the observed ordering.
                    deferrerEntryIndex = createEntryMetadata.CreateEntryIndex;
                    break;
                }
            }

            return deferrerEntryIndex;
        }

        private void AddFileCreationEntry(OptimizedEntry createEntry, int createEntryIndex)
        {
            AddCreationEntry(createEntry, createEntryIndex, fileCreationPathToCreatedEntryMetadataMap,
                fileCreationPathToParentsMap, parentToFileCreationPathsMap);
        }

        private void AddFolderCreationEntry(OptimizedEntry createEntry, int createEntryIndex)
        {
            AddCreationEntry(createEntry, createEntryIndex, folderCreationPathToCreatedEntryMetadataMap,
                folderCreationPathToParentsMap, parentToFolderCreationPathsMap);
        }

        private void AddCreationEntry(OptimizedEntry createEntry, int createEntryIndex,
                                                 Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                                 Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                 Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            string creationPath = createEntry.Entry.CurrentPath;

            // Remove previous entry for this path if there was one
            if (creationPathToCreatedEntryMetadataMap.ContainsKey(creationPath))
            {
                RemoveCreationEntry(creationPath, creationPathToCreatedEntryMetadataMap, creationPathToParentsMap, parentToCreationPathsMap);
            }

            bool sayImmediateDeleteExpected = NotExpired(maxTicks, durationSinceLastMessage, createEntry.Entry.CreationTicks, createDeleteTimeout, featureManager);
            CreateEntryMetadata createEntryMetadata = new CreateEntryMetadata(createEntry, createEntryIndex, sayImmediateDeleteExpected);

            AddEntriesAssociatedWithPath(createEntryMetadata, creationPathToCreatedEntryMetadataMap, creationPathToParentsMap, parentToCreationPathsMap);

            AddDeferredEntryInfo(createEntryMetadata);

            AddCreateEntryMetadaInfoToAllEntriesList(createEntryMetadata);
        }

        private void AddEntriesAssociatedWithPath(CreateEntryMetadata createEntryMetadata,
                                                          Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                                          Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                          Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            string creationPath = createEntryMetadata.CreateEntry.Entry.CurrentPath;

            // Add the create entry information for the new create entry
            creationPathToCreatedEntryMetadataMap[creationPath] = createEntryMetadata;

            // Add the parents folders
            AddParentsInfoOnCreation(creationPath, creationPathToParentsMap, parentToCreationPathsMap);
        }

        private void AddParentsInfoOnCreation(string creationPath,
                                                      Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                      Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            // Add the create entry to the map based on its parent folders
            ISet<string> parents = new HashSet<string>();
            for (string parentPath = Path.GetDirectoryName(creationPath);
                     !Constants.MY_DOCUMENTS_PATH.Equals(parentPath) &&
                     !Constants.SHARED_WITH_ME_PATH.Equals(parentPath) &&
                     !Constants.ROOT_RELATIVE_PATH.Equals(parentPath);
                      parentPath = Path.GetDirectoryName(parentPath))
            {
                parents.Add(parentPath);

                ISet<string> createFileOrFolderPaths;
                if (!parentToCreationPathsMap.TryGetValue(parentPath, out createFileOrFolderPaths))
                {
                    createFileOrFolderPaths = new HashSet<string>();
                }

                // Add the new create entry path corresponding to this parent
                createFileOrFolderPaths.Add(creationPath);
                parentToCreationPathsMap[parentPath] = createFileOrFolderPaths;
            }

            // Add the relevant parents to this path
            creationPathToParentsMap[creationPath] = parents;
        }

        private void AddDeferredEntryInfo(CreateEntryMetadata createEntryMetadata)
        {
            // Add the create entry to the end of the deferrer entries list
            if (!createEntryMetadata.CanBeDeferred)
            {
                return;
            }

            LinkedListNode<CreateEntryMetadata> deferringEntryNode = new LinkedListNode<CreateEntryMetadata>(createEntryMetadata);
            deferrerEntriesList.AddLast(deferringEntryNode);
            entryIndexToDeferrerEntryMap[createEntryMetadata.CreateEntryIndex] = deferringEntryNode;
        }

        private void AddCreateEntryMetadaInfoToAllEntriesList(CreateEntryMetadata createEntryMetadata)
        {
            // Add the create entry to the end of the create entry metadata list
            LinkedListNode<CreateEntryMetadata> deferringEntryNode = new LinkedListNode<CreateEntryMetadata>(createEntryMetadata);
            createEntryMetadataList.AddLast(deferringEntryNode);
            entryIndexToCreateEntryMetadataMap[createEntryMetadata.CreateEntryIndex] = deferringEntryNode;
        }

        private void RemoveFileCreationEntry(string creationPath, bool deleteEntryFound = false)
        {
            RemoveCreationEntry(creationPath, fileCreationPathToCreatedEntryMetadataMap, fileCreationPathToParentsMap,
                parentToFileCreationPathsMap, deleteEntryFound);
        }

        private void RemoveFolderCreationEntry(string creationPath, bool deleteEntryFound = false)
        {
            RemoveCreationEntry(creationPath, folderCreationPathToCreatedEntryMetadataMap, folderCreationPathToParentsMap,
                parentToFolderCreationPathsMap, deleteEntryFound);
        }

        private void RemoveCreationEntry(string creationPath,
                                                   Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                                   Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                   Dictionary<string, ISet<string>> parentToCreationPathsMap,
                                                   bool deleteEntryFound = false)
        {
            if (string.IsNullOrWhiteSpace(creationPath))
            {
                return;
            }

            if (!creationPathToCreatedEntryMetadataMap.ContainsKey(creationPath))
            {
                return;
            }

            int createEntryIndex = creationPathToCreatedEntryMetadataMap[creationPath].CreateEntryIndex;

            // Remove the creation path to entry metadata, creation path to parents and the parent to creationPath mapping
            RemoveEntriesAssociatedWithPath(creationPath, creationPathToCreatedEntryMetadataMap, creationPathToParentsMap, parentToCreationPathsMap);

            // Remove the deferred entry info corresponding to this create entry
            RemoveDeferredEntryInfo(createEntryIndex);

            // Remove the info associated with the entries list
            RemoveCreateEntryMetadaInfoFromAllEntriesList(createEntryIndex, deleteEntryFound);

        }

        private void RemoveEntriesAssociatedWithPath(string creationPath,
                                                             Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                                             Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                             Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            // Remove the creation entry from the map
            creationPathToCreatedEntryMetadataMap.Remove(creationPath);

            // Remove the list of parents and the corresponding updated parent to created path/created folder path map
            ISet<string> parents = creationPathToParentsMap[creationPath];
            creationPathToParentsMap.Remove(creationPath);
            foreach (string parent in parents)
            {
                if (parentToCreationPathsMap.ContainsKey(parent))
                {
                    ISet<string> createFileOrFolderPaths = parentToCreationPathsMap[parent];
                    createFileOrFolderPaths.Remove(creationPath);
                    if (createFileOrFolderPaths.Count == 0)
                    {
                        parentToCreationPathsMap.Remove(parent);
                    }
                }
            }
        }

        private void RemoveDeferredEntryInfo(int createEntryIndex)
        {
            if (!entryIndexToDeferrerEntryMap.ContainsKey(createEntryIndex))
            {
                return;
            }

            LinkedListNode<CreateEntryMetadata> linkedListNode = entryIndexToDeferrerEntryMap[createEntryIndex];
            deferrerEntriesList.Remove(linkedListNode);

            entryIndexToDeferrerEntryMap.Remove(createEntryIndex);
        }

        private void RemoveCreateEntryMetadaInfoFromAllEntriesList(int createEntryIndex, bool deleteEntryFound)
        {
            // Create entries with a paired delete stay in the create entry metadata list
            // so that they can be processed for eliding.
            if(deleteEntryFound)
            {
                return;
            }

            LinkedListNode<CreateEntryMetadata> linkedListNode = entryIndexToCreateEntryMetadataMap[createEntryIndex];
            createEntryMetadataList.Remove(linkedListNode);

            entryIndexToCreateEntryMetadataMap.Remove(createEntryIndex);
        }

        private void RemoveFileCreationEntriesByParentsFolderPath(string folderPath)
        {
            RemoveCreationEntriesByParentsFolderPath(folderPath, fileCreationPathToCreatedEntryMetadataMap,
                fileCreationPathToParentsMap, parentToFileCreationPathsMap);
        }

        private void RemoveFolderCreationEntriesByParentsFolderPath(string folderPath)
        {
            RemoveCreationEntriesByParentsFolderPath(folderPath, folderCreationPathToCreatedEntryMetadataMap,
                folderCreationPathToParentsMap, parentToFolderCreationPathsMap);
        }

        private void RemoveCreationEntriesByParentsFolderPath(string folderPath,
                                                                      Dictionary<string, CreateEntryMetadata> creationPathToCreatedEntryMetadataMap,
                                                                      Dictionary<string, ISet<string>> creationPathToParentsMap,
                                                                      Dictionary<string, ISet<string>> parentToCreationPathsMap)
        {
            ISet<string> creationPaths;
            if (!parentToCreationPathsMap.TryGetValue(folderPath, out creationPaths))
            {
                return;
            }

            // Remove the parent to created path map as we are removing the create entries
            parentToCreationPathsMap.Remove(folderPath);

            foreach (string creationPath in creationPaths)
            {
                RemoveCreationEntry(creationPath, creationPathToCreatedEntryMetadataMap, creationPathToParentsMap, parentToCreationPathsMap);
            }
        }

        private void RemoveFolderCreationEntriesByChildFolderPath(string folderPath)
        {
            // Remove the create folder operations for the folder and all its ancestors
            // up to the top level folders.
            for (string parentPath = folderPath;
                     !Constants.MY_DOCUMENTS_PATH.Equals(parentPath) &&
                     !Constants.SHARED_WITH_ME_PATH.Equals(parentPath) &&
                     !Constants.ROOT_RELATIVE_PATH.Equals(parentPath);
                      parentPath = Path.GetDirectoryName(parentPath))
            {
                RemoveFolderCreationEntry(parentPath);
            }
        }

        private void ProcessSyntheticEntry(OptimizedEntry entry, int entryIndex)
        {
            if (!entry.IsSynthetic)
            {
                return;
            }

            // Get the group number
            int entryGroupNumber = entry.GroupNumber;

            // We need to have this group number in mind when creating new elides
            if (groupNumber < entryGroupNumber)
            {
                groupNumber = entryGroupNumber;
            }

            // Get the list of journal entries associated with the group
            List<Tuple<int, OptimizedEntry>> indexJournalEntryPairs;
            if (!groupNumberToEntriesMap.TryGetValue(entryGroupNumber, out indexJournalEntryPairs))
            {
                indexJournalEntryPairs = new List<Tuple<int, OptimizedEntry>>();
            }

            // Add this journal entry to the index journal entry pair group
            indexJournalEntryPairs.Add(new Tuple<int, OptimizedEntry>(entryIndex, entry));

            // Replace the list in the map
            groupNumberToEntriesMap[entryGroupNumber] = indexJournalEntryPairs;
        }

        private void LogAndEmitMetricsForSkippedSyntheticEntries(int deferredEntryIndex, MetricsReport report)
        {
            if (deferredEntryIndex == int.MaxValue)
            {
                // We were able to process the entire list
                // No entries to skip
                return;
            }

            int skippedSyntheticEntriesCount = 0;
            foreach (KeyValuePair<int, List<Tuple<int, OptimizedEntry>>> keyValuePair in groupNumberToEntriesMap)
            {
                bool lastSyntheticEntryProcessed = false;       // Is the last synthetic entry in the group processed?
                foreach (Tuple<int, OptimizedEntry> tuple in keyValuePair.Value)
                {
                    int entryIndex = tuple.Item1;
                    if (entryIndex < deferredEntryIndex)
                    {
                        // This was processed
                        lastSyntheticEntryProcessed = true;
                    }
                    else
                    {
                        // If the previous synthetic entry in the group was not processed
                        // this wasn't skipped because it is deferred together with the group
                        if (!lastSyntheticEntryProcessed)
                        {
                            break;
                        }

                        // This was skipped
                        LOG.InfoFormat("Synthetic entry from group: {0} at index: {1} with messageId: {2} skipped", keyValuePair.Key, entryIndex,
                            tuple.Item2);
                        skippedSyntheticEntriesCount++;
                    }
                }
            }

            // Emit a metric if necessary
            if (skippedSyntheticEntriesCount > 0)
            {
                report.AddCount(SKIPPED_SYNTHETIC_ENTRIES_METRIC, skippedSyntheticEntriesCount);
            }
        }

        private bool NotExpired(OptimizedEntry previous, OptimizedEntry current)
        {
            return (current.Entry.CreationTicks - previous.Entry.CreationTicks) < createDeleteTimeout.Ticks;
        }

        private void InitializeState()
        {
            tempEntriesList = new List<OptimizedEntry>();
            fileCreationPathToCreatedEntryMetadataMap = new Dictionary<string, CreateEntryMetadata>();
            fileCreationPathToParentsMap = new Dictionary<string, ISet<string>>();
            parentToFileCreationPathsMap = new Dictionary<string, ISet<string>>();
            folderCreationPathToCreatedEntryMetadataMap = new Dictionary<string, CreateEntryMetadata>();
            folderCreationPathToParentsMap = new Dictionary<string, ISet<string>>();
            parentToFolderCreationPathsMap = new Dictionary<string, ISet<string>>();
            deferrerEntriesList = new LinkedList<CreateEntryMetadata>();
            entryIndexToDeferrerEntryMap = new Dictionary<int, LinkedListNode<CreateEntryMetadata>>();
            createEntryMetadataList = new LinkedList<CreateEntryMetadata>();
            entryIndexToCreateEntryMetadataMap = new Dictionary<int, LinkedListNode<CreateEntryMetadata>>();
            elidableEntries = new HashSet<OptimizedEntry>();
            deleteToNoOpEntryMap = new Dictionary<OptimizedEntry, OptimizedEntry>();
            groupNumber = 0;
            groupNumberToEntriesMap = new Dictionary<int, List<Tuple<int, OptimizedEntry>>>();
        }

        private void ClearState()
        {
            tempEntriesList = null;
            fileCreationPathToCreatedEntryMetadataMap = null;
            fileCreationPathToParentsMap = null;
            parentToFileCreationPathsMap = null;
            folderCreationPathToCreatedEntryMetadataMap = null;
            folderCreationPathToParentsMap = null;
            parentToFolderCreationPathsMap = null;
            deferrerEntriesList = null;
            entryIndexToDeferrerEntryMap = null;
            createEntryMetadataList = null;
            entryIndexToCreateEntryMetadataMap = null;
            elidableEntries = null;
            deleteToNoOpEntryMap = null;
            groupNumberToEntriesMap = null;
        }

        private IList<OptimizedEntry> tempEntriesList;                                          // Copy of the entries of the current batch in their original order
        private Dictionary<string, CreateEntryMetadata> fileCreationPathToCreatedEntryMetadataMap;         // Maps the file creation path to create entry metadata
        private Dictionary<string, ISet<string>> fileCreationPathToParentsMap;                  // Maps the file creation path to its parents (To aid quicker backward browsing)
        private Dictionary<string, ISet<string>> parentToFileCreationPathsMap;                  // Maps each ancestor folder of a file creation path to the file creation paths below it
        private Dictionary<string, CreateEntryMetadata> folderCreationPathToCreatedEntryMetadataMap;       // Maps the folder creation path to create entry metadata
        private Dictionary<string, ISet<string>> folderCreationPathToParentsMap;                // Maps the folder creation path to its parents (To aid quicker backward browsing)
        private Dictionary<string, ISet<string>> parentToFolderCreationPathsMap;                // Maps each ancestor folder of a folder creation path to the folder creation paths below it
        private LinkedList<CreateEntryMetadata> deferrerEntriesList;                            // A list of create entries that can defer the entries following the create
        private Dictionary<int, LinkedListNode<CreateEntryMetadata>> entryIndexToDeferrerEntryMap;          // Maps the create entry index to the create entry metadata that allows one to remove the create entry metadata from the deferred entries list
        private LinkedList<CreateEntryMetadata> createEntryMetadataList;                        // A list containing all the create entries in the current batch
        private Dictionary<int, LinkedListNode<CreateEntryMetadata>> entryIndexToCreateEntryMetadataMap;   // Maps the create entry index to the create entry metadata that allows one to remove the create entry metadata from the all entries list
        private ISet<OptimizedEntry> elidableEntries;                                               // For non-delete entries that need to be removed because of a delete where it preceded
        private Dictionary<OptimizedEntry,OptimizedEntry> deleteToNoOpEntryMap;                     // Maps the old delete operation to a replacement synthetic noop
        private int groupNumber;                                                                    // Assigns a new synthetic group number, everytime a new synthetic is added
        private Dictionary<int, List<Tuple<int, OptimizedEntry>>> groupNumberToEntriesMap;                // Maps each synthetic group to its synthetic entries and their index in the batch

        private class CreateEntryMetadata
        {
            public CreateEntryMetadata(OptimizedEntry createEntry, int createEntryIndex, bool sayImmediateDeleteExpected)
            {
                CreateEntry = createEntry;
                CreateEntryIndex = createEntryIndex;
                CanBeDeferred = sayImmediateDeleteExpected;
                UpdateEntries = new List<OptimizedEntry>();
            }

            public OptimizedEntry CreateEntry { get; private set; }                             // The create entry
            public int CreateEntryIndex { get; private set; }                                   // The create entry index, captured to uniquely identify create entry
            public OptimizedEntry DeleteEntry { get; set; }                                     // This will be initially null and will be non-null when there is a paired delete
            public int DeleteEntryIndex { get; set; }                                           // The delete entry index
            public bool CanBeDeferred { get; private set; }                                           // Whether this entry can defer the entries that follow it
            public IList<OptimizedEntry> UpdateEntries { get; private set; }                    // All the update entries associated with this create entry
        }
    }
}
