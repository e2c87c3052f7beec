/*
 * Validates and performs the opening of a file or folder. It first requires the item to exist on
 * disk, then may refuse opens of non-present files by certain native processes, then reads the
 * file ID for files. The access checks and the caller's PerformOpen action are passed to
 * FileSystemReferenceHelper.AddReferenceForCreateOrOpen as one callback, so DELETE and WRITE
 * permissions are checked, and the open is performed, inside the reference step. Each failed check
 * ends in a WDFileSystemException.
 */
using System;
using System.IO;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Settings;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.FileSystem.Open
{
    public class OpenFileOrFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OpenFileOrFolderManager));

        /// <summary>
        /// Counted once each time ValidateOpenByNativeProcess refuses an open.
        /// </summary>
        public const string OPEN_FILE_SKIPPED_METRIC = "OpenFileSkippedForNativeProcess";

        private readonly IPathConverter pathConverter;
        private readonly INativeOperations nativeOperations;
        private readonly IPermissionsManager permissionsManager;
        private readonly FileSystemReferenceHelper fileSystemReferenceHelper;
        private readonly IMetadataManager metadataManager;
        private readonly IFeatureManager featureManager;
        private readonly IJournalChangeReferenceManager journalChangeManager;

        public OpenFileOrFolderManager(IPathConverter pathConverter, INativeOperations nativeOperations,
            IPermissionsManager permissionsManager, FileSystemReferenceHelper fileSystemReferenceHelper,
            IMetadataManager metadataManager, IFeatureManager featureManager, IJournalChangeReferenceManager journalChangeManager)
        {
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.nativeOperations = Objects.RequireNonNull(nativeOperations);
            this.permissionsManager = Objects.RequireNonNull(permissionsManager);
            this.fileSystemReferenceHelper = Objects.RequireNonNull(fileSystemReferenceHelper);
            this.metadataManager = metadataManager;
            this.featureManager = featureManager;
            this.journalChangeManager = journalChangeManager;
        }

        /// <summary>
        /// Only the DELETE and WRITE flags of wdDesiredAccess lead to checks here.
        /// </summary>
        public void OpenFileOrFolder(WDFileInfo wdFileInfo, WDDesiredAccess wdDesiredAccess,
            MetricsReport metricsReport, Action PerformOpen)
        {
            //
            // Check file exists
            //
            if (!wdFileInfo.IsDirectory && !File.Exists(pathConverter.ToFullPath(wdFileInfo.Path)))
            {

                // Files and folders are each checked with the matching API, so a folder found at a
                // file's path, or the reverse, also counts as not found.
                throw new WDFileSystemException(FileSystemErrorCode.FILE_NOT_FOUND, "No file found at path='" + wdFileInfo.Path + "'");
            }

            //
            // Check directory exists
            //
            if (wdFileInfo.IsDirectory && !Directory.Exists(pathConverter.ToFullPath(wdFileInfo.Path)))
            {

                throw new WDFileSystemException(FileSystemErrorCode.FILE_NOT_FOUND, "No directory found at path='" + wdFileInfo.Path + "'");
            }

            // Runs before the file ID is read, so a refused open never reaches
            // AddReferenceForCreateOrOpen.
            ValidateOpenByNativeProcess(wdFileInfo, metricsReport);

            //
            // Get FileId
            //
            long? fileId = null;
            if (!wdFileInfo.IsDirectory)
            {
                // Folders keep a null file ID; files use the native ID of their full path.
                fileId = nativeOperations.GetFileId(pathConverter.ToFullPath(wdFileInfo.Path));
            }

            //
            // Add reference
            //
            fileSystemReferenceHelper.AddReferenceForCreateOrOpen(wdFileInfo, fileId, () =>
            {
                //
                // Check DELETE
                //
                if (wdDesiredAccess.HasFlag(WDDesiredAccess.DELETE))
                {
                    // Inside the callback, a DELETE request needs Delete permission for a file or
                    // DeleteFolder permission for a folder; a denial throws before PerformOpen
                    // runs.
                    Actions actionToCheck = wdFileInfo.IsDirectory ? Actions.DeleteFolder : Actions.Delete;
                    if (!permissionsManager.IsActionAllowed(actionToCheck, wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport))
                    {
                        throw new WDFileSystemException(FileSystemErrorCode.ACCESS_DENIED, "Unable to delete " + (wdFileInfo.IsDirectory ? "folder" : "file") +" at path='" + wdFileInfo.Path + "' because it is not mutable");
                    }
                }
                
                //
                // Check WRITE
                //
                if (!wdFileInfo.IsDirectory && wdDesiredAccess.HasFlag(WDDesiredAccess.WRITE))
                {
                    // WRITE is checked only for files, as Update permission; a folder opened with
                    // WRITE skips this check.
                    if (!permissionsManager.IsActionAllowed(Actions.Update, wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport))
                    {
                        throw new WDFileSystemException(FileSystemErrorCode.ACCESS_DENIED, "Unable write to file at path='" + wdFileInfo.Path + "' because it is not writable");
                    }
                }

                //
                // Perform
                //
                PerformOpen();
            });
        }

        /*
         * For the user enhanced fallback, we do not want to open the file by a native process (any process outside Drive
         * Windows Explorer). The reason is to avoid opening a placeholder (exchange file, file being removed from drive ...),
         * so Defender doesn't scan Drive content and trigger rehydration without user interaction. This is meant to be a
         * temporary solution until we have the right fix at the Defender level.
         *
         * A placeholder may arise when a user switches from streaming to native mode. Files are represented as placeholder, until
         * they are locally hydrated (on the local FS side).
         */
        private void ValidateOpenByNativeProcess(WDFileInfo wdFileInfo, MetricsReport metricsReport)
        {
            // The check is skipped for folders, when the SkipOpenFileForNativeProcess feature is
            // off, when AppSettings.EnablePreview is set, or when native operations report that
            // preview need not be disabled for the caller. Only a file opened by such a caller
            // with the feature on goes further.
            if (wdFileInfo.IsDirectory || !featureManager.IsFeatureEnabled(FeatureName.SkipOpenFileForNativeProcess) || AppSettings.EnablePreview || !nativeOperations.ShouldDisablePreview(wdFileInfo.CallerProcessName))
            {
                return;
            }

            // The metadata check is passed to journalChangeManager.ExecuteUnlessIsReferenced,
            // which decides whether it runs for this path.
            journalChangeManager.ExecuteUnlessIsReferenced(wdFileInfo.Path, () => 
            {
                // A path with no metadata is allowed. A path whose state is anything but PRESENT,
                // such as PLACEHOLDER, is refused with DELETE_PENDING after the metric is counted.
                if (metadataManager.TryGetValue(wdFileInfo.Path, out ResourceMetadata rm) && rm.State != ResourceState.PRESENT)
                {
                    LOG.Info("Returning file not found " +
                            string.Format("as the preview is disabled for caller process: {0}", wdFileInfo.CallerProcessName) +
                            string.Format(" and the metadata state is {0}", rm.State));
                    metricsReport.AddCount(OPEN_FILE_SKIPPED_METRIC, 1);
                    throw new WDFileSystemException(FileSystemErrorCode.DELETE_PENDING, "Open file denied for path='" + wdFileInfo.Path + "'");
                }
            });
            
        }
    }
}
