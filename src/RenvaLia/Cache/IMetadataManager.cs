using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Search;
using RenvaLia.Util;

using IxbeRex.Cache;
using IxbeRex.Metrics;
using IxbeRex.Util;

using log4net;
using Microsoft.EntityFrameworkCore;

namespace RenvaLia.Cache
{
    public interface IMetadataManager : IDisposable
    {
        void ExecuteUncPrefixMigration(MetricsReport metricsReport);

        void PreFillInMemoryCache(MetricsReport metricsReport);

        /// <summary>
        /// Update the metadata
        /// </summary>
        /// <param name="relativePath"></param>
        /// <param name="state"></param>
        /// <param name="lastUpdatedDateUtc"></param>
        /// <param name="refreshLastAccessedTime"></param>
        /// <returns>
        /// returns true if relativePath corresponds to an existing item, false else (with nothing updated)
        /// </returns>
        bool Update(string relativePath, ResourceState? state = null, DateTime? lastUpdatedDateUtc = null, bool refreshLastAccessedTime = false);

        /// <summary>
        /// Puts a single relative path into the metadata database.
        /// </summary>
        /// <param name="relativePath">The relative path to store the metadata in.</param>
        /// <param name="metadata">The metadata data to store.</param>
        void Put(string relativePath, ResourceMetadata metadata);

        void UpdatePath(string oldRelativePath, string newRelativePath, string newId);

        void UpdateFolderPath(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper);

        bool TryGetValue(string relativePath, out ResourceMetadata metadata);

        bool ContainsKey(string relativePath);

        ResourceMetadata Get(string relativePath);

        /// <summary>
        /// This api is supposed to be called infrequently so will not be used in a perf
        /// critical path: Currently this api only called by the sync code after the service becomes online
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        IDictionary<string, ResourceMetadata> GetEntriesWithState(ResourceState state);

        IDictionary<string, ResourceMetadata> GetEntriesWithParentPath(string parentRelativePath);

        bool Remove(string relativePath);

        /// <summary>
        /// Clear the metadata cache. Use this when clearing cache and not during logging out
        /// </summary>
        void Clear();

        /// <summary>
        /// Begin a transaction.
        /// Caller is expected to call commit to persist the changes
        /// </summary>
        /// <returns></returns>
        IMetadataManagerTransaction BeginTransaction();
    }
}
