/*
 * Refreshes the cached last-updated date of a path, taking the time from the caller or else from
 * the local file's last write time. It notifies the native layer only when the cache entry
 * changed, and runs the whole step inside Functions.RunSafely with instrumentation.
 */
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;
using RenvaLia.Cache;
using RenvaLia.Cache.Model;
using System;
using System.IO;

namespace RenvaLia.FileSystem.Util
{
    public class UpdateMetadataHelper
    {
        private readonly IPathConverter pathConverter;
        private readonly IMetadataManager metadataManager;
        private readonly INativeOperations nativeOperations;

        public UpdateMetadataHelper(IPathConverter pathConverter, IMetadataManager metadataManager, INativeOperations nativeOperations)
        {
            this.pathConverter = Objects.RequireNonNull(pathConverter);
            this.metadataManager = Objects.RequireNonNull(metadataManager);
            this.nativeOperations = Objects.RequireNonNull(nativeOperations);
        }

        /// <summary>
        /// An empty lastWriteTime reads the time from disk. For a missing file this throws
        /// FileNotFoundException inside the RunSafely wrapper, and the cache is not updated.
        /// </summary>
        public void TryUpdateLastUpdatedDate(MetricsReport report, string relativePath, Optional<DateTime> lastWriteTime)
        {
            Functions.RunSafely(() =>
            {
                MetricsUtils.Instrument(report, "TryUpdateLastUpdatedDate.local", () =>
                {
                    // ToUniversalTime treats a value of unspecified kind as local time, so a
                    // caller's time is shifted unless it is already marked Utc.
                    DateTime lastModifiedDateUtc = lastWriteTime.HasValue ? lastWriteTime.Value.ToUniversalTime() : GetFileLastWriteTimeUtc(relativePath);

                    // SpecifyKind stamps the value as Utc so the cache always receives a UTC-kind
                    // date, whichever branch produced it.
                    bool updated = metadataManager.Update(relativePath, 
                        state: null, 
                        lastUpdatedDateUtc: DateTime.SpecifyKind(lastModifiedDateUtc, DateTimeKind.Utc), 
                        refreshLastAccessedTime: false
                    );

                    if (updated)
                    {
                        nativeOperations.FileOrFolderUpdated(pathConverter.ToMountDrivePath(relativePath));
                    }
                }, logOnFailure: false);
            });
        }

        /// <summary>
        /// A missing file is rejected explicitly because File.GetLastWriteTimeUtc returns a fixed
        /// default time instead of throwing, which would otherwise be written to the cache.
        /// </summary>
        private DateTime GetFileLastWriteTimeUtc(string relativePath)
        {
            string path = pathConverter.ToFullPath(relativePath);

            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }

            return File.GetLastWriteTimeUtc(path);
        }
    }
}
