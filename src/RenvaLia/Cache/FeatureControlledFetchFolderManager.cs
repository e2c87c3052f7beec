/*
 * Routes folder fetches to one of two inner managers, chosen by the UseAsyncFetchFolder feature
 * flag. The constructor builds both managers at once from the same dependencies. Each call reads
 * the flag again, so flipping it changes routing for the next call without rebuilding this object.
 */
using System;
using System.Threading.Tasks;
using RenvaLia.FeatureManager;
using RenvaLia.FeatureManager.FeatureFetcher;
using RenvaLia.Reference;
using RenvaLia.StorageProvider;
using IxbeRex.Metrics;
using IxbeRex.Native;
using IxbeRex.Util;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Implementing both interfaces lets callers of either one get the same flag-based routing.
    /// </summary>
    public class FeatureControlledFetchFolderManager : IAsyncFetchFolderManager, IFetchFolderManager
    {
        /// <summary>
        /// Used when the flag is off.
        /// </summary>
        private readonly IFetchFolderManager fetchFolderManager;
        /// <summary>
        /// Used when the flag is on.
        /// </summary>
        private readonly IAsyncFetchFolderManager asyncFetchFolderManager;
        private readonly IFeatureManager featureManager;

        public FeatureControlledFetchFolderManager(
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
            ITimeProvider timeProvider,
            IThrottleManager asyncFetchThrottleManager
        )
        {
            // The same feature manager is also passed into both inner managers.
            this.featureManager = featureManager;

            fetchFolderManager = new FetchFolderManager(
                folderMetadataTimeToLive,
                metadataManager,
                storageProvider,
                lockManager,
                referenceCountManager,
                journalChangeManager,
                fileRecoverManager,
                featureManager,
                pathConverter,
                pathValidator,
                metricsReporter,
                readRetryStrategy,
                nativeOperations,
                timeProvider
            );

            // Takes the same dependencies as the synchronous manager plus the throttle manager,
            // which only this one receives.
            asyncFetchFolderManager = new AsyncFetchFolderManager(
                folderMetadataTimeToLive,
                metadataManager,
                storageProvider,
                lockManager,
                referenceCountManager,
                journalChangeManager,
                fileRecoverManager,
                featureManager,
                pathConverter,
                pathValidator,
                metricsReporter,
                readRetryStrategy,
                nativeOperations,
                timeProvider,
                asyncFetchThrottleManager
            );
        }

        /// <summary>
        /// The flag is checked on this call only, so two calls in a row can take different paths if
        /// it changes in between.
        /// </summary>
        public virtual Task AsyncFetchFolder(string relativePath, MetricsReport metricsReport, bool useSyncFetchForPlaceholder)
        {
            // Check the feature flag value for the Async Hydration feature.
            if (featureManager.IsFeatureEnabled(FeatureName.UseAsyncFetchFolder))
            {
                return asyncFetchFolderManager.AsyncFetchFolder(relativePath, metricsReport, useSyncFetchForPlaceholder);
            }
            else
            {
                // The synchronous fetch finishes on the calling thread before a completed task is
                // returned, so its exceptions surface directly rather than through the task.
                // useSyncFetchForPlaceholder has no effect in this branch.
                return Task.FromResult(fetchFolderManager.FetchFolder(relativePath, metricsReport));
            }
        }

        public virtual Optional<Folder> FetchFolder(string relativePath, MetricsReport metricsReport, bool forceFetch = false)
        {
            // Check the feature flag value for the Async Hydration feature.
            if (featureManager.IsFeatureEnabled(FeatureName.UseAsyncFetchFolder))
            {
                // Even the synchronous entry point goes through the async manager while the flag
                // is on.
                return asyncFetchFolderManager.FetchFolder(relativePath, metricsReport, forceFetch);
            }
            else
            {
                // forceFetch is passed on unchanged in both branches.
                return fetchFolderManager.FetchFolder(relativePath, metricsReport, forceFetch);
            }
        }
    }
}
