/*
 * Wraps caller-supplied write, content-swap and attribute actions with the bookkeeping that
 * follows a content change. For each affected file it holds a reference from
 * AddReferenceForWriteOperation while the action runs. It then adds an Update journal entry with
 * that file id and reference, releases the reference only when the journal rejects the entry, and
 * notifies the mount-drive path. Attribute changes without a size take none of these steps and
 * only apply the change and an optional date refresh.
 */
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using RenvaLia.Cache;
using RenvaLia.FileSystem.Util;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using log4net;
using System;

namespace RenvaLia.FileSystem.Write
{
    public class WriteFileManager
    {
        private readonly IPathConverter pathConverter;
        private readonly ICacheManager cacheManager;
        private readonly IPermissionsManager permissionsManager;
        private readonly IJournal journal;
        private readonly FileSystemReferenceHelper fileSystemReferenceHelper;
        private readonly UpdateMetadataHelper updateMetadataHelper;
        private readonly INativeOperations nativeOperations;

        public WriteFileManager(IPathConverter pathConverter, ICacheManager cacheManager, IPermissionsManager permissionsManager, IJournal journal,
            FileSystemReferenceHelper fileSystemReferenceHelper, UpdateMetadataHelper updateMetadataHelper, INativeOperations nativeOperations)
        {
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.cacheManager = Objects.RequireNonNull(cacheManager);
            this.permissionsManager = Objects.RequireNonNull(permissionsManager);
            this.journal = Objects.RequireNonNull(journal);
            this.fileSystemReferenceHelper = Objects.RequireNonNull(fileSystemReferenceHelper);
            this.updateMetadataHelper = Objects.RequireNonNull(updateMetadataHelper);
            this.nativeOperations = Objects.RequireNonNull(nativeOperations);
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WriteFileManager));

        /// <summary>
        /// No permission check happens here. PerformWrite's int result is passed back through the
        /// reference callback, and an exception from PerformWrite propagates before any journal
        /// entry is made.
        /// </summary>
        public int WriteToFile(WDFileInfo wdFileInfo, MetricsReport metricsReport, Func<int> PerformWrite)
        {
            return fileSystemReferenceHelper.AddReferenceForWriteOperation(wdFileInfo, (fileId, refId) =>
            {
                int result = PerformWrite();

                if (!journal.AddEntry(new JournalEntry(metricsReport, fileId: fileId, action: Actions.Update, referenceId: refId,
                    currentPath: wdFileInfo.Path, attributes: wdFileInfo.Attributes)))
                {
                    //Only release reference if journal entry failed. Otherwise, reference is released by journal.
                    fileSystemReferenceHelper.ReleaseReference(fileId, refId);
                }

                // The notification is sent whether or not the journal accepted the entry.
                nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(wdFileInfo.Path));

                return result;
            });
        }

        /// <summary>
        /// Performs the operation of exchanging the file content between two file paths.
        /// </summary>
        public void ExchangeFileContent(WDFileInfo wdFileInfo1, WDFileInfo wdFileInfo2, MetricsReport metricsReport, Action PerformExchangeFileContent)
        {
            // References for both files are taken, nested, before the permission checks, so both
            // are held while the exchange and its journaling run.
            fileSystemReferenceHelper.AddReferenceForWriteOperation<object>(wdFileInfo1, (fileId1, refId1) =>
            {
                return fileSystemReferenceHelper.AddReferenceForWriteOperation<object>(wdFileInfo2, (fileId2, refId2) =>
                {
                    // Each path is checked separately as an Update with no target path, and a
                    // denial on either stops the exchange before PerformExchangeFileContent runs.
                    if (!permissionsManager.IsActionAllowed(Actions.Update, wdFileInfo1.Path, null, wdFileInfo1.CallerProcessName, metricsReport))
                    {
                        throw new WDFileSystemException(FileSystemErrorCode.OPERATION_NOT_PERMITTED, "Unable to write to file at path='" + wdFileInfo1.Path + "' because it is not writable");
                    }

                    if (!permissionsManager.IsActionAllowed(Actions.Update, wdFileInfo2.Path, null, wdFileInfo2.CallerProcessName, metricsReport))
                    {
                        throw new WDFileSystemException(FileSystemErrorCode.OPERATION_NOT_PERMITTED, "Unable to write to file at path='" + wdFileInfo2.Path + "' because it is not writable");
                    }

                    // The swap runs only after both permission checks pass.
                    PerformExchangeFileContent();

                    // The two journal entries are independent: a rejected first entry releases
                    // only its own reference and does not stop the second entry.
                    if (!journal.AddEntry(new JournalEntry(metricsReport, fileId: fileId1, action: Actions.Update, referenceId: refId1,
                                                           currentPath: wdFileInfo1.Path, attributes: wdFileInfo1.Attributes)))
                    {
                        //Only release reference if journal entry failed. Otherwise, reference is released by journal.
                        fileSystemReferenceHelper.ReleaseReference(fileId1, refId1);
                    }

                    if (!journal.AddEntry(new JournalEntry(metricsReport, fileId: fileId2, action: Actions.Update, referenceId: refId2,
                                                           currentPath: wdFileInfo2.Path, attributes: wdFileInfo2.Attributes)))
                    {
                        //Only release reference if journal entry failed. Otherwise, reference is released by journal.
                        fileSystemReferenceHelper.ReleaseReference(fileId2, refId2);
                    }

                    // Both paths are notified after journaling, in the same order as their
                    // entries.
                    nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(wdFileInfo1.Path));
                    nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(wdFileInfo2.Path));

                    return null;
                });
            });
        }

        /// <summary>
        /// Permission is checked before anything else, so even a change of timestamps alone is
        /// refused for a path that is not writable.
        /// </summary>
        public void SetFileAttributes(WDFileInfo wdFileInfo, WDFileAttributes wdFileAttributes, MetricsReport metricsReport, Action PerformSetFileAttributes)
        {
            if (!permissionsManager.IsActionAllowed(Actions.Update, wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport))
            {
                throw new WDFileSystemException(FileSystemErrorCode.OPERATION_NOT_PERMITTED,
                    "Unable to change file size at path='" + wdFileInfo.Path + "' because it is not writable");
            }


            // Only a size change takes a reference, journals an Update and sends a notification
            // here. Any other attribute change is applied directly.
            if (wdFileAttributes.Size.HasValue)
            {
                fileSystemReferenceHelper.AddReferenceForWriteOperation<object>(wdFileInfo, (fileId, refId) =>
                {
                    SetFileAttributesInternal(wdFileInfo, wdFileAttributes, metricsReport, PerformSetFileAttributes);

                    if (!journal.AddEntry(new JournalEntry(metricsReport, fileId: fileId, action: Actions.Update, referenceId: refId,
                        currentPath: wdFileInfo.Path, attributes: wdFileInfo.Attributes)))
                    {
                        //Only release reference if journal entry failed. Otherwise, reference is released by journal.
                        fileSystemReferenceHelper.ReleaseReference(fileId, refId);
                    }

                    nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(wdFileInfo.Path));

                    return null;
                });
            }
            else
            {
                // This path adds no journal entry. A notification can still come from the date
                // refresh when it changes the cache.
                SetFileAttributesInternal(wdFileInfo, wdFileAttributes, metricsReport, PerformSetFileAttributes);
            }
        }

        private void SetFileAttributesInternal(WDFileInfo wdFileInfo, WDFileAttributes wdFileAttributes, MetricsReport metricsReport, Action PerformSetFileAttributes)
        {
            // The attribute change is applied before the cached date is refreshed, so a failing
            // PerformSetFileAttributes leaves the cache unchanged.
            PerformSetFileAttributes();

            // Set the last modified time only if it is requested
            if (wdFileAttributes.LastModifiedTime.HasValue)
            {
                // The requested time is converted to UTC inside the helper, and failures there do
                // not reach the caller.
                updateMetadataHelper.TryUpdateLastUpdatedDate(metricsReport, wdFileInfo.Path, Optional.of(wdFileAttributes.LastModifiedTime.Value));
            }
        }
    }
}
