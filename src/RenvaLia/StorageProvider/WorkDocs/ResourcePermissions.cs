using C5;
using log4net;
using System;
using System.IO;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.FileSystem;
using RenvaLia.Sync;
using RenvaLia.Util;
using static IxbeRex.Constants;
using static IxbeRex.Util.Tasks;
using IxbeRex.Native;
using IxbeRex.Util;
using IxbeRex;
using IxbeRex.Metrics;

namespace RenvaLia.StorageProvider.WorkDocs {
    /// <summary>
    /// IPermissionsManager implementation that is specific to workdocs storage.
    /// </summary>
    public class WorkDocsPermissionsManager : IPermissionsManager {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WorkDocsPermissionsManager));

        internal const string LOCKED_FILE_RENAME_DENIED = "LockedFileRenameDenied"; // For metrics only

        // Reasonable cache duration given the fact that permission checks are only done when user does
        // save and update / spend lock actions.
        public const int RESOURCE_PERMISSION_CACHE_DURATION_S = 30;

        private readonly WorkDocsStorageProvider storageProvider;
        private readonly IMetadataManager metadataManager;
        private readonly LockManager lockManager;
        private readonly INativeOperations nativeOperations;

        // As long as they don't change after 30 seconds or we have network availability, there is no concern about storing these.
        private readonly CachedDictionary<String, ResourcePermissions> idToResourcePermissions;
        private readonly IPathConverter pathConverter;
        private readonly IFileSystemOperations fileSystemOperations;

        public WorkDocsPermissionsManager(WorkDocsStorageProvider storageProvider, IMetadataManager metadataManager,
            LockManager lockManager, INativeOperations nativeOperations, IPathConverter pathConverter, 
            IFileSystemOperations fileSystemOperations, ITimeProvider timeProvider = null) {
            this.storageProvider = storageProvider;
            this.metadataManager = metadataManager;
            this.lockManager = lockManager;
            this.nativeOperations = nativeOperations;
            this.pathConverter = pathConverter;
            this.fileSystemOperations = fileSystemOperations;
            idToResourcePermissions =
                CachedDictionary<String, ResourcePermissions>.CreateInstance(((resourceId, previousResourcePermissions) => {
                        try {
                            return storageProvider.GetResourcePermissions(resourceId);
                        } catch (Exception e) {
                            if (previousResourcePermissions != null) {
                                LOG.Error(string.Format("Failed to retrieve permissions for resource: {0}. Returning previously fetched permissions",
                                        resourceId), e);
                                return previousResourcePermissions;
                            } else {
                                LOG.Error("Failed to retrieve permissions for resource " + resourceId, e);
                                return new ResourcePermissions(true, true);
                            }
                        }
                }),
                TimeSpan.FromSeconds(RESOURCE_PERMISSION_CACHE_DURATION_S), timeProvider ?? DefaultTimeProvider.INSTANCE
            );
        }

        /// <summary>
        /// Determines whether file / folder creation is disallowed because it happens on or in the root.
        /// </summary>
        /// <param name="relativePath">The relative (user facing) path of the file / folder that is being created.</param>
        /// <returns>Whether creation of the file / folder is disallowed.</returns>
        public bool IsCreateInRootDisallowed(string relativePath) {
            return IsPerformingOperationOnOrInRoot(relativePath, null);
        }

        private bool IsPerformingOperationOnOrInRoot(string relativePath, string newRelativePath) {
            bool isOperationInRoot = Path.GetDirectoryName(relativePath) == null;
            bool isOperationInMyDocuments = Path.GetDirectoryName(relativePath) == ROOT_RELATIVE_PATH;
            bool isOperationMovedIntoRoot = newRelativePath != null && Path.GetDirectoryName(newRelativePath) == null;
            bool isOperationMovedIntoMyDocuments = newRelativePath != null && Path.GetDirectoryName(newRelativePath) == ROOT_RELATIVE_PATH;
            return  isOperationInRoot || isOperationInMyDocuments || isOperationMovedIntoRoot || isOperationMovedIntoMyDocuments;
        }

        /// <summary>
        /// Determines whether a given action is allowed.
        /// </summary>
        /// <param name="action">The desired action.</param>
        /// <param name="relativePath">The relative (user facing) path of the file / folder that is being operated on.</param>
        /// <param name="newRelativePath">The relative (user facing) path of the file / folder after the operation. Can be null.</param>
        /// <param name="initiatorProcessPath">Optional path of the process that initiated operation. If set to none or is not process that initiated operation will
        /// be checked.</param>
        /// <param name="metricsReport"/>
        /// <returns>Whether the action is permitted.</returns>
        public bool IsActionAllowed(Actions action, string relativePath, string newRelativePath, Optional<string> initiatorProcessPath, MetricsReport metricsReport) {

            if(IsPerformingOperationOnOrInRoot(relativePath, newRelativePath)) {
                return false;
            }
            switch (action) {
                case Actions.Create:
                    return CanCreate(relativePath);
                case Actions.CreateFolder:
                    return CanCreate(relativePath, initiatorProcessPath);
                case Actions.CreateLocal:
                case Actions.CreateLocalFolder:
                    return !nativeOperations.IsUserProcess(initiatorProcessPath);
                case Actions.Update:
                    return GetResourcePermissions(relativePath).IsWritable();
                case Actions.Delete:
                    return CanDelete(relativePath, false, initiatorProcessPath);
                case Actions.DeleteFolder:
                    return CanDelete(relativePath, true, initiatorProcessPath);
                case Actions.Move:
                    return CanMove(relativePath, newRelativePath, false, initiatorProcessPath, metricsReport);
                case Actions.MoveFolder:
                    return CanMove(relativePath, newRelativePath, true, initiatorProcessPath, metricsReport);
                default:
                    return false;
            }
        }

        private bool CanCreate(string relativePath) {
            string parentFolder = Path.GetDirectoryName(relativePath);
            return GetResourcePermissions(parentFolder).IsWritable();
        }

        /// <summary>
        /// Returns whether creation is allowed or is performed by a process that is not a user process.
        /// </summary>
        /// <param name="relativePath">The relative path to attempt to create a file / folder at.</param>
        /// <returns>Whether creating the path is allowed.</returns>
        private bool CanCreate(string relativePath, Optional<string> creationProcessPath) {
            return CanCreate(relativePath) || !nativeOperations.IsUserProcess(creationProcessPath);
        }

        private bool CanDelete(string relativePath, bool isDirectory, Optional<string> processName) {
            ResourcePermissions resourcePermissions = GetResourcePermissions(relativePath);
            return resourcePermissions.IsMutable() || DoesQualifyForSaveOverride(resourcePermissions, isDirectory, processName);
        }

        private bool CanMove(string relativePath, string newRelativePath, bool isDirectory, Optional<string> processName,
            MetricsReport metricsReport) {
            if (newRelativePath == null) {
                return false;
            }
            if (Equals(relativePath, newRelativePath)) {
                return true;
            }

            ResourcePermissions resourcePermissions = GetResourcePermissions(relativePath, out bool isResourceLocked);
            if (DoesQualifyForSaveOverride(resourcePermissions, isDirectory, processName)) {
                return true;
            }
            if (isResourceLocked) {
                LOG.Info("Denying rename of locked file: path='" + relativePath + "'");
                metricsReport.AddCount(LOCKED_FILE_RENAME_DENIED, 1);
                return false;
            }
            if (!resourcePermissions.IsMutable()) {
                return false;
            }
            if(IsOverwritingSameResource(isDirectory, relativePath, newRelativePath)) {
                return false;
            }
            string oldParentFolder = Path.GetDirectoryName(relativePath);
            string newParentFolder = Path.GetDirectoryName(newRelativePath);

            return GetResourcePermissions(newParentFolder).IsWritable() || oldParentFolder.Equals(newParentFolder);
        }

        //Returns true if a directory or file is being overritten with contents from a directory or file that eventually points to the same resource
        private bool IsOverwritingSameResource(bool isDirectory, string oldRelativePath, string newRelativePath) {
            if (!oldRelativePath.StartsWith(SHARED_WITH_ME_PATH, StringComparison.Ordinal) ||
                !newRelativePath.StartsWith(SHARED_WITH_ME_PATH, StringComparison.Ordinal)) { 
                return false;
            }

            //only can happen between a symbolic linkand the place its being pointed to
            string newFullPath = pathConverter.ToFullPath(newRelativePath);
            bool componentExist = isDirectory ? fileSystemOperations.DirectoryExists(newFullPath) : fileSystemOperations.FileExists(newFullPath);

            if (!componentExist) {
                return false;
            }

            if (!(metadataManager.TryGetValue(oldRelativePath, out var oldRelativePathMetaData)) ||
               !(metadataManager.TryGetValue(newRelativePath, out var newRelativePathMetaData))) {
                return false;
            }

            if(!IsResourcePresentOrPlaceholder(oldRelativePathMetaData) || !IsResourcePresentOrPlaceholder(newRelativePathMetaData)) { 
                return false;
            }
            return oldRelativePathMetaData.Id == newRelativePathMetaData.Id;
        }

        private bool IsResourcePresentOrPlaceholder(ResourceMetadata relativePathMetaData) {
            return relativePathMetaData.State == ResourceState.PRESENT || relativePathMetaData.State == ResourceState.PLACEHOLDER;
        }

        private ResourcePermissions GetResourcePermissions(string relativePath) {
            bool _;
            return GetResourcePermissions(relativePath, out _);
        }

        private ResourcePermissions GetResourcePermissions(string relativePath, out bool isResourceLocked) {
            //If error fetching cached data, return true
            if(metadataManager.TryGetValue(relativePath, out ResourceMetadata rm)) {
                ResourcePermissions permissions;
                string parentFolder = Path.GetDirectoryName(relativePath);
                if (parentFolder != null && parentFolder.StartsWith(MY_DOCUMENTS_PATH, StringComparison.Ordinal) ||
                    rm.State == ResourceState.LOCAL || rm.State == ResourceState.RECOVERED) {
                    //Local files, files that are recovered from local (they are eventually uploaded to remote) and my documents dir is treated as mutable and writable
                    permissions = new ResourcePermissions(true, true);
                } else {
                    permissions = idToResourcePermissions.Get(rm.Id);
                }

                bool sameUser;

                isResourceLocked = IsResourceLocked(rm.Id, out sameUser);

                if (isResourceLocked && !sameUser) {
                    return new ResourcePermissions(false, permissions.IsMutable());
                }

                return permissions;
            }
            LOG.Debug("No explicit permissions for resource at " + relativePath + ", assuming that changes are allowed.");
            isResourceLocked = false;
            return new ResourcePermissions(true, true);
        }

        private bool IsResourceLocked(string resourceId, out bool sameUser) {
            var resourceLock = lockManager.TryGet(resourceId);

            var userId = storageProvider.GetUserId();

            sameUser = resourceLock.HasValue && userId.HasValue &&
                string.Equals(resourceLock.Value.OwnerUserId, userId.Value, StringComparison.Ordinal);
            return resourceLock.HasValue;
        }

        private bool DoesQualifyForSaveOverride(ResourcePermissions resourcePermissions, bool isDirectory, Optional<string> processName) {
            return resourcePermissions.IsWritable() && !isDirectory && !nativeOperations.IsUserProcess(processName);
        }
    }

    /// <summary>
    /// Write and mutate permissions of a resource.
    /// </summary>
    public class ResourcePermissions {
        // Whether or not it is possible to create resources under this resource (used for my_documents path too)
        private readonly bool Writable;

        // Whether or not updates / deleting this resource is allowed, updates here means changes to files contents.
        // For folders, this means moves / deletes of children.
        private readonly bool Mutable;

        public ResourcePermissions(bool isWritable, bool isMutable) {
            Writable = isWritable;
            Mutable = isMutable;
        }

        public bool IsWritable() {
            return Writable;
        }

        public bool IsMutable() {
            return Mutable;
        }
    }
}
