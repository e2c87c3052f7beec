/*
 * Replays journal entries to recover locally changed files through IFileRecoverManager. Process
 * walks the batch once. It recovers Create, Update and CreateLocal entries, plus Moves whose
 * previous path is LOCAL in the metadata, and it completes every entry whatever the outcome. A
 * per-call map from FileId to recovered paths prevents recovering the same file at the same path
 * twice, and a non-empty map at the end triggers one tray notification.
 */
using System.Collections.Generic;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using RenvaLia.Util;
using IxbeRex.Assets;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using RenvaLia.Native;
using System;

namespace RenvaLia.Sync
{
    public class RecoveryJournalProcessor : IJournalProcessor
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RecoveryJournalProcessor));

        private readonly IMetadataManager metadataManager;
        private readonly IFileRecoverManager fileRecoverManager;
        private readonly ISystemNotification systemNotification;
        private readonly ITimeProvider timeProvider;
        private readonly RecoveryReason recoveryReason;

        /// <summary>
        /// The public constructor uses DefaultTimeProvider.INSTANCE, while the internal one accepts
        /// any ITimeProvider for the folder timestamp.
        /// </summary>
        public RecoveryJournalProcessor(IMetadataManager metadataManager, IFileRecoverManager fileRecoverManager, ISystemNotification systemNotification, RecoveryReason recoveryReason) : this(metadataManager, fileRecoverManager, systemNotification, recoveryReason, DefaultTimeProvider.INSTANCE)
        {}
        
        internal RecoveryJournalProcessor(IMetadataManager metadataManager, IFileRecoverManager fileRecoverManager,  ISystemNotification systemNotification, RecoveryReason recoveryReason, ITimeProvider timeProvider)
        {
            this.metadataManager = metadataManager;
            this.fileRecoverManager = fileRecoverManager;
            this.systemNotification = systemNotification;
            this.recoveryReason = recoveryReason;
            this.timeProvider = timeProvider;
        }

        public void Process(IList<OptimizedEntry> entries, bool driveInReadOnlyMode, MetricsReport report)
        {
            // Only successful recoveries fill this map, so its size shows whether anything was
            // recovered in this call.
            IDictionary<long, ISet<string>> fileIdToPathMapping = new Dictionary<long, ISet<string>>();
            Optional<string> recoveredDirectoryPrefix = Optional.Empty<string>();
            // Only logout recovery gets a time-stamped folder name, and other reasons pass an
            // empty prefix. The name is computed once, so every file in the batch shares the same
            // folder.
            if(recoveryReason == RecoveryReason.RecoveryJournalOnLogout)
            {
                recoveredDirectoryPrefix = Optional.Of(GetTimeStampedFolderName());
            }

            foreach (var entry in entries)
            {
                LOG.Info($"Reason='{recoveryReason}' - Recovering {entry.Entry}");
                switch (entry.Entry.Action)
                {
                    case Actions.Create:
                    case Actions.Update:
                    case Actions.CreateLocal:
                        RecoverEntryIfNeeded(entry, recoveredDirectoryPrefix, fileIdToPathMapping);
                        break;
                    case Actions.Move:
                        ResourceMetadata metadata = null;
                        // Metadata is looked up by the Move's PreviousPath, but recovery uses its
                        // CurrentPath. Moves from an unknown or non-LOCAL path are only completed.
                        if (metadataManager.TryGetValue(entry.Entry.PreviousPath, out metadata) && metadata.State == ResourceState.LOCAL)
                        {
                            RecoverEntryIfNeeded(entry, recoveredDirectoryPrefix, fileIdToPathMapping);
                        }
                        break;
                }
                // Reached for every entry, including Delete and the other actions the switch
                // ignores, and including entries whose recovery was skipped or returned false.
                entry.Complete();
            }

            if (fileIdToPathMapping.Count > 0)
            {
                systemNotification.ShowNotification(StringResources.SysTray_Notification_JournalRecovered);
            }
        }

        /// <summary>
        /// Skips a FileId and CurrentPath pair already recovered in this batch; for example, a
        /// Create then an Update of file 5 at a.txt trigger one recovery. The pair is recorded only
        /// when RecoverLocalFile returns true, so a later entry retries a failed one. FileId.Value
        /// requires each entry to carry a FileId.
        /// </summary>
        private void RecoverEntryIfNeeded(OptimizedEntry entry, Optional<string> recoveredDirectoryPrefix, IDictionary<long, ISet<string>> fileIdToPathMapping)
        {
            ISet<string> pathsWhosePlaceholdersWereCreated;
            if (fileIdToPathMapping.TryGetValue(entry.Entry.FileId.Value, out pathsWhosePlaceholdersWereCreated))
            {
                if (pathsWhosePlaceholdersWereCreated.Contains(entry.Entry.CurrentPath))
                {
                    LOG.Info($"Skipping recovery of file since it was already recovered: fileId='{entry.Entry.FileId.Value}', sourcePath='{entry.Entry.CurrentPath}'");
                    return;
                }
            }

            if(fileRecoverManager.RecoverLocalFile(entry.Entry.CurrentPath, entry.Entry.FileId.Value, recoveredDirectoryPrefix, recoveryReason, Optional.Empty<Object>()))
            {
                // The out variable is null when this FileId had no set yet, so the set is created
                // on its first success.
                if(pathsWhosePlaceholdersWereCreated == null)
                {
                    pathsWhosePlaceholdersWereCreated = new HashSet<string>();
                    fileIdToPathMapping[entry.Entry.FileId.Value] = pathsWhosePlaceholdersWereCreated;
                }
                pathsWhosePlaceholdersWereCreated.Add(entry.Entry.CurrentPath);
            }
        }

        internal string GetTimeStampedFolderName()
        {
            // Formats as year-month-day followed by a 12-hour clock with dots and an AM/PM
            // designator; for example, 14:05 ends as "02.05 PM". The designator comes from the
            // current culture.
            return this.timeProvider.Now.ToString("yyyy-MM-dd hh.mm tt");
        }
    }
}
