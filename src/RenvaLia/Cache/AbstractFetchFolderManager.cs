using RenvaLia.Cache.Model;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using IxbeRex;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Base class for the <see cref="IFetchFolderManager"/> implementations.
    /// This class isn't thread safe.
    /// </summary>
    public abstract class AbstractFetchFolderManager : IFetchFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AbstractFetchFolderManager));

        protected readonly TimeSpan folderMetadataTimeToLive;

        protected readonly IMetadataManager metadataManager;
        protected readonly IFileRecoverManager fileRecoverManager;
        protected readonly IPathConverter pathConverter;
        protected readonly INativeOperations nativeOperations;
        protected readonly IReferenceManager<long> referenceCountManager;
        protected readonly IJournalChangeReferenceManager journalChangeManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        protected AbstractFetchFolderManager(
            TimeSpan folderMetadataTimeToLive,
            IMetadataManager metadataManager,
            IFileRecoverManager fileRecoverManager,
            IPathConverter pathConverter,
            INativeOperations nativeOperations,
            IReferenceManager<long> referenceCountManager,
            IJournalChangeReferenceManager journalChangeManager)
        {
            this.folderMetadataTimeToLive = folderMetadataTimeToLive;
            this.metadataManager = metadataManager;
            this.fileRecoverManager = fileRecoverManager;
            this.pathConverter = pathConverter;
            this.nativeOperations = nativeOperations;
            this.referenceCountManager = referenceCountManager;
            this.journalChangeManager = journalChangeManager;
        }

        public abstract Optional<Folder> FetchFolder(string relativePath, MetricsReport metricsReport, bool forceFetch = false);

        protected IMetadataManagerTransaction BeginTransaction()
        {
            return metadataManager.BeginTransaction();
        }

        protected bool ShouldSkipFolderFetch(
            string relativePath,
            bool forceFetch,
            MetricsReport report,
            out ResourceMetadata metadata,
            out Optional<Folder> cacheFolder,
            bool readFolderContentFromCache = true)
        {
            if (!metadataManager.TryGetValue(relativePath, out metadata) ||
                metadata.State == ResourceState.IGNORED ||
                metadata.State == ResourceState.LOCAL)
            {
                string parent = Path.GetDirectoryName(relativePath);
                if (parent != null)
                {
                    FetchFolder(parent, report);
                }
            }

            if (!metadataManager.TryGetValue(relativePath, out metadata))
            {
                LOG.Debug("Skipping folder fetch (metadata doesn't exits): path='" + relativePath + "'");
                report.AddCount("NonExisting.Skip.local", 1);
                cacheFolder = Optional.Empty<Folder>();
                return true;
            }

            if (metadata.Type != ResourceType.FOLDER)
            {
                LOG.Debug("Skipping folder fetch (non a folder): path='" + relativePath + "'");
                report.AddCount("NotAFolder.Skip.local", 1);
                cacheFolder = Optional.Empty<Folder>();
                return true;
            }

            if (metadata.State == ResourceState.IGNORED ||
                metadata.State == ResourceState.LOCAL ||
                metadata.State == ResourceState.DELETED)
            {
                LOG.Debug($"Skipping folder fetch (state='{metadata.State}'): path='{relativePath}'");
                report.AddCount($"{metadata.State}.Skip.local", 1);
                cacheFolder = Optional.Empty<Folder>();
                return true;
            }

            if (!forceFetch &&
                metadata.State == ResourceState.PRESENT &&
                metadata.GetNonAccessedTimeSpan() < folderMetadataTimeToLive)
            {
                LOG.Debug("Skipping folder fetch (it has been recently fetched): path='" + relativePath + "'");
                report.AddCount("CacheHit.Skip.local", 1);
                cacheFolder = GetCacheFolderContents(relativePath, readFolderContentFromCache);
                return true;
            }

            cacheFolder = Optional.Empty<Folder>();

            return false;
        }

        protected Optional<Folder> GetCacheFolderContents(string relativePath, bool readFolderContentFromCache)
        {
            var dirInfo = new DirectoryInfo(ToFullPath(relativePath));

            if (readFolderContentFromCache)
            {
                return Optional.Of(new Folder(
                    relativePath,
                    dirInfo.EnumerateDirectories().Select(d => d.Name).ToList(),
                    dirInfo.EnumerateFiles().Select(f => f.Name).ToList()));
            }

            return Optional.Empty<Folder>();
        }

        protected void ClearPlaceholders(
            IMetadataManagerTransaction transaction,
            string relativePath,
            DirectoryInfo dirInfo,
            DateTime fetchStarted)
        {
            LOG.Debug("Removing placeholder files: path='" + relativePath + "'");
            foreach (var localFile in dirInfo.GetFiles())
            {
                if (transaction.TryGetValue(Path.Combine(relativePath, localFile.Name), out var fileMetadata) &&
                    fileMetadata.Type == ResourceType.FILE &&
                    fileMetadata.State == ResourceState.PLACEHOLDER)
                {
                    DeleteLocalOutOfSyncDocument(transaction, relativePath, localFile.Name, false, Optional.of(fetchStarted));
                }
            }
        }

        protected void UpdateFolderState(
            IMetadataManagerTransaction transaction,
            string relativePath,
            ResourceMetadata metadata,
            ResourceState state,
            string signatureAfterFolderFetch = null)
        {
            LOG.Debug($"Folder state updated: state='{state}', path='{relativePath}'");
            transaction.Put(relativePath, metadata.CopyBuilder()
                .SetState(state)
                .SetSignatureAfterFolderFetch(signatureAfterFolderFetch)
                .RefreshLastAccessedTime()
                .Build());
        }

        protected void WhenOnlyLocal(
            IMetadataManagerTransaction transaction,
            string parentFolderRelativePath,
            List<string> remoteChildren,
            FileSystemInfo[] localChildren,
            Func<FileSystemInfo, bool> deleteFunction,
            out ISet<string> nonDeletedResourceIds)
        {
            ISet<string> localNonDeletedResourceIds = new HashSet<string>();

            Action<FileSystemInfo> deleteActionWithInspector = delegate(FileSystemInfo info)
            {
                string childRelativePath = Path.Combine(parentFolderRelativePath, info.Name);
                transaction.TryGetValue(childRelativePath, out var childMetadata);
                if (!deleteFunction(info) && childMetadata != null)
                {
                    localNonDeletedResourceIds.Add(childMetadata.Id);
                }
            };

            WhenOnlyLocal(remoteChildren, localChildren, deleteActionWithInspector);
            nonDeletedResourceIds = localNonDeletedResourceIds;
        }

        protected void WhenOnlyLocal(
            List<string> remoteChildren,
            FileSystemInfo[] localChildren,
            Action<FileSystemInfo> action)
        {
            var remoteSet = new HashSet<string>(remoteChildren);
            localChildren
                .Where(child => !remoteSet.Contains(child.Name))
                .ToList()
                .ForEach(info =>
                {
                    try
                    {
                        action(info);
                    }
                    catch (Exception t)
                    {
                        LOG.Warn("Error while deleting a local out of sync resource,"
                                 + $" name='{info.Name}'", t);
                    }
                });
        }

        protected bool DeleteLocalOutOfSyncDocument(
            IMetadataManagerTransaction transaction,
            string parentFolderRelativePath,
            string localDocName,
            bool blockIfParentsContainUnsyncedResources,
            Optional<DateTime> fetchStarted)
        {
            var localRelativePath = Path.Combine(parentFolderRelativePath, localDocName);
            var localFullPath = ToFullPath(localRelativePath);

            var fileId = nativeOperations.GetFileId(localFullPath);
            bool fileDeleted = false;

            referenceCountManager.ExecuteUnlessIsReferenced(fileId, fId =>
            {
                if (fetchStarted.HasValue &&
                    transaction.TryGetValue(localRelativePath, out var localMetadata) &&
                    localMetadata.LastAccessedTime >= fetchStarted.Value)
                {
                    LOG.Info("Keeping local file because it was accessed after the fetch folder"
                             + $" started: path='{localRelativePath}'");
                    return true;
                }

                return false;
            }, () =>
            {
                if (blockIfParentsContainUnsyncedResources)
                {
                    journalChangeManager.ExecuteUnlessIsReferenced(localRelativePath, Files.ANCESTOR_SUPPLIER, DeleteFile);
                }
                else
                {
                    DeleteFile();
                }

                void DeleteFile()
                {
                    LOG.Info($"Deleting file because it was not found remotely: path='{localRelativePath}'");
                    transaction.Remove(localRelativePath);
                    File.Delete(localFullPath);
                    fileDeleted = true;
                }
            });

            if (!fileDeleted)
            {
                LOG.Info($"Keeping local file because it's referenced OR was accessed recently: path='{localRelativePath}'");
            }

            return fileDeleted;
        }

        protected bool DeleteLocalOutOfSyncFolder(
            IMetadataManagerTransaction transaction,
            string parentFolderRelativePath,
            string localFolderName,
            Optional<DateTime> fetchStarted)
        {
            string localRelativePath = Path.Combine(parentFolderRelativePath, localFolderName);
            string localFullPath = ToFullPath(localRelativePath);

            var localChild = new DirectoryInfo(localFullPath);

            // Do the same inside child folders.
            foreach (var childSubFolder in localChild.GetDirectories())
            {
                if (!DeleteLocalOutOfSyncFolder(transaction, parentFolderRelativePath,
                    Path.Combine(localFolderName, childSubFolder.Name), fetchStarted))
                {
                    return false;
                }
            }

            // Do the same inside child files.
            foreach (var childSubFile in localChild.GetFiles())
            {
                if (!DeleteLocalOutOfSyncDocument(transaction, parentFolderRelativePath,
                    Path.Combine(localFolderName, childSubFile.Name), true, fetchStarted))
                {
                    return false;
                }
            }

            bool IsAccessedAfterFetchFolderStarted(string relPath)
            {
                if (fetchStarted.HasValue &&
                    relPath == localRelativePath &&
                    transaction.TryGetValue(relPath, out var localMetadata) &&
                    localMetadata.LastAccessedTime >= fetchStarted.Value)
                {
                    LOG.Info("Keeping local directory because it was accessed after the fetch folder" +
                             $" started: path='{relPath}'");
                    return true;
                }

                return false;
            }

            bool deleted = journalChangeManager.ExecuteUnlessIsReferenced(localRelativePath, Files.ANCESTOR_SUPPLIER, IsAccessedAfterFetchFolderStarted, () =>
            {
                LOG.Info($"Deleting directory because it was not found remotely: path='{localRelativePath}'");
                transaction.Remove(localRelativePath);
                Directory.Delete(localFullPath);
            });

            if (!deleted)
            {
                LOG.Info($"Keeping local directory because it's referenced OR was accessed recently: path='{localRelativePath}'");
            }

            return deleted;
        }

        protected bool RecoverLocalFileIfUnreferenced(IMetadataManagerTransaction transaction, string relativePath)
        {
            var localFullPath = ToFullPath(relativePath);
            var fileId = nativeOperations.GetFileId(localFullPath);

            return referenceCountManager.ExecuteUnlessIsReferenced(fileId, () =>
            {
                fileRecoverManager.RecoverLocalFile(relativePath, fileId, RecoveryReason.MissingMetadata, Optional.Empty<object>());
                if (transaction.TryGetValue(relativePath, out _) || File.Exists(localFullPath))
                {
                    DeleteLocalOutOfSyncDocument(transaction, Path.GetDirectoryName(relativePath), Path.GetFileName(relativePath), false, Optional.empty<DateTime>());
                }
            });
        }

        protected string ToFullPath(string relativePath)
        {
            return pathConverter.ToFullPath(relativePath);
        }
    }

    /// <summary>
    /// Represents lock on fetch folder operation.
    /// We pass in a task provider as fetch folder operations are not idempotent.
    /// </summary>
    internal class FetchFolderLock
    {
        private readonly Func<Task<Optional<Folder>>> FetchFolderTaskProvider;

        private volatile Task<Optional<Folder>> fetchFolderTask;

        private readonly object fetchFolderTaskLock = new object();

        public FetchFolderLock(Func<Task<Optional<Folder>>> fetchFolderTaskProvider)
        {
            FetchFolderTaskProvider = fetchFolderTaskProvider;
        }

        public Task<Optional<Folder>> FetchFolderTask
        {
            get
            {
                if (fetchFolderTask == null)
                {
                    lock (fetchFolderTaskLock)
                    {
                        if (fetchFolderTask == null)
                        {
                            fetchFolderTask = FetchFolderTaskProvider();
                        }
                    }
                }

                return fetchFolderTask;
            }
        }
    }
}
