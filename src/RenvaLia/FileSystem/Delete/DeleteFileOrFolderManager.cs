/*
 * Wraps the deletion of a file or folder. It captures a file's creation time, runs the caller's
 * PerformDelete action, marks a deleted placeholder in metadata when asked, and writes a delete
 * journal entry. CanBeDeleted is a separate permission query that deletes nothing.
 */
using System;
using System.IO;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.FileSystem.Delete
{
    public class DeleteFileOrFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeleteFileOrFolderManager));

        private readonly IJournal journal;
        private readonly IPathConverter pathConverter;
        private readonly IPermissionsManager permissionsManager;
        private readonly IMetadataManager metadataManager;

        /// <summary>
        /// Metric name, counted once for each placeholder file whose state Delete changes.
        /// </summary>
        internal static string PLACEHOLDER_BEING_DELETED_METRIC = "PlaceholderBeingDeleted";

        public DeleteFileOrFolderManager(IJournal journal, IPathConverter pathConverter, IPermissionsManager permissionsManager, IMetadataManager metadataManager)
        {
            this.journal = Objects.RequireNonNull(journal);
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.permissionsManager = Objects.RequireNonNull(permissionsManager);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
        }

        public void Delete(WDFileInfo wdFileInfo, MetricsReport metricsReport, Action PerformDelete, bool updateStatusOfPlaceholderBeingDeleted)
        {
            //
            // Need file creation time because cloud delete of file requires it
            //
            long? fileCreationTimeTicks = null;
            // The creation time is read before PerformDelete, while the file is still present;
            // folders carry no time.
            if (!wdFileInfo.IsDirectory)
            {
                fileCreationTimeTicks = GetFileCreationTimeTicks(wdFileInfo.Path);
            }
            

            //
            // Perform
            //
            PerformDelete();

            // The state moves to PLACEHOLDER_BEING_DELETED only when the caller asks, the item is
            // a file, metadata exists for the path and its state is PLACEHOLDER. Any other state
            // is left untouched.
            if (updateStatusOfPlaceholderBeingDeleted && !wdFileInfo.IsDirectory && metadataManager.TryGetValue(wdFileInfo.Path, out ResourceMetadata rm) && rm.State == ResourceState.PLACEHOLDER)
            {
                LOG.Info("Updating placeholder status on deletion: path='" + wdFileInfo.Path + "'");
                metricsReport.AddCount(PLACEHOLDER_BEING_DELETED_METRIC, 1);
                metadataManager.Update(wdFileInfo.Path, ResourceState.PLACEHOLDER_BEING_DELETED);
            }


            //
            // Update Journal
            // 
            Actions action = wdFileInfo.IsDirectory ? Actions.DeleteFolder : Actions.Delete;
            // The journal entry carries no file ID, and its creation ticks are null for folders or
            // when reading the time failed.
            journal.AddEntry(new JournalEntry(metricsReport, null, action, wdFileInfo.Path, wdFileInfo.Attributes, fileCreationTimeTicks, true));
        }

        public bool CanBeDeleted(WDFileInfo wdFileInfo, MetricsReport metricsReport)
        {
            Actions actionToCheck = wdFileInfo.IsDirectory ? Actions.DeleteFolder : Actions.Delete;

            //
            // Ensure mutable
            //
            return permissionsManager.IsActionAllowed(actionToCheck, wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport);
            
        }

        private long? GetFileCreationTimeTicks(string path)
        {
            // When RunSafely returns an Optional without a value, this method returns null, so the
            // delete goes ahead without a creation time.
            Optional<long> optional = Functions.RunSafely(() => File.GetCreationTime(pathConverter.ToFullPath(path)).Ticks, Optional.of("DeleteFileOrFolderManager.GetFileCreationTimeTicks"));
            if (!optional.HasValue)
            {
                return null;
            }

            return optional.Value;
        }
    }
}
