using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.FileSystem;
using RenvaLia.Reference;
using RenvaLia.Search;
using RenvaLia.StatusMonitor;
using RenvaLia.StorageProvider;
using RenvaLia.StorageProvider.Exceptions;
using RenvaLia.Util;

using IxbeRex.Cache.Model;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;

using log4net;

using Files = IxbeRex.Util.Files;

namespace RenvaLia.Cache
{
    /// <summary>
    /// The local cache of the drive's documents and folders: hydrates placeholders from the storage provider,
    /// pushes the journal's local changes (uploads, new folders, moves) to it, and keeps the metadata of each
    /// relative path in step. Publishes the download and upload status of each file to its observers.
    /// </summary>
    public class CacheManager : ICacheManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(CacheManager));

        private static readonly TimeSpan THROTTLE_TIMEOUT = TimeSpan.FromMinutes(1);

        // The id of a resource that is not on the service (the metadata database takes no null id).
        private static readonly string LOCAL_ONLY_ID = string.Empty;

        private readonly IPathConverter pathConverter;
        private readonly IHardLinkManager hardLinkManager;
        private readonly IStorageProvider storageProvider;
        private readonly IMetadataManager metadataManager;
        private readonly IJournalChangeReferenceManager journalChangeManager;
        private readonly IReferenceManager<long> refManager;
        private readonly LockManager lockManager;
        private readonly INativeOperations nativeOperations;
        private readonly IFileSystemOperations fileSystemOperations;
        private readonly IMetricsReporter metricsReporter;
        private readonly RetryStrategy readRetryStrategy;
        private readonly RetryStrategy writeRetryStrategy;
        private readonly IFileRecoverManager fileRecoverManager;
        private readonly IAsyncFetchFolderManager fetchFolderManager;
        private readonly IFeatureManager featureManager;
        private readonly ITimeProvider timeProvider;
        private readonly IThrottleManager throttleManager;

        private readonly Observable<FileSyncStatus> fileSyncStatus = new Observable<FileSyncStatus>();

        // Striped locks so that two fetches of one document don't download it twice.
        private readonly object[] fetchLocks = Enumerable.Range(0, 64).Select(i => new object()).ToArray();

        public CacheManager(IPathConverter pathConverter, IHardLinkManager hardLinkManager, IStorageProvider storageProvider,
            IMetadataManager metadataManager, IJournalChangeReferenceManager journalChangeManager, IReferenceManager<long> refManager,
            LockManager lockManager, GarbageCollector gc, INativeOperations nativeOperations, IFileSystemOperations fileSystemOperations,
            IMetricsReporter metricsReporter, RetryStrategy readRetryStrategy, RetryStrategy writeRetryStrategy,
            IFileRecoverManager fileRecoverManager, IAsyncFetchFolderManager fetchFolderManager, IFeatureManager featureManager,
            ITimeProvider timeProvider, IThrottleManager throttleManager)
        {
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.hardLinkManager = Objects.RequireNonNull(hardLinkManager);
            this.storageProvider = Objects.RequireNonNull(storageProvider);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
            this.journalChangeManager = Objects.RequireNonNull(journalChangeManager);
            this.refManager = Objects.RequireNonNull(refManager);
            this.lockManager = Objects.RequireNonNull(lockManager);
            this.nativeOperations = Objects.RequireNonNull(nativeOperations);
            this.fileSystemOperations = Objects.RequireNonNull(fileSystemOperations);
            this.metricsReporter = Objects.RequireNonNull(metricsReporter);
            this.readRetryStrategy = Objects.RequireNonNull(readRetryStrategy);
            this.writeRetryStrategy = Objects.RequireNonNull(writeRetryStrategy);
            this.fileRecoverManager = Objects.RequireNonNull(fileRecoverManager);
            this.fetchFolderManager = Objects.RequireNonNull(fetchFolderManager);
            this.featureManager = Objects.RequireNonNull(featureManager);
            this.timeProvider = Objects.RequireNonNull(timeProvider);
            this.throttleManager = Objects.RequireNonNull(throttleManager);
        }

        public IDisposable Subscribe(IObserver<FileSyncStatus> observer)
        {
            return fileSyncStatus.Subscribe(observer);
        }

        /// <summary>
        /// The size, type, dates and attributes of a path. A path without metadata has its parent folder fetched once.
        /// </summary>
        public PathInfo GetPathInfo(string relativePath)
        {
            if (!metadataManager.TryGetValue(relativePath, out ResourceMetadata metadata))
            {
                FetchFolder(Path.GetDirectoryName(relativePath));
                if (!metadataManager.TryGetValue(relativePath, out metadata))
                {
                    throw new ResourceMetadataNotFoundException("No metadata found for path: " + relativePath);
                }
            }

            bool isDirectory = metadata.Type == ResourceType.FOLDER;
            var localFile = new FileInfo(pathConverter.ToFullPath(relativePath));

            // A placeholder is an empty stub: its size is the one on the service.
            long size = isDirectory ? 0
                : metadata.State != ResourceState.PLACEHOLDER && localFile.Exists ? localFile.Length : metadata.Size;
            FileAttributes attributes = Files.GetAttributes(localFile.FullName, false)
                .ValueOrDefault(isDirectory ? FileAttributes.Directory : FileAttributes.Normal);

            return new PathInfo(relativePath, size, isDirectory, metadata.CreatedDate.Ticks,
                metadata.LastUpdatedDate.Ticks, metadata.LastAccessedTime.Ticks, attributes);
        }

        /// <summary>
        /// The size of the file that the hard link of the file id holds, or -1 when there is no such link.
        /// </summary>
        public long GetFileSize(long fileId)
        {
            var link = new FileInfo(hardLinkManager.GetHardLinkPath(fileId));
            return link.Exists ? link.Length : -1;
        }

        /// <summary>
        /// Downloads the content of a placeholder into its cache file and marks it PRESENT. Any other path
        /// (present, local only, not yet known) is left as it is.
        /// </summary>
        public void FetchDocument(MetricsReport report, string relativePath)
        {
            lock (FetchLock(relativePath))
            {
                if (!metadataManager.TryGetValue(relativePath, out ResourceMetadata metadata) ||
                    metadata.Type != ResourceType.FILE)
                {
                    return;
                }

                if (metadata.State != ResourceState.PLACEHOLDER)
                {
                    metadataManager.Update(relativePath, refreshLastAccessedTime: true);
                    return;
                }

                string fullPath = pathConverter.ToFullPath(relativePath);
                long size;
                Notify(relativePath, FileSyncState.Syncing);
                try
                {
                    // Written in place, so that the cache file keeps its file id (references and hard links go by it).
                    using (var file = fileSystemOperations.Open(fullPath, FileMode.Open, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        size = Download(report, metadata.Id, file);
                    }
                }
                catch
                {
                    Notify(relativePath, FileSyncState.DownloadError);
                    // A placeholder stays an empty stub.
                    Functions.RunSafely(() => Files.Truncate(fullPath, 0));
                    throw;
                }
                Notify(relativePath, FileSyncState.Downloaded);

                metadataManager.Put(relativePath, metadata.CopyBuilder()
                    .SetState(ResourceState.PRESENT)
                    .SetSize(size)
                    .RefreshLastAccessedTime()
                    .Build());
                nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(relativePath));
                LOG.Info($"Fetched document: path='{relativePath}', size='{size}'");
            }
        }

        /// <summary>
        /// Writes the content of a document into the stream: from the service for a placeholder, from the
        /// cache file otherwise. The cache is left as it is.
        /// </summary>
        public void FetchDocument(MetricsReport report, string relativePath, Stream outputStream)
        {
            if (metadataManager.TryGetValue(relativePath, out ResourceMetadata metadata) &&
                metadata.State == ResourceState.PLACEHOLDER)
            {
                Notify(relativePath, FileSyncState.Syncing);
                try
                {
                    Download(report, metadata.Id, outputStream);
                }
                catch
                {
                    Notify(relativePath, FileSyncState.DownloadError);
                    throw;
                }
                Notify(relativePath, FileSyncState.Downloaded);
                return;
            }

            using (var file = fileSystemOperations.Open(pathConverter.ToFullPath(relativePath), FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                file.CopyTo(outputStream);
            }
        }

        /// <summary>
        /// Lists the folder from the service into the cache, unless it was listed recently.
        /// </summary>
        public void FetchFolder(string relativePath)
        {
            fetchFolderManager.FetchFolder(relativePath, metricsReporter.CreateReport(nameof(FetchFolder)));
        }

        /// <summary>
        /// Fetches the folder and, one after the other, each of its sub-folders from the service, whatever their age.
        /// </summary>
        public bool RefreshFolder(string relativePath, out int refreshedFilesCount)
        {
            MetricsReport report = metricsReporter.CreateReport(nameof(RefreshFolder));
            refreshedFilesCount = 0;
            return RefreshFolder(relativePath, report, ref refreshedFilesCount);
        }

        private bool RefreshFolder(string relativePath, MetricsReport report, ref int refreshedFilesCount)
        {
            Throttle();
            Optional<Folder> folder = fetchFolderManager.FetchFolder(relativePath, report, true);
            if (!folder.HasValue)
            {
                LOG.Info($"Folder not refreshed: path='{relativePath}'");
                return false;
            }

            refreshedFilesCount += folder.Value.ChildFileNames.Count;
            bool refreshed = true;
            foreach (string childFolderName in folder.Value.ChildFolderNames)
            {
                refreshed &= RefreshFolder(Path.Combine(relativePath, childFolderName), report, ref refreshedFilesCount);
            }
            return refreshed;
        }

        /// <summary>
        /// Brings the document's metadata up to date with the service. A present document that changed remotely is
        /// downloaded again, unless it is in use or has local changes waiting to be synchronized.
        /// </summary>
        public bool RefreshDocument(string relativePath)
        {
            MetricsReport report = metricsReporter.CreateReport(nameof(RefreshDocument));
            if (!metadataManager.TryGetValue(relativePath, out ResourceMetadata metadata))
            {
                Throttle();
                fetchFolderManager.FetchFolder(Path.GetDirectoryName(relativePath), report);
                return metadataManager.ContainsKey(relativePath);
            }

            if (metadata.State != ResourceState.PLACEHOLDER && metadata.State != ResourceState.PRESENT)
            {
                return false;
            }

            Throttle();
            FileMetadata remote = MetricsUtils.Instrument(report, "FetchDocumentMetadata.remote",
                () => readRetryStrategy.Call(() => storageProvider.FetchDocumentMetadata(metadata.Id)), false);
            if (string.Equals(remote.Signature, metadata.CachedSignature))
            {
                return true;
            }

            ResourceMetadata.Builder updated = metadata.CopyBuilder()
                .SetSize(remote.Size)
                .SetCachedSignature(remote.Signature)
                .SetLastUpdatedDate(DateTime.SpecifyKind(remote.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetState(ResourceState.PLACEHOLDER);
            if (metadata.State == ResourceState.PLACEHOLDER)
            {
                metadataManager.Put(relativePath, updated.Build());
                return true;
            }

            Optional<long> fileId = pathConverter.ToFileId(relativePath);
            bool replaced = false;
            if (fileId.HasValue)
            {
                refManager.ExecuteUnlessIsReferenced(fileId.Value, () =>
                    journalChangeManager.ExecuteUnlessIsReferenced(relativePath, Files.ANCESTOR_SUPPLIER, () =>
                    {
                        // Back to a placeholder of the new version, then hydrated again.
                        metadataManager.Put(relativePath, updated.Build());
                        FetchDocument(report, relativePath);
                        replaced = true;
                    }));
            }

            if (!replaced)
            {
                LOG.Info($"Document changed remotely but is in use or has local changes, not refreshed: path='{relativePath}'");
            }
            return replaced;
        }

        /// <summary>
        /// Creates the folder on the service under its parent's id and stores its metadata as a placeholder, so that
        /// its content is listed on the next fetch. Under a local only folder, the folder is local only too.
        /// </summary>
        public void CreateFolder(string relativePath)
        {
            ResourceMetadata parent = GetParentMetadata(relativePath);
            if (parent.State == ResourceState.LOCAL)
            {
                CreateLocalOnlyFolder(relativePath);
                return;
            }

            MetricsReport report = metricsReporter.CreateReport(nameof(CreateFolder));
            LocalFolderMetadata folder = MetricsUtils.Instrument(report, "CreateFolder.remote",
                () => writeRetryStrategy.Call(() => storageProvider.CreateFolder(parent.Id, Path.GetFileName(relativePath))), false);

            metadataManager.Put(relativePath, new ResourceMetadata.Builder(timeProvider)
                .SetId(folder.Id)
                .SetCreatedDate(DateTime.SpecifyKind(folder.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(folder.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetType(ResourceType.FOLDER)
                .SetState(ResourceState.PLACEHOLDER)
                .SetCachedSignature(folder.Signature.ValueOrDefault(null))
                .Build());
            LOG.Info($"Created folder: path='{relativePath}', id='{folder.Id}'");
        }

        /// <summary>
        /// Stores the metadata of a folder that is never synchronized with the service.
        /// </summary>
        public void CreateLocalOnlyFolder(string relativePath)
        {
            metadataManager.Put(relativePath, new ResourceMetadata.Builder(timeProvider)
                .SetId(LOCAL_ONLY_ID)
                .SetCreatedDate(timeProvider.UtcNow)
                .SetLastUpdatedDate(timeProvider.UtcNow)
                .SetType(ResourceType.FOLDER)
                .SetState(ResourceState.LOCAL)
                .Build());
        }

        /// <summary>
        /// Stores the metadata of a file that is never uploaded.
        /// </summary>
        public void CreateLocalOnlyFile(string relativePath, long fileId)
        {
            metadataManager.Put(relativePath, NewFileMetadata(new FileInfo(hardLinkManager.GetHardLinkPath(fileId)))
                .SetId(LOCAL_ONLY_ID)
                .SetState(ResourceState.LOCAL)
                .Build());
        }

        /// <summary>
        /// Uploads the content of the file id (read through its hard link, or a copy of it) to the path's document:
        /// a new document when the path has none on the service, a new version otherwise. A file that is the stub of a
        /// moved placeholder gets the content of its source document. A document the service refuses is recovered.
        /// </summary>
        public void UploadDocument(string relativePath, long fileId, bool createTmpFileCopy, Optional<string> sourceResourceId)
        {
            ResourceMetadata parent = GetParentMetadata(relativePath);
            if (parent.State == ResourceState.LOCAL ||
                metadataManager.TryGetValue(relativePath, out ResourceMetadata current) && current.State == ResourceState.LOCAL)
            {
                LOG.Info($"The document or its parent folder is local only, so the document stays local: path='{relativePath}'");
                CreateLocalOnlyFile(relativePath, fileId);
                return;
            }

            MetricsReport report = metricsReporter.CreateReport(nameof(UploadDocument));
            string linkPath = GetHardLinkPath(relativePath, fileId);
            var link = new FileInfo(linkPath);
            bool isNewDocument = !metadataManager.TryGetValue(relativePath, out ResourceMetadata existing) ||
                string.IsNullOrEmpty(existing.Id) || existing.State == ResourceState.DELETED;
            bool isSourceContent = sourceResourceId.HasValue && link.Length == 0;

            string uploadPath = linkPath;
            string tmpPath = null;
            Notify(relativePath, FileSyncState.Uploading);
            try
            {
                if (isSourceContent || createTmpFileCopy)
                {
                    tmpPath = linkPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    uploadPath = tmpPath;
                    if (isSourceContent)
                    {
                        using (var tmp = fileSystemOperations.Open(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            Download(report, sourceResourceId.Value, tmp);
                        }
                    }
                    else
                    {
                        fileSystemOperations.CopyFile(linkPath, tmpPath, true);
                    }
                }

                ResourceMetadata.Builder builder = (isNewDocument ? NewFileMetadata(link) : existing.CopyBuilder())
                    .SetSize(new FileInfo(uploadPath).Length)
                    .SetLastUpdatedDate(link.LastWriteTimeUtc);
                ResourceMetadata toUpload = builder.Build();
                string name = Path.GetFileName(relativePath);

                FileMetadata uploaded = MetricsUtils.Instrument(report, "UploadDocument.remote", () => writeRetryStrategy.Call(() =>
                {
                    using (FileStream stream = fileSystemOperations.Open(uploadPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        return isNewDocument
                            ? storageProvider.CreateDocument(toUpload, parent.Id, name, stream, uploadPath)
                            : storageProvider.UploadDocument(toUpload, parent.Id, name, stream, uploadPath, lockManager.TryGet(toUpload.Id));
                    }
                }), false);

                // The stub of a moved placeholder still stands for content on the service.
                metadataManager.Put(relativePath, builder
                    .SetId(uploaded.Id)
                    .SetState(isSourceContent ? ResourceState.PLACEHOLDER : ResourceState.PRESENT)
                    .SetCachedSignature(uploaded.Signature)
                    .RefreshLastAccessedTime()
                    .Build());
                nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(relativePath));
                Notify(relativePath, FileSyncState.Uploaded);
                LOG.Info($"Uploaded document: path='{relativePath}', id='{uploaded.Id}', new='{isNewDocument}'");
            }
            catch (WillNotBeUploadedException e)
            {
                Notify(relativePath, FileSyncState.UploadError);
                LOG.Warn($"Document will not be uploaded, recovering the local file: path='{relativePath}'", e);
                fileRecoverManager.RecoverLocalFile(relativePath, fileId, RecoveryReason.UploadDocument, Optional.Of<object>(e.ErrorCode));
            }
            catch (IOException e) when (featureManager.IsFeatureEnabled(FeatureName.RecoverIfUploadFailedDueToIOException))
            {
                Notify(relativePath, FileSyncState.UploadError);
                LOG.Warn($"Unable to read the document, recovering the local file: path='{relativePath}'", e);
                fileRecoverManager.RecoverLocalFile(relativePath, fileId, RecoveryReason.UploadDocument, Optional.Of<object>(e));
            }
            catch
            {
                Notify(relativePath, FileSyncState.UploadError);
                throw;
            }
            finally
            {
                if (tmpPath != null)
                {
                    fileSystemOperations.TryDeleteFile(tmpPath);
                }
            }
        }

        /// <summary>
        /// Moves the document on the service and its metadata to the new path. A document that is gone from the
        /// service is uploaded again from its local content, if it has any.
        /// </summary>
        public void MoveOrRenameDocument(string oldRelativePath, long fileId, string newRelativePath, bool createTmpFileCopy)
        {
            if (!metadataManager.TryGetValue(oldRelativePath, out ResourceMetadata metadata))
            {
                LOG.Info($"Document move skipped as local metadata does not exist, path='{oldRelativePath}'");
                return;
            }

            ResourceMetadata parent = GetParentMetadata(newRelativePath);
            string name = Path.GetFileName(newRelativePath);
            MetricsReport report = metricsReporter.CreateReport(nameof(MoveOrRenameDocument));
            try
            {
                MetricsUtils.Instrument(report, "MoveDocument.remote",
                    () => writeRetryStrategy.Call(() => storageProvider.MoveDocument(metadata.Id, parent.Id, name)), false);
            }
            catch (ResourceNotFoundException)
            {
                LOG.Warn($"Document to move not found on the service: path='{oldRelativePath}', id='{metadata.Id}'");
                metadataManager.Remove(oldRelativePath);
                if (metadata.State == ResourceState.PRESENT)
                {
                    UploadDocument(newRelativePath, fileId, createTmpFileCopy, Optional.Empty<string>());
                }
                return;
            }

            metadataManager.UpdatePath(oldRelativePath, newRelativePath, IdAfterMove(metadata, parent.Id, name));
            LOG.Info($"Moved document: from='{oldRelativePath}', to='{newRelativePath}'");
        }

        /// <summary>
        /// Moves the folder on the service and the metadata of its whole subtree to the new path. A local only
        /// folder only has its metadata moved.
        /// </summary>
        public void MoveOrRenameFolder(string oldRelativePath, string newRelativePath)
        {
            if (!metadataManager.TryGetValue(oldRelativePath, out ResourceMetadata metadata))
            {
                LOG.Info($"Folder move skipped as local metadata does not exist, path='{oldRelativePath}'");
                return;
            }

            if (metadata.State == ResourceState.LOCAL)
            {
                metadataManager.UpdateFolderPath(oldRelativePath, newRelativePath, id => id);
                return;
            }

            ResourceMetadata parent = GetParentMetadata(newRelativePath);
            string name = Path.GetFileName(newRelativePath);
            MetricsReport report = metricsReporter.CreateReport(nameof(MoveOrRenameFolder));
            MetricsUtils.Instrument(report, "MoveFolder.remote",
                () => writeRetryStrategy.Call(() => storageProvider.MoveFolder(metadata.Id, parent.Id, name)), false);

            // Where ids follow the path, the ids in the subtree change with the folder's.
            string oldId = metadata.Id;
            string newId = IdAfterMove(metadata, parent.Id, name);
            metadataManager.UpdateFolderPath(oldRelativePath, newRelativePath,
                id => newId != oldId && id != null && id.StartsWith(oldId, StringComparison.Ordinal)
                    ? newId + id.Substring(oldId.Length)
                    : id);
            LOG.Info($"Moved folder: from='{oldRelativePath}', to='{newRelativePath}'");
        }

        public string ToRelativePath(string fullPath)
        {
            return pathConverter.ToRelativePath(fullPath);
        }

        /// <summary>
        /// Drops the cached files, their hard links and all metadata; the root folder's metadata comes back
        /// as a placeholder.
        /// </summary>
        public void Clear()
        {
            LOG.Info("Clearing the cache");
            string cacheRoot = pathConverter.ToFullPath(IxbeRex.Constants.ROOT_RELATIVE_PATH);
            fileSystemOperations.DeleteFolderIfPresent(cacheRoot);
            Directory.CreateDirectory(cacheRoot);
            metadataManager.Clear();
            hardLinkManager.Clear();
        }

        /// <summary>
        /// Downloads the document's latest version into the target; a retry writes it again from where the first
        /// attempt began, when the target can seek.
        /// </summary>
        /// <returns>the size written into the target, -1 when it can't seek</returns>
        private long Download(MetricsReport report, string documentId, Stream target)
        {
            long start = target.CanSeek ? target.Position : 0;
            return MetricsUtils.Instrument(report, "DownloadDocument.remote", () => readRetryStrategy.Call(() =>
            {
                if (target.CanSeek)
                {
                    target.Position = start;
                }
                using (Stream content = storageProvider.DownloadDocument(documentId))
                {
                    content.CopyTo(target);
                }
                target.Flush();
                if (!target.CanSeek)
                {
                    return -1L;
                }
                target.SetLength(target.Position);
                return target.Position - start;
            }), false);
        }

        /// <returns>the hard link of the file id, made again from the path when the path still holds that file</returns>
        private string GetHardLinkPath(string relativePath, long fileId)
        {
            string linkPath = hardLinkManager.GetHardLinkPath(fileId);
            if (!fileSystemOperations.FileExists(linkPath))
            {
                Optional<long> pathFileId = pathConverter.ToFileId(relativePath);
                if (!pathFileId.HasValue || pathFileId.Value != fileId)
                {
                    throw new WDHardlinkNotFoundException($"No hard link for file id '{fileId}', path='{relativePath}'");
                }
                hardLinkManager.CreateHardLink(relativePath, fileId);
            }
            return linkPath;
        }

        private ResourceMetadata GetParentMetadata(string relativePath)
        {
            string parentPath = Path.GetDirectoryName(relativePath);
            if (parentPath == null || !metadataManager.TryGetValue(parentPath, out ResourceMetadata parent))
            {
                throw new ResourceMetadataNotFoundException("No metadata found for the parent folder of path: " + relativePath);
            }
            return parent;
        }

        /// <summary>
        /// Ids stay the same on most services; where they follow the path (S3 keys), the moved resource is looked up
        /// under its new parent.
        /// </summary>
        private string IdAfterMove(ResourceMetadata metadata, string newParentId, string name)
        {
            bool isFolder = metadata.Type == ResourceType.FOLDER;
            try
            {
                readRetryStrategy.Call(() =>
                {
                    if (isFolder)
                    {
                        storageProvider.FetchFolderMetadata(metadata.Id);
                    }
                    else
                    {
                        storageProvider.FetchDocumentMetadata(metadata.Id);
                    }
                });
                return metadata.Id;
            }
            catch (ResourceNotFoundException)
            {
                storageProvider.ListFolder(newParentId, out var folders, out var documents);
                string newId = isFolder ? folders.Find(f => f.Name == name)?.Id : documents.Find(d => d.Name == name)?.Id;
                return newId ?? metadata.Id;
            }
        }

        private ResourceMetadata.Builder NewFileMetadata(FileInfo content)
        {
            return new ResourceMetadata.Builder(timeProvider)
                .SetType(ResourceType.FILE)
                .SetSize(content.Exists ? content.Length : 0)
                .SetCreatedDate(content.Exists ? content.CreationTimeUtc : timeProvider.UtcNow)
                .SetLastUpdatedDate(content.Exists ? content.LastWriteTimeUtc : timeProvider.UtcNow);
        }

        /// <summary>
        /// Searches the documents that the drive knows, by a part of their name: the offline search.
        /// </summary>
        public List<SearchFileMetadata> SearchFile(string query, LocationFilter locationFilter)
        {
            return new[] { ResourceState.PLACEHOLDER, ResourceState.PRESENT, ResourceState.LOCAL }
                .SelectMany(state => metadataManager.GetEntriesWithState(state))
                .Where(entry => entry.Value.Type == ResourceType.FILE
                    && Path.GetFileName(entry.Key).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    && (locationFilter == LocationFilter.ALL || entry.Key.StartsWith(IxbeRex.Constants.MY_DOCUMENTS_PATH, StringComparison.OrdinalIgnoreCase)))
                .Select(entry => new SearchFileMetadata(() => entry.Key, Path.GetFileName(entry.Key), entry.Value.LastUpdatedDate,
                    entry.Value.Size, Optional.Empty<string>()))
                .ToList();
        }

        private void Throttle()
        {
            if (featureManager.IsFeatureEnabled(FeatureName.ThrottleFavoriteRefresh))
            {
                throttleManager.Take(THROTTLE_TIMEOUT);
            }
        }

        private object FetchLock(string relativePath)
        {
            int hash = StringComparer.OrdinalIgnoreCase.GetHashCode(relativePath) & int.MaxValue;
            return fetchLocks[hash % fetchLocks.Length];
        }

        private void Notify(string relativePath, FileSyncState state)
        {
            fileSyncStatus.Notify(new FileSyncStatus(Path.GetFileName(relativePath),
                pathConverter.ToMountDrivePath(relativePath), DriveComponent.JournalHandler, state));
        }
    }
}
