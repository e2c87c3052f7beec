/*
 * Records a rename or move in the journal around a caller-supplied action that does the actual
 * change on disk. RenameOrMove rejects a root target, validates the new path and name, and checks
 * permission, all before PerformRenameOrMove runs. It then builds a journal entry factory tied to
 * the old and new paths and takes one of two branches. Folders get a move entry, plus a delete
 * entry when the destination was an existing empty folder and the feature is enabled. Files get a
 * hard-link file id and a reference held for the duration. RenameOrMoveFileInternal then picks
 * delete plus move, update plus delete, or a plain move, based on whether a file is overwritten
 * and on the source's cached placeholder state.
 */
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.FileSystem.Util;
using RenvaLia.FeatureManager;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.Validator;
using log4net;
using System;
using System.IO;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.FileSystem.RenameOrMove
{
    public class RenameOrMoveFileOrFolderManager
    {
        private readonly IJournal journal;
        private readonly IPathConverter pathConverter;
        private readonly IHardLinkManager hardLinkManager;
        private readonly IMetadataManager metadataManager;
        private readonly INativeOperations nativeOperations;
        private readonly IPermissionsManager permissionsManager;
        private readonly PathValidator pathValidator;
        private readonly IResourceNameValidator resourceNameValidator;
        private readonly FileSystemReferenceHelper fileSystemReferenceHelper;
        private readonly UpdateMetadataHelper updateMetadataHelper;
        private readonly IFeatureManager featureManager;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(RenameOrMoveFileOrFolderManager));

        /// <summary>
        /// Added once for each file move that lands on another existing file: the value is 1 when
        /// the source was a cached placeholder with a positive size, otherwise 0. Summing it gives
        /// that subset of overwrites.
        /// </summary>
        public static string MOVED_OVER_EXISTING_METRIC_NAME = "MovedOverExistingFile";

        /// <summary>
        /// Added once for each folder move whose destination already existed: the value is 1 when
        /// that folder was empty and DeleteWhenMovingOverExistingFolder is on, otherwise 0.
        /// </summary>
        public static string MOVED_OVER_EXISTING_FOLDER_METRIC_NAME = "MovedOverExistingFolder";

        public RenameOrMoveFileOrFolderManager(IJournal journal, IPathConverter pathConverter, IHardLinkManager hardLinkManager,
            IMetadataManager metadataManager, INativeOperations nativeOperations, IPermissionsManager permissionsManager,
            PathValidator pathValidator, IResourceNameValidator resourceNameValidator, FileSystemReferenceHelper fileSystemReferenceHelper,
            UpdateMetadataHelper updateMetadataHelper, IFeatureManager featureManager)
        {
            this.journal = Objects.RequireNonNull(journal);
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.hardLinkManager = Objects.RequireNonNull(hardLinkManager);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
            this.nativeOperations = Objects.RequireNonNull(nativeOperations);
            this.permissionsManager = Objects.RequireNonNull(permissionsManager);
            this.pathValidator = Objects.RequireNonNull(pathValidator);
            this.resourceNameValidator = Objects.RequireNonNull(resourceNameValidator);
            this.fileSystemReferenceHelper = Objects.RequireNonNull(fileSystemReferenceHelper);
            this.updateMetadataHelper = Objects.RequireNonNull(updateMetadataHelper);
            this.featureManager = featureManager;
        }

        /// <summary>
        /// Every check that throws WDFileSystemException runs before PerformRenameOrMove, so a
        /// rejected move leaves the disk and the journal untouched.
        /// </summary>
        public void RenameOrMove(WDFileInfo wdFileInfo, string newRelativePath, MetricsReport metricsReport, Action PerformRenameOrMove)
        {
            string oldRelativePath = wdFileInfo.Path;

            // The check is exact string equality against the root constant, so only that exact
            // form is rejected here.
            bool isRootNewRelativePath = newRelativePath == Constants.ROOT_RELATIVE_PATH;

            if (isRootNewRelativePath)
            {
                throw new WDFileSystemException(FileSystemErrorCode.OPERATION_NOT_PERMITTED,
                    "Unable to move a " + (wdFileInfo.IsDirectory ? "folder" : "file") + " to the root path='" + newRelativePath + "', from path='" +
                    oldRelativePath + "'");
            }

            // Validate paths
            pathValidator.ValidatePath(newRelativePath, wdFileInfo.IsDirectory);
            resourceNameValidator.ValidateResourceName(newRelativePath, metricsReport);
            
            // The same action value feeds the permission check and every entry EntryFactory
            // builds, so folder and file moves are journaled under different actions.
            Actions action = wdFileInfo.IsDirectory ? Actions.MoveFolder : Actions.Move;

            // Check Permissions
            if (!permissionsManager.IsActionAllowed(action, oldRelativePath, newRelativePath, wdFileInfo.CallerProcessName, metricsReport))
            {
                throw new WDFileSystemException(FileSystemErrorCode.OPERATION_NOT_PERMITTED,
                    "Unable to move " + (wdFileInfo.IsDirectory ? "folder" : "file") + " to '" + newRelativePath + "', from path='" +
                    oldRelativePath + "'");
            }

            // EntryFactory fixes the metrics, action, both paths and the attributes. It leaves the
            // file id, reference id, synthesizable flag and source resource info to each caller,
            // so the folder and file paths share one entry shape.
            Func<long?, string, bool, string, ResourceState?, JournalEntry> EntryFactory = (long? fileId, string refId, bool isSynthesizable,
                string resourceId, ResourceState? resourceState) =>
            {
                return
                    new JournalEntryBuilder().WithMetricsReport(metricsReport)
                    .WithFileId(fileId)
                    .WithAction(action)
                    .WithReferenceId(refId)
                    .WithCurrentPath(newRelativePath)
                    .WithPreviousPath(oldRelativePath)
                    .WithAttributes(wdFileInfo.Attributes)
                    .WithIsSynthesizable(isSynthesizable)
                    .WithSourceResourceInfo(resourceId, resourceState)
                    .Build();
            };

            if (wdFileInfo.IsDirectory)
            {
                // A folder move entry carries no file id or reference and is always marked
                // synthesizable.
                JournalEntry entry = EntryFactory(null, null, true, null, null);
                // The delete entry targets the new path, meaning the destination. It is built up
                // front but journaled only when that destination existed and was empty.
                JournalEntry deleteEntry = new JournalEntry(metricsReport, null, Actions.DeleteFolder, false,
                    newRelativePath, wdFileInfo.Attributes, true);

                RenameOrMoveFolderInternal(entry, deleteEntry, PerformRenameOrMove);

                // The mount-drive notification runs after journaling, whatever the journal result
                // was.
                nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(newRelativePath));
            }
            else
            {
                // The file id from the hard link on the old path keys the reference taken below
                // and is written into each journal entry for this move.
                long? fileId = hardLinkManager.CreateHardLink(oldRelativePath);
                string refId = null;

                // Each entry built inside the callback uses refId_param as its reference id, so
                // the journal entries and a possible ReleaseReference refer to the same reference.
                fileSystemReferenceHelper.AddReference<object>(fileId.Value, out refId, (refId_param) =>
                {
                    if(!RenameOrMoveFileInternal((synthesizable, resourceId, resourceState) =>
                    {
                        return EntryFactory(fileId, refId_param, synthesizable, resourceId, resourceState);
                    }, PerformRenameOrMove))
                    {
                        //Only release reference if journal entry failed. Otherwise, reference is released by journal.
                        fileSystemReferenceHelper.ReleaseReference(fileId.Value, refId_param);
                    }
                    
                    // An empty Optional makes the helper read the last write time from disk at the
                    // new path. This runs whether or not the journal accepted the move.
                    updateMetadataHelper.TryUpdateLastUpdatedDate(metricsReport, newRelativePath, Optional.empty<DateTime>());
                    // The returned null only satisfies the object type argument and is not used.
                    return null;
                });
            }
        }

        /// <summary>
        /// Returns only the move entry's journal result; the delete entry's result is ignored.
        /// </summary>
        private bool RenameOrMoveFolderInternal(JournalEntry entry, JournalEntry deleteEntry, Action PerformRenameOrMove)
        {
            DirectoryInfo destinationFolderInfo = new DirectoryInfo(pathConverter.ToFullPath(entry.CurrentPath));
            // Existence and emptiness must be sampled before PerformRenameOrMove, because
            // afterwards the destination holds the moved content.
            bool originallyExists = destinationFolderInfo.Exists;
            // For example, an existing destination with zero entries and the feature on gives
            // true. One file inside it, or the feature off, gives false, so no delete entry is
            // added.
            bool consideredEmpty = originallyExists && destinationFolderInfo.GetFileSystemInfos().Length == 0
                && featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.DeleteWhenMovingOverExistingFolder);

            // Perform the operation
            PerformRenameOrMove();

            if (originallyExists)
            {
                // Only recorded when a destination folder already existed, so plain moves add
                // nothing to this metric.
                entry.MetricsReport.AddCount(MOVED_OVER_EXISTING_FOLDER_METRIC_NAME, consideredEmpty ? 1 : 0);
            }

            if (consideredEmpty)
            {
                // The delete is journaled before the move, so the destination folder's removal is
                // ordered ahead of the move into that path.
                journal.AddEntry(deleteEntry);
            }

            // The caller ignores this result for folders, since no reference is held.
            return journal.AddEntry(entry);
        }

        /// <summary>
        /// moveEntryFactory takes (synthesizable, resourceId, resourceState) and fills in the fixed
        /// fields captured by EntryFactory.
        /// </summary>
        private bool RenameOrMoveFileInternal(Func<bool, string, ResourceState?, JournalEntry> moveEntryFactory, Action PerformRenameOrMove)
        {
            // The template is never journaled. It only supplies the shared fields read below for
            // the Delete and Update entries.
            JournalEntry entryTemplate = moveEntryFactory(true, null, null);
            MetricsReport report = entryTemplate.MetricsReport;
            long? fileId = entryTemplate.FileId;
            string refId = entryTemplate.ReferenceId;
            string currentPath = entryTemplate.CurrentPath;
            string previousPath = entryTemplate.PreviousPath;
            FileAttributes attributes = entryTemplate.Attributes;

            // check whether it's overwriting a file
            bool overwrite = new FileInfo(pathConverter.ToFullPath(currentPath)).Exists && !currentPath.Equals(previousPath, StringComparison.OrdinalIgnoreCase);
            // check whether only possible local changes(on client just installed) are available
            bool localChangesOnly = false;
            // overwrite is false for a case-only rename such as a.txt to A.txt. Without the
            // case-insensitive equality test, the source itself would count as an existing
            // destination.
            ResourceMetadata metadata = null;

            // The lookup uses the previous path, so the source's cached state decides
            // localChangesOnly. With no cache entry it stays false and metadata stays null.
            if (metadataManager.TryGetValue(previousPath, out metadata))
            {
                if (metadata.State == ResourceState.PLACEHOLDER)
                {
                    localChangesOnly = true;
                }

                // if file size is 0 then assume its not safe to os rename.
                if (metadata.Size <= 0)
                {
                    // A placeholder of size 0 ends up false while one of size 10 stays true. A
                    // non-placeholder is always false.
                    localChangesOnly = false;
                }
            }

            if (overwrite)
            {
                // The metric records the localChangesOnly decision before the move is performed.
                report.AddCount(MOVED_OVER_EXISTING_METRIC_NAME, localChangesOnly ? 1 : 0);
            }

            // Perform the operation
            PerformRenameOrMove();

            // Three outcomes follow. An overwrite by a positive-size placeholder gives a Delete at
            // the destination plus a move entry. Any other overwrite gives an Update at the
            // destination plus a Delete at the old path. No overwrite gives a single move entry.
            if (overwrite && localChangesOnly)
            {
                // discard all changes at destination end
                journal.AddEntry(new JournalEntry(report, null, Actions.Delete, false, currentPath, attributes, true));

                // Treat an overwriting deduced rename as a synthesizable move operation, if this feature gate is enabled
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.SynthesizeMovesOnPlaceholders))
                {
                    // metadata is non-null here, because localChangesOnly can only be true after a
                    // successful lookup.
                    return journal.AddEntry(moveEntryFactory(true, metadata.Id, metadata.State));
                }
                else
                {
                    // With the feature off, this move is journaled as not synthesizable and
                    // without source resource info.
                    return journal.AddEntry(moveEntryFactory(false, null, null));
                }
            }
            else if (overwrite)
            {
                // overwriting true but localChangesOnly false
                bool added = journal.AddEntry(new JournalEntry(report, fileId, Actions.Update, refId, currentPath, attributes));
                // This Delete at the old path has no file id or reference. Only the Update's
                // result is returned, and the caller uses it to decide whether to release the
                // reference.
                journal.AddEntry(new JournalEntry(report, null, Actions.Delete, previousPath, attributes, true));

                return added;
            }
            else
            {
                // No overwrite: the placeholder's id and state are passed only when
                // localChangesOnly holds, which also keeps the null metadata from being read.
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.SynthesizeMovesOnPlaceholders))
                {
                    // For example, a positive-size placeholder source gives (true, metadata.Id,
                    // PLACEHOLDER), while any other source gives (true, null, null).
                    return (journal.AddEntry(moveEntryFactory(true, localChangesOnly ? metadata.Id : null, localChangesOnly ? (ResourceState?)metadata.State : null)));
                }
                else
                {
                    // With the feature off, the flag is inverted: a positive-size placeholder move
                    // is journaled as not synthesizable and every other move as synthesizable.
                    return journal.AddEntry(moveEntryFactory(!localChangesOnly, null, null));
                }
            }
        }
    }
}
