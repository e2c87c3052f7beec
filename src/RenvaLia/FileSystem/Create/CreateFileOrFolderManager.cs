/*
 * Guards and records the creation of a file or folder. It rejects the root path and create-in-root
 * requests, validates the path and name, and decides whether the item is local-only or must pass a
 * create permission check. The caller's PerformCreate action runs only after every check passes,
 * so a rejection leaves nothing created. Afterwards it gets a file ID for files from the hard link
 * manager and adds a journal entry whose action reflects both folder-or-file and local-or-not. By
 * default it also records a reference for the new item.
 */
using System;
using System.IO;
using RenvaLia.Cache;
using RenvaLia.StorageProvider;
using RenvaLia.Sync;
using RenvaLia.TempFiles;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.Validator;

namespace RenvaLia.FileSystem.Create
{
    public class CreateFileOrFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CreateFileOrFolderManager));

        private readonly PathValidator pathValidator;
        private readonly IResourceNameValidator resourceNameValidator;
        private readonly IPermissionsManager permissionsManager;
        private readonly ITempFilesManager tempFilesManager;
        private readonly IHardLinkManager hardLinkManager;
        private readonly IJournal journal;
        private readonly FileSystemReferenceHelper fileSystemReferenceHelper;

        public CreateFileOrFolderManager(PathValidator pathValidator, IResourceNameValidator resourceNameValidator, IPermissionsManager permissionsManager, ITempFilesManager tempFilesManager,
                                        IHardLinkManager hardLinkManager, IJournal journal, FileSystemReferenceHelper fileSystemReferenceHelper)
        {
            this.pathValidator = Objects.RequireNonNull(pathValidator);
            this.resourceNameValidator = Objects.RequireNonNull(resourceNameValidator);
            this.permissionsManager = Objects.RequireNonNull(permissionsManager);
            this.tempFilesManager = Objects.RequireNonNull(tempFilesManager);
            this.hardLinkManager = Objects.RequireNonNull(hardLinkManager);
            this.journal = Objects.RequireNonNull(journal);
            this.fileSystemReferenceHelper = Objects.RequireNonNull(fileSystemReferenceHelper);
        }

        /// <summary>
        /// takeReference defaults to true; callers that pass false get the journal entry without a
        /// reference being added.
        /// </summary>
        public void CreateFileOrFolder(WDFileInfo wdFileInfo, MetricsReport metricsReport, Action PerformCreate, bool takeReference = true)
        {
            //
            // Don't allow creating in root
            //
            if (wdFileInfo.Path == Constants.ROOT_RELATIVE_PATH)
            {
                throw new WDFileSystemException(FileSystemErrorCode.ACCESS_DENIED, "Disallowing create of the root path='" + wdFileInfo.Path + "'");
            }

            //
            // Check for create in root access
            //
            if (permissionsManager.IsCreateInRootDisallowed(wdFileInfo.Path))
            {
                throw new WDFileSystemException(FileSystemErrorCode.ACCESS_DENIED, "Unable to create " + (wdFileInfo.IsDirectory ? "folder" : "file") + " at path='" + wdFileInfo.Path + "' because it's in root.");
            }

            //
            // Validate path
            //
            pathValidator.ValidatePath(wdFileInfo.Path, wdFileInfo.IsDirectory);

            //
            // Validate name
            //
            resourceNameValidator.ValidateResourceName(wdFileInfo.Path, metricsReport);

            // Items the temp files manager classes as local-only skip the permission check below
            // entirely.
            bool treatAsLocal = tempFilesManager.TreatAsLocalOnlyFileOrFolder(wdFileInfo.Path, wdFileInfo.Attributes, wdFileInfo.CallerProcessName);

            //
            // Check parent directory mutable
            //
            if (!treatAsLocal)
            {
                if (!permissionsManager.IsActionAllowed(wdFileInfo.IsDirectory ? Actions.CreateFolder : Actions.Create,
                    wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport))
                {
                    // Fallback when the normal create is denied: a hidden or temporary item is
                    // still allowed as local if CreateLocal or CreateLocalFolder is permitted. For
                    // example, a hidden file in a folder that denies Create but allows CreateLocal
                    // goes ahead and is journaled as CreateLocal.
                    treatAsLocal = Files.IsHiddenOrTemporaryFile(wdFileInfo.Attributes, Path.GetFileName(wdFileInfo.Path))
                        && permissionsManager.IsActionAllowed(wdFileInfo.IsDirectory ? Actions.CreateLocalFolder : Actions.CreateLocal,
                                wdFileInfo.Path, null, wdFileInfo.CallerProcessName, metricsReport);

                    if (!treatAsLocal)
                    {
                        throw new WDFileSystemException(FileSystemErrorCode.ACCESS_DENIED, "Unable to create " + (wdFileInfo.IsDirectory ? "folder" : "file") + " at path='" + wdFileInfo.Path + "' because parent directory is invalid (perhaps it is Shared with me?)");
                    }
                }
            }

            //
            // Perform
            //
            PerformCreate();

            // Folders never get a file ID; files take theirs from the hard link created after
            // PerformCreate. The action combines the two flags: folder and local gives
            // CreateLocalFolder, folder alone CreateFolder, file and local CreateLocal, file alone
            // Create.
            long? fileId;
            Actions action;
            if (wdFileInfo.IsDirectory)
            {
                fileId = null;
                if (treatAsLocal)
                {
                    action = Actions.CreateLocalFolder;
                }
                else
                {
                    action = Actions.CreateFolder;
                }
            }
            else
            {
                //
                // Create hard link connection for file
                //
                fileId = hardLinkManager.CreateHardLink(wdFileInfo.Path);
                if (treatAsLocal)
                {
                    action = Actions.CreateLocal;
                }
                else
                {
                    action = Actions.Create;
                }
            }

            //
            // Update journal
            //
            journal.AddEntry(new JournalEntry(metricsReport, fileId, action, wdFileInfo.Path, wdFileInfo.Attributes, true));

            //
            // Add reference
            //
            if (takeReference)
            {
                // NO_OP_ACTION is passed because no further work is needed once the reference is
                // added; the file ID is null for folders.
                fileSystemReferenceHelper.AddReferenceForCreateOrOpen(wdFileInfo, fileId, Functions.NO_OP_ACTION);
            }
        }
    }
}
