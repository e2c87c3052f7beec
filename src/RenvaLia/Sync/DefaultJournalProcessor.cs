namespace RenvaLia.Sync
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using RenvaLia.Cache;
    using RenvaLia.Cache.Model;
    using RenvaLia.Reference;
    using RenvaLia.StorageProvider;
    using RenvaLia.StorageProvider.Exceptions;
    using IxbeRex.Metrics;
    using IxbeRex.Util;
    using log4net;

    using static EvmeLor.Profiler;

    /// <summary>
    /// DefaultJournalProcessor.
    /// </summary>
    public class DefaultJournalProcessor : IJournalProcessor
    {
        /// <summary>
        /// Shared signature of ProcessNormal and ProcessElided, so Instrument can wrap either one
        /// the same way.
        /// </summary>
        private delegate void Processor(
            OptimizedEntry entry,
            bool driveInReadOnlyMode,
            MetricsReport report);

        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultJournalProcessor));

        private readonly ICacheManager cacheManager;

        private readonly IReferenceManager<long> refManager;

        private readonly IMetadataManager metadataManager;

        private readonly IStorageProvider storageProvider;

        private readonly RetryStrategy writeRetryStrategy;

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultJournalProcessor"/> class.
        /// </summary>
        /// <param name="cacheManager">Responsible for fielding file primitive op requests (i.e. 
        /// updating content, moving files) and relaying them to the backing file system.
        /// </param>
        /// <param name="refManager">Reference manager whose references are released post 
        /// journal entry completion.
        /// </param>
        /// <param name="metadataManager">Manager of local cached, metadata for remote 
        /// documents.
        /// </param>
        /// <param name="storageProvider"> Storage layer used to process (enqueued) journal 
        /// entries.
        /// </param>
        public DefaultJournalProcessor(
            ICacheManager cacheManager,
            IReferenceManager<long> refManager,
            IMetadataManager metadataManager,
            IStorageProvider storageProvider) : this(
                cacheManager,
                refManager,
                metadataManager,
                storageProvider,
                RetryStrategies.DEFAULT_WRITE_RETRY_STRATEGY)
        {
        }

        /// <summary>
        /// Lets the retry strategy for remote deletes be supplied; the public constructor passes
        /// the default write retry strategy.
        /// </summary>
        internal DefaultJournalProcessor(
            ICacheManager cacheManager,
            IReferenceManager<long> refManager,
            IMetadataManager metadataManager,
            IStorageProvider storageProvider,
            RetryStrategy writeRetryStrategy)
        {
            this.cacheManager = cacheManager;
            this.refManager = refManager;
            this.metadataManager = metadataManager;
            this.storageProvider = storageProvider;
            this.writeRetryStrategy = writeRetryStrategy;
        }

        /// <summary>
        /// Process.
        /// </summary>
        /// <param name="entries">entries.</param>
        /// <param name="driveInReadOnlyMode">driveInReadOnlyMode.</param> 
        /// <param name="report">report.</param>
        public void Process(
            IList<OptimizedEntry> entries,
            bool driveInReadOnlyMode,
            MetricsReport report)
        {
            // Each aggregate entry runs first, then its elided entries, then Complete. If any of
            // them throws, that entry is not completed and the entries after it are not processed.
            foreach (OptimizedEntry entry in entries)
            {
                LOG.Info($"Processing entry={entry.Entry}");

                // nameof gives only the last identifier, so the path is recorded under the key
                // "CurrentPath".
                using (Measure(
                    nameof(entry.Entry.CurrentPath),
                    entry.Entry?.CurrentPath,
                    null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null,
                    "ProcessNormalJournalEntry"))
                {
                    Instrument(entry, driveInReadOnlyMode, report, ProcessNormal);
                }

                // Elided entries make no storage calls of their own. ProcessElided only releases
                // references and, for deletes, updates local metadata.
                foreach (OptimizedEntry elided in entry.ElidedEntries)
                {
                    LOG.Info($"Eliding entry={elided.Entry}");

                    using (Measure(
                        nameof(elided.Entry.CurrentPath),
                        elided.Entry?.CurrentPath,
                        null, null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, null, null,
                        "ProcessElidedJournalEntry"))
                    {
                        Instrument(elided, driveInReadOnlyMode, report, ProcessElided);
                    }
                }

                // Finally, we complete aggregate message.
                entry.Complete();
            }
        }

        private void ProcessNormal(
            OptimizedEntry optEntry,
            bool driveInReadOnlyMode,
            MetricsReport report)
        {
        // On a read-only drive, uploads and moves are asked not to make a temp copy of the
        // content.
        bool createTmpFileCopy = !driveInReadOnlyMode;
        JournalEntry entry = optEntry.Entry;

        // Actions without a case do nothing here, but Process still completes the entry.
        switch (entry.Action)
        {
            case Actions.Create:
            {
                // Simply, pull latest content and update in cache.
                cacheManager.UploadDocument(
                    entry.CurrentPath,
                    entry.FileId.Value,
                    createTmpFileCopy,
                    Optional.ofNullable(entry.SourceResourceId));
            }

            break;

            case Actions.CreateLocal:
            {
                cacheManager.CreateLocalOnlyFile(
                        entry.CurrentPath,
                        entry.FileId.Value);
            }

            break;

            case Actions.Update:
            {
                    // Simply, pull latest content and update in cache.
                    cacheManager.UploadDocument(
                        entry.CurrentPath,
                        entry.FileId.Value,
                        createTmpFileCopy,
                        Optional.ofNullable(entry.SourceResourceId));

                // A reference is released only after the upload returns without throwing, and only
                // for entries that are not synthetic.
                if (!optEntry.IsSynthetic)
                {
                    // Release reference to link successfully created.
                    refManager.ReleaseReference(entry.FileId.Value, entry.ReferenceId);
                }
            }

            break;

            case Actions.CreateFolder:
            {
                // Simply, create and cache folder.
                cacheManager.CreateFolder(entry.CurrentPath);
            }

            break;

            case Actions.CreateLocalFolder:
            {
                // Create the folder locally without making
                // the service call.
                cacheManager.CreateLocalOnlyFolder(
                        entry.CurrentPath);
            }

            break;

            case Actions.Delete:
            case Actions.DeleteFolder:
            {
                // false means not local-only, so a synced resource is also deleted remotely.
                deleteHandler(optEntry, false, report);
            }

            break;

            case Actions.Move:
            {
                // File move/rename.
                // We will create a seperate
                // tmpFile copy for renames so that the original
                // file can be left alone.
                fileMoveHandler(entry, createTmpFileCopy, report);

                // The release happens even when fileMoveHandler skipped the move because no
                // metadata existed at the previous path.
                if (!optEntry.IsSynthetic)
                {
                    refManager.ReleaseReference(entry.FileId.Value, entry.ReferenceId);
                }
            }

            break;

            case Actions.MoveFolder:
            {
                // Folder move/rename.
                // We don't need to create a separate
                // tmpFile copy for folder rename
                // because we delete the copy and
                // rename the original.
                cacheManager.MoveOrRenameFolder(
                        entry.PreviousPath,
                        entry.CurrentPath);
            }

            break;
        }
    }

        private void ProcessElided(
            OptimizedEntry optEntry,
            bool driveInReadOnlyMode,
            MetricsReport report)
        {
        JournalEntry entry = optEntry.Entry;

        // The counter name includes the action, e.g. an elided Delete adds 1 to
        // "processDeleteAsElided".
        report.AddCount($"process{entry.Action}AsElided", 1D);

        // Elided Create, CreateFolder, Move-folder and other actions only add to the counter
        // above.
        switch (entry.Action)
        {
            case Actions.Update:
            {
                if (!optEntry.IsSynthetic)
                {
                    refManager.ReleaseReference(entry.FileId.Value, entry.ReferenceId);
                }
            }

            break;

            case Actions.Move:
            {
                if (!optEntry.IsSynthetic)
                {
                    refManager.ReleaseReference(entry.FileId.Value, entry.ReferenceId);
                }
            }

            break;

            case Actions.Delete:
            case Actions.DeleteFolder:
            {
                // true means local-only: the remote delete is left to the folder delete this entry
                // was folded into.
                deleteHandler(optEntry, true, report);
            }

            break;
        }
    }

        private void deleteHandler(OptimizedEntry optEntry, bool localOnlyOperation, MetricsReport report)
        {
        JournalEntry entry = optEntry.Entry;

        // With no metadata, or a RECOVERED or IGNORED state, nothing is deleted remotely or
        // locally, and the entry still counts as processed.
        if (!metadataManager.TryGetValue(entry.CurrentPath, out ResourceMetadata metadata) ||
            metadata.State == ResourceState.RECOVERED ||
            metadata.State == ResourceState.IGNORED)
        {
                // Skip and complete because metadata does not exist or we know
                // it is recovered folder which was not present on server.
                report.AddCount($"process{entry.Action}AsSkip", 1);
            LOG.Info(entry.CurrentPath + " does not exist remotely so skipping delete");
            return;
        }

        // Only clear cache meta if optimizer synthesized this journal
        // operation.
        bool deleteLocalEvenIfCached = !localOnlyOperation ||
            (optEntry.ElidedInto.HasValue &&
            optEntry.ElidedInto.Value == Actions.DeleteFolder);

        // deleteLocalEvenIfCached is true for every non-elided delete. For an elided one it is
        // true only when ElidedInto is DeleteFolder, as FolderDeleteOptimizer sets it. A LOCAL
        // resource has no remote copy, so its metadata is simply removed.
        if (ResourceState.LOCAL == metadata.State)
        {
            if (deleteLocalEvenIfCached)
            {
                // Since the resource was never synchronized with server, no need
                // to attempt remove. remove local cache
                // and completed entry.
                metadataManager.Remove(entry.CurrentPath);
            }
        }
        else
        {
            // Perform remote only delete if we are processing the original
            // userdelete message, not optimizer synthesized message.
            if (!localOnlyOperation)
            {
                // If this throws after retries, the metadata update below does not run and the
                // resource keeps its state.
                deleteRemoteResource(entry, metadata);
            }

            if (deleteLocalEvenIfCached)
            {
                // A synced resource is marked DELETED rather than removed, unlike the LOCAL case
                // above.
                metadataManager.Update(
                    entry.CurrentPath,
                    ResourceState.DELETED,
                    null,
                    true);
            }
        }
    }

        private void deleteRemoteResource(JournalEntry entry, ResourceMetadata metadata)
        {
        // Set the right deletion action, since we currently
        // share the implementation for document based and
        // folder based delete.
        Action<string, bool> deleteAction;

        // Only Delete and DeleteFolder are accepted; any other action throws before any storage
        // call.
        if (entry.Action == Actions.Delete)
        {
            deleteAction = storageProvider.DeleteDocument;
        }
        else if (entry.Action == Actions.DeleteFolder)
        {
            deleteAction = storageProvider.DeleteFolder;
        }
        else
        {
            throw new ArgumentException("Not supported action type: " + entry.Action);
        }

        // Attributes check is used for service to recycle the resource,
        // to facilitate recovery, while still mainting the same
        // semantics of applications.
        bool recycleIfPossible =
            isRecycleable(entry.CurrentPath, entry.Attributes);

            // Not-found is swallowed inside the retried call, so a delete that already took effect
            // ends as success instead of failing.
            writeRetryStrategy.Call(() =>
            {
                try
                {
                    deleteAction(metadata.Id, recycleIfPossible);
                }
                catch (ResourceNotFoundException ex)
                {
                    // Delete expected to be idempotent.
                    LOG.Debug("Could not find document to delete, treating as successful delete.", ex);
                }
            });
    }

        /// <summary>
        /// Only the file name is checked, not the directory part. Hidden or temporary-named files
        /// give false, so their deletes are sent with recycleIfPossible false.
        /// </summary>
        private static bool isRecycleable(string relativePath, FileAttributes attributes)
        {
        // Do not send hidden files to the service because on Windows, some temporary files
        // may have the hidden attribute set. We do not want to perform file operations (delete, move)
        // on these kind of temporary files. Also avoid doing operations on temporary files conntaining
        // "~" and on files containing ".tmpfile".
        return
            !Files.IsHidden(attributes) &&
            !Files.IsTemporaryFile(Path.GetFileName(relativePath));
    }

        private void fileMoveHandler(
            JournalEntry entry,
            bool createTmpFileCopy,
            MetricsReport report)
        {
        // The move is looked up by the previous path, because the metadata has not moved yet.
        if (!metadataManager.TryGetValue(entry.PreviousPath, out ResourceMetadata metadata))
        {
                // Can't process this rename. Move on...
                LOG.Info($"Document move skipped as local metadata does not exist, path='{entry.PreviousPath}'");
            return;
        }
        else if (ResourceState.LOCAL == metadata.State)
        {
                // If the document exists in a local state that means there is nothing we can operate on
                // in the SP. so we should remove the local metadata that exists and just create
                // the document locally (including content).
                metadataManager.Remove(entry.PreviousPath);
            // A LOCAL file has nothing remote to move. Its old metadata is dropped and the content
            // is uploaded at the new path with no source resource id.
            cacheManager.UploadDocument(
                    entry.CurrentPath,
                    entry.FileId.Value,
                    createTmpFileCopy,
                    Optional.Empty<string>());
            return;
        }

        cacheManager.MoveOrRenameDocument(
                   entry.PreviousPath,
                   entry.FileId.Value,
                   entry.CurrentPath,
                   createTmpFileCopy);
    }

        /// <summary>
        /// Runs the given processor inside nested metrics timers. For Create, Update and
        /// CreateLocal it first records the content size.
        /// </summary>
        private void Instrument(
            OptimizedEntry optEntry,
            bool driveInReadOnlyMode,
            MetricsReport report,
            Processor processor)
        {
            JournalEntry entry = optEntry.Entry;
            // Get sizes prior to processing the entry.
            // There is a file size entry in the logs:
            // key: "sizeInBytes" value=long (number of bytes of content)

            if (optEntry.Entry.Action == Actions.Create || optEntry.Entry.Action == Actions.Update || optEntry.Entry.Action == Actions.CreateLocal)
            {
                // Expensive call.
                Optional<long> sizeInBytes = Functions.RunSafely(
                    () => cacheManager.GetFileSize((long)optEntry.Entry.FileId), true);

                // RunSafely gives an empty value if GetFileSize fails. Only a warning is logged,
                // and the entry is still processed.
                if (sizeInBytes.HasValue)
                {
                    entry.MetricsReport.Properties["sizeInBytes"] = sizeInBytes.Value.ToString();
                }
                else
                {
                    LOG.Warn($"Hardlink file missing, will reattempt recreation in CacheManager: {entry.CurrentPath}, FileId: {entry.FileId}.");
                }
            }

            // The outer timer goes to the batch report (e.g. "processUpdate"), the inner one to
            // the entry's own report as "remote". "total" is recorded even if the processor
            // throws.
            MetricsUtils.Instrument(report, $"process{entry.Action}", () =>
            {
                MetricsUtils.Instrument(entry.MetricsReport, "remote", () =>
                {
                    try
                    {
                        processor(optEntry, driveInReadOnlyMode, report);
                        LOG.Info($"Processed entry, path='{entry.CurrentPath}'");
                    }
                    finally
                    {
                        entry.MetricsReport.AddDurationSinceReportStart("total");
                    }
                }, false);
            }, false);
        }
    }
}
