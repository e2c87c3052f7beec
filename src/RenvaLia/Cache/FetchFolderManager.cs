using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvaLia.Cache.Model;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using RenvaLia.Sync.Exceptions;
using RenvaLia.Util;
using RenvaLia.Util.Net;
using EvmeLor;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using log4net;

namespace RenvaLia.Cache
{
    // FetchFolders lists the contents of the folder given by path and updates the cache. The contents of any updated folder is also cached.
    public class FetchFolderManager : AbstractFetchFolderManager, IFetchFolderManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FetchFolderManager));
        private readonly IStorageProvider storageProvider;
        private readonly LockManager lockManager;
        private readonly IFeatureManager featureManager;
        private readonly PathValidator pathValidator;
        private readonly IMetricsReporter metricsReporter;
        private readonly RetryStrategy readRetryStrategy;
        private readonly ITimeProvider timeProvider;

        public FetchFolderManager(
            TimeSpan folderMetadataTimeToLive,
            IMetadataManager metadataManager,
            IStorageProvider storageProvider,
            LockManager lockManager,
            IReferenceManager<long> referenceCountManager,
            IJournalChangeReferenceManager journalChangeManager,
            IFileRecoverManager fileRecoverManager,
            IFeatureManager featureManager,
            IPathConverter pathConverter,
            PathValidator pathValidator,
            IMetricsReporter metricsReporter,
            RetryStrategy readRetryStrategy,
            INativeOperations nativeOperations,
            ITimeProvider timeProvider
        ) : base(
            folderMetadataTimeToLive,
            metadataManager,
            fileRecoverManager,
            pathConverter,
            nativeOperations,
            referenceCountManager,
            journalChangeManager
        )
        {
            this.storageProvider = storageProvider;
            this.lockManager = lockManager;
            this.featureManager = featureManager;
            this.pathValidator = pathValidator;
            this.metricsReporter = metricsReporter;
            this.readRetryStrategy = readRetryStrategy;
            this.timeProvider = timeProvider;
        }

        public override Optional<Folder> FetchFolder(string relativePath, MetricsReport metricsReport, bool forceFetch = false)
        {
            return MetricsUtils.Instrument(metricsReport,
                "ListFolder.local",
                () => FetchFolder(relativePath, forceFetch, metricsReport)
            );
        }

        private Optional<Folder> FetchFolder(string relativePath, bool forceFetch, MetricsReport report)
        {
            // We don't always need to fetch list of files for given folder.
            // Let's see what have we in cache. If nothing has changed we can skip all folder processing process and save some CPU and memory too.
            if (ShouldSkipFolderFetch(relativePath, forceFetch, report, out var metadata, out var emptyOptionalOfFolder, readFolderContentFromCache: true))
            {
                return emptyOptionalOfFolder;
            }


            using (var transaction = BeginTransaction())
            {
                Optional<Folder> result = FetchFolder(transaction, relativePath, metadata, forceFetch, report);

                transaction.Commit();

                return result;
            }
        }

        private Optional<Folder> FetchFolder(IMetadataManagerTransaction transaction, string relativePath, ResourceMetadata metadata, bool forceFetch, MetricsReport report)
        {
            DirectoryInfo folderInfo = new DirectoryInfo(ToFullPath(relativePath));

            var fetchStarted = timeProvider.UtcNow;
            
            List<LocalFolderMetadata> folders = null;
            List<FileMetadata> documents = null;

            try
            {
                LOG.Debug($"Fetching folder at '{relativePath}'");

                MetricsUtils.Instrument(report,
                    "ListFolder.remote",
                    () => {
                        // retry all storage calls for transient errors if enabled
                        readRetryStrategy.Call(() => storageProvider.ListFolder(metadata.Id, out folders, out documents));
                    },
                    logOnFailure: false
                );
            }
            catch (NoServerConnectionException)
            {
                // Offline Mode Support
                LOG.Debug($"Server is unavailable, removing placeholder files in {relativePath}");

                ClearPlaceholders(
                    transaction, 
                    relativePath, 
                    folderInfo,
                    fetchStarted);

                UpdateFolderState(transaction, relativePath, metadata, ResourceState.PLACEHOLDER, null);

                return Optional.empty<Folder>();
            }
            catch (InvalidAccessTokenException)
            {
                // User not authenticated - Suppress anonymous failures
                LOG.Debug($"Customer is not authenticated, removing placeholder files in {relativePath}");

                ClearPlaceholders(
                    transaction, 
                    relativePath, 
                    folderInfo,
                    fetchStarted);

                UpdateFolderState(transaction, relativePath, metadata, ResourceState.PLACEHOLDER, null);

                return Optional.empty<Folder>();
            }
            catch (Exception e)
            {
                LOG.Error($"Failed to list folder: path='{relativePath}', id='{metadata.Id}'", e);
                throw;
            }

            var folderNames = folders.ConvertAll(d => d.Name);
            var fileNames = documents.ConvertAll(f => f.Name);

            // When there are local changes, mark local only folders and documents as modified and remove any that are deleted on the server.
            // With file recover feature  we have to return list of all not deleted resources so it should be collected and later passed on as a parameter to CreateOrUpdatePlaceholderIfNecessary() method.
            // Otherwise that method might delete already recovered, existing resource (because we have not yet removed it's path from ChildrenCache using folder.ext.bak pattern).
            // Keeping all not deleted resource IDs in a list allow us to exclude currently recovered folder from processing and later recover it.
            ISet<string> localNonDeletedResourceIds = new HashSet<string>();

            if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
            {
                WhenOnlyLocal(transaction, relativePath, folderNames, folderInfo.GetDirectories(), info =>
                {
                    return DeleteLocalOutOfSyncFolder(
                            transaction,
                            relativePath,
                            info.Name,
                            Optional.of(fetchStarted) 
                    );
                }, out var localNonDeletedFolders);
                localNonDeletedResourceIds.UnionWith(localNonDeletedFolders);
            }
            else
            {
                WhenOnlyLocal(folderNames, folderInfo.GetDirectories(), info =>
                {
                    DeleteLocalOutOfSyncFolder(
                        transaction,
                        relativePath, 
                        info.Name,
                        Optional.of(fetchStarted)
                    );
                });
            }

            Func<FileSystemInfo, bool> deleteLocalOutOfSyncDoc = info =>
            {
                // Don't delete metadata of local documents that have not been synced yet (they are being created).
                return !transaction.TryGetValue(Path.Combine(relativePath, info.Name), out var currentMetadata) || currentMetadata.State != ResourceState.LOCAL ? DeleteLocalOutOfSyncDocument(
                    transaction, 
                    relativePath, 
                    info.Name, 
                    blockIfParentsContainUnsyncedResources: true, 
                    Optional.of(fetchStarted) 
                ) : false;
            };
            // With file recover feature  we have to return list of all not deleted resources so it should be collected and later passed on as a parameter to CreateOrUpdatePlaceholderIfNecessary() method.
            // Otherwise that method might delete already recovered, existing resource (because we have not yet removed it's path from ChildrenCache using folder.ext.bak pattern).
            // Keeping all not deleted resource IDs in a list allow us to exclude currently recovered folder from processing and later recover it.
            if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
            {
                WhenOnlyLocal(transaction, relativePath, fileNames, folderInfo.GetFiles(), info =>
                {
                    // Don't delete metadata of local documents that have not been synced yet (they are being created).
                    return deleteLocalOutOfSyncDoc(info);
                }, out var localNonDeletedDocs);
                localNonDeletedResourceIds.UnionWith(localNonDeletedDocs);
            }
            else
            {
                WhenOnlyLocal(fileNames, folderInfo.GetFiles(), info =>
                {
                    // Don't delete metadata of local documents that have not been synced yet (they are being created).
                    deleteLocalOutOfSyncDoc(info);
                });
            }

            MetricsUtils.Instrument(report, "CreateFolderPlaceholders.local",
                () => folders.ForEach(folder =>
                {
                    // With file recover feature  we have to check are we creating placeholder for resource that is already present on file system (should not, log errors, skip creation).
                    if (localNonDeletedResourceIds.Contains(folder.Id))
                    {
                        LOG.Info($"Skipping creating of placeholder for folder with name: { folder.Name } and id: {folder.Id}");
                        report.AddCount("SkippedFolderPlaceholderCreation", 1);
                        return;
                    }

                    var folderPath = Path.Combine(relativePath, folder.Name);
                    var folderFullPath = ToFullPath(folderPath);
                    var relativeMountDrivePath = pathConverter.ToMountDrivePath(folderPath);
                    try
                    {
                        pathValidator.ValidateDirectory(relativeMountDrivePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Warn($"Skipping invalid path {relativeMountDrivePath}: {e.Message}");
                        return;
                    }

                    if (Directory.Exists(folderFullPath) && transaction.TryGetValue(folderPath, out var localItemMetadata) &&
                        localItemMetadata.Type == ResourceType.FOLDER && !string.Equals(localItemMetadata.Id, folder.Id))
                    {
                        DeleteLocalOutOfSyncFolder(
                            transaction,
                            relativePath, 
                            folder.Name,
                            Optional.empty<DateTime>()
                        );
                    }

                    CreateOrUpdatePlaceholderIfNecessary(transaction, folder, folderPath, report);
                })
            );

            MetricsUtils.Instrument(report, "CreateFilePlaceholders.local",
                () => documents.ForEach(document =>
                {
                    // With file recover feature  we have to check are we creating placeholder for resource that is already present on file system (should not, log errors, skip creation).
                    if (localNonDeletedResourceIds.Contains(document.Id))
                    {
                        LOG.Info($"Skipping creating of placeholder for document with name: { document.Name } and id: {document.Id}");
                        report.AddCount("SkippedDocumentPlaceholderCreation", 1);
                        return;
                    }

                    var documentPath = Path.Combine(relativePath, document.Name);
                    var documentFullPath = ToFullPath(documentPath);
                    var relativeMountDrivePath = pathConverter.ToMountDrivePath(documentPath);
                    try
                    {
                        pathValidator.Validate(relativeMountDrivePath);
                    }
                    catch (Exception e)
                    {
                        LOG.Warn($"Skipping invalid path {relativeMountDrivePath}: {e.Message}");
                        return;
                    }

                    if (File.Exists(documentFullPath) && transaction.TryGetValue(documentPath, out var localItemMetadata) &&
                        localItemMetadata.Type == ResourceType.FILE && localItemMetadata.Id != document.Id)
                    {
                        if (localItemMetadata.State == ResourceState.LOCAL)
                        {
                            RecoverLocalFileIfUnreferenced(transaction, documentPath);
                        }
                        else
                        {
                            DeleteLocalOutOfSyncDocument(
                                transaction,
                                relativePath, 
                                document.Name, 
                                true,
                                Optional.empty<DateTime>()
                            );
                        }
                    }

                    CreateOrUpdatePlaceholderIfNecessary(transaction, document, documentPath, report);

                    lockManager.Update(document.Id, document.LockData);
                })
            );
            
            UpdateFolderState(transaction, relativePath, metadata,
                ResourceState.PRESENT,
                null);

            return Optional.of(new Folder(relativePath, folderNames, fileNames));
        }

        private void CreateOrUpdatePlaceholderIfNecessary(IMetadataManagerTransaction transaction, LocalFolderMetadata folder, string folderRelativePath, MetricsReport report)
        {
            string folderFullPath = ToFullPath(folderRelativePath);
            if (File.Exists(folderFullPath))
            {
                LOG.Warn($"Unable to create folder at {folderRelativePath} a file by that name already exists");
                return;
            }

            var newMetadata = new ResourceMetadata.Builder(timeProvider)
                .SetId(folder.Id)
                .SetCreatedDate(DateTime.SpecifyKind(folder.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(folder.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetType(ResourceType.FOLDER)
                .SetState(ResourceState.PLACEHOLDER)
                .SetCachedSignature(folder.Signature.ValueOrDefault(null));

            var cachedAndValidState = transaction.TryGetValue(folderRelativePath, out var metadata) &&
                                       !ResourceState.DELETED.Equals(metadata.State) &&
                                       !ResourceState.IGNORED.Equals(metadata.State);

            var localFolderExist = Directory.Exists(folderFullPath);

            var addToCache = new Action(() =>
            {
                // Create folder and update cache.
                using (Profiler.Measure("folderFullPath", folderFullPath,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null,
                    "CreateOrUpdatePlaceholderIfNecessary.CreateDirectory"))
                {
                    Directory.CreateDirectory(folderFullPath);
                    transaction.Put(folderRelativePath, newMetadata.Build());
                }
            });

            if (cachedAndValidState)
            {
                if (localFolderExist)
                {
                    // Only update the metadata if it changed on the server.
                    if (metadata.State == ResourceState.PRESENT &&
                        (!DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate) ||
                        !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(folder.CreatedDate.ToUniversalTime(), metadata.CreatedDate)))
                    {
                        LOG.Debug($"Folder metadata already exists, path='{folderRelativePath}'. Will update the metadata.");
                        transaction.Put(folderRelativePath, newMetadata.Build());
                    }
                }
                else if (journalChangeManager.ExecuteUnlessIsReferenced(folderRelativePath,
                    Files.ANCESTOR_SUPPLIER, addToCache))
                {
                    // Cached folder metadata are found but no corresponding placeholder folder, re-create it.
                    // This could happen if the user accidentally deleted the folder placeholder.
                    report.AddCount("missingCacheError.folder", 1);
                    LOG.Error($"Cache missing for '{folderRelativePath}', recreated placeholder.");
                }
                else
                {
                    LOG.Debug($"Skip recreating placeholder because folder has pending changes, path='{folderRelativePath}'");
                }
            }
            else if (localFolderExist)
            {
                var recreatedMetadata = false;
                if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
                {
                    journalChangeManager.ExecuteUnlessIsReferenced(folderRelativePath, Files.ANCESTOR_SUPPLIER, () =>
                    {
                        if (!transaction.TryGetValue(folderRelativePath, out metadata) ||
                            ResourceState.DELETED.Equals(metadata.State))
                        {
                            // Metadata may be missing due to Anti-Virus shutdown. Recreate the metadata for such locally existing folder.
                            transaction.Put(folderRelativePath, newMetadata.Build());
                            report.AddCount("missingMetadataError.folder", 1);
                            LOG.Error($"Metadata missing for folder at '{folderRelativePath}', recreated metadata.");
                            recreatedMetadata = true;
                        }
                    });
                }

                if (!recreatedMetadata)
                {
                    // Skip this folder, all subfolders and documents.
                    LOG.Debug($"Skip creating placeholder because folder already exists locally, path='{folderRelativePath}'");
                }
            }
            else
            {
                addToCache();
                LOG.Info($"Created placeholder folder at '{folderRelativePath}'");
            }
        }

        private void CreateOrUpdatePlaceholderIfNecessary(IMetadataManagerTransaction transaction, FileMetadata file,
            string documentRelativePath, MetricsReport report)
        {
            string documentFullPath = ToFullPath(documentRelativePath);
            if (Directory.Exists(documentFullPath))
            {
                LOG.Warn($"Unable to create file at {documentRelativePath} a folder by that name already exists");
                return;
            }

            var newMetadata = new ResourceMetadata.Builder(timeProvider)
                .SetId(file.Id)
                .SetCreatedDate(DateTime.SpecifyKind(file.CreatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(file.LastUpdatedDate.ToUniversalTime(), DateTimeKind.Utc))
                .SetType(ResourceType.FILE)
                .SetState(ResourceState.PLACEHOLDER)
                .SetSize(file.Size)
                .SetCachedSignature(file.Signature);

            var cachedAndValidState = transaction.TryGetValue(documentRelativePath, out var metadata) &&
                                      !ResourceState.DELETED.Equals(metadata.State) &&
                                      !ResourceState.RECOVERED.Equals(metadata.State);

            var localDocumentExist = File.Exists(documentFullPath);

            var addToCache = new Action(() =>
            {
                // Create file and update cache.
                using (Profiler.Measure("documentFullPath", documentFullPath,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null,
                    "CreateOrUpdatePlaceholderIfNecessary.File.Create"))
                {
                    File.Create(documentFullPath).Close();
                    transaction.Put(documentRelativePath, newMetadata.Build());
                }
            });

            if (cachedAndValidState)
            {
                if (localDocumentExist)
                {
                    if (metadata.State == ResourceState.PRESENT &&
                        (file.Size != metadata.Size || !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.LastUpdatedDate.ToUniversalTime(), metadata.LastUpdatedDate) ||
                        !DateTimeTicksPrecisionComparison.EqualsToMillisPrecision(file.CreatedDate.ToUniversalTime(), metadata.CreatedDate)))
                    {
                        LOG.Debug($"File metadata already exists, path='{documentRelativePath}'. will update the metadata.");
                        transaction.Put(documentRelativePath, newMetadata.Build());
                    }
                }
                else if (journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath,
                    Files.ANCESTOR_SUPPLIER,
                    addToCache)
                )
                {
                    // Cached item found but no corresponding placeholder document, re-create it.
                    // This could happen if the user accidentally deleted the doc placeholder.
                    report.AddCount("missingCacheError.document", 1);
                    LOG.Error($"Cache missing for '{documentRelativePath}', recreated placeholder.");
                }
                else
                {
                    LOG.Debug($"Skip recreating placeholder because file has pending changes, path='{documentFullPath}'");
                }
            }
            else if (localDocumentExist)
            {
                var recoveredFile = false;
                if (featureManager.IsFeatureEnabled(FeatureName.RecoverResourceWithNoMetadata))
                {
                    journalChangeManager.ExecuteUnlessIsReferenced(documentRelativePath, Files.ANCESTOR_SUPPLIER, () =>
                    {
                        if (!transaction.TryGetValue(documentRelativePath, out metadata) ||
                            ResourceState.DELETED.Equals(metadata.State))
                        {
                            recoveredFile = RecoverLocalFileIfUnreferenced(transaction, documentRelativePath);
                        }
                    });
                }

                if (recoveredFile)
                {
                    // Metadata may be missing due to Anti-Virus shutdown. Recreate the metadata for such locally existing file.
                    addToCache();
                    report.AddCount("missingMetadataError.document", 1);
                    LOG.Error($"Metadata missing for document at '{documentRelativePath}', placeholder recreated.");
                }
                else
                {
                    LOG.Debug($"Skip creating placeholder because file already exists locally, path='{documentFullPath}'");
                }
            }
            else
            {
                addToCache();
                LOG.Info($"Created placeholder file at '{documentRelativePath}'");
            }
        }
    }

    public class Folder
    {
        public readonly string RelativePath;
        public readonly List<string> ChildFolderNames;
        public readonly List<string> ChildFileNames;

        public Folder(string relativePath, List<string> folderNames, List<string> fileNames)
        {
            RelativePath = relativePath;
            ChildFolderNames = folderNames;
            ChildFileNames = fileNames;
        }
    }
}
