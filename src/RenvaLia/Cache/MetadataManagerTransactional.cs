/*
 * Stores resource metadata as database rows keyed by normalized full local path, with two
 * in-memory caches in front: one for entries known to exist and one for relative paths known to be
 * absent. The absent-path cache is read only while a feature flag is on. Writes and multi-step
 * reads run under one lock, and each opens its own database context. They save first and update
 * the caches afterwards, so a failed save leaves no cache entry for data that was never stored.
 * Moves are built from a read, a remove and a put. A nested transaction stages puts and removes on
 * one long-lived context and copies them into the shared cache only after its commit saves.
 */
using RenvaLia.Data;
using RenvaLia.Data.Exceptions;
using RenvaLia.Data.Models;
using RenvaLia.FeatureManager;
using RenvaLia.Util;

using EvmeLor;

using IxbeRex;
using IxbeRex.Exceptions;
using IxbeRex.Metrics;
using IxbeRex.Util;

using log4net;

using RenvaLia.Cache.Model;

using C5;
using Microsoft.Data.Sqlite;

using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeatureFetcher = RenvaLia.FeatureManager.FeatureFetcher;

namespace RenvaLia.Cache
{
    /// <seealso cref="IMetadataManager"/>
    public class MetadataManagerTransactional : IMetadataManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetadataManagerTransactional));

        /// <summary>
        /// This row is written for the root relative path whenever initialization finds no root
        /// row, including after Clear.
        /// </summary>
        private readonly ResourceMetadata rootFolderMetadata;

        private readonly IFeatureManager featureManager;
        private readonly ITimeProvider timeProvider;
        private readonly IDatabaseProvider dbProvider;

        /// <summary>
        /// The current converter maps between relative paths and the normalized full paths used as
        /// row keys. oldConverter is read only during the prefix migration, to turn stored keys
        /// back into relative paths.
        /// </summary>
        private readonly IPathConverter converter;
        private readonly IPathConverter oldConverter;

        /// <summary>
        /// Both caches are keyed by relative path and sized by cacheCapacity. The present cache's
        /// capacity also sizes each transaction's staging cache and limits how many rows
        /// PreFillInMemoryCache loads.
        /// </summary>
        private readonly C5LRUCache<string, ResourceMetadata> presentEntriesCache;
        /// <summary>
        /// Holds relative paths that a database lookup found absent, stored with a null value, so
        /// repeated misses skip the database while the feature is enabled. Any Put evicts the path
        /// again.
        /// </summary>
        private readonly C5LRUCache<string, ResourceMetadata> nonPresentEntriesCache;

        /// <summary>
        /// Important: there are methods that are using multiple db method calls at once.
        /// This may cause lock inside lock if the locking was on a individual call basis.
        /// To solve this, we use one lock for the entire function.
        /// 
        /// There are also methods that are using only one db call inside, like TryGetValue.
        /// For those methods we use locking on a individual basis, so that
        /// concurrent read requests do not have to wait for write requests.
        /// </summary>
        private readonly object writeLock = new object();


        /// <summary>
        /// Construction ends with Initialize, so the root row exists before any caller reads.
        /// </summary>
        public MetadataManagerTransactional(ResourceMetadata rootFolderMetadata, ITimeProvider timeProvider, IDatabaseProvider dbProvider, IPathConverter converter, IPathConverter oldConverter, int cacheCapacity, IFeatureManager featureManager)
        {
            this.rootFolderMetadata = Objects.RequireNonNull(rootFolderMetadata);
            this.featureManager = featureManager;
            this.timeProvider = Objects.RequireNonNull(timeProvider);
            this.dbProvider = Objects.RequireNonNull(dbProvider);

            this.converter = Objects.RequireNonNull(converter);
            this.oldConverter = Objects.RequireNonNull(oldConverter);

            presentEntriesCache = new C5LRUCache<string, ResourceMetadata>(cacheCapacity);
            nonPresentEntriesCache = new C5LRUCache<string, ResourceMetadata>(cacheCapacity);
            Initialize();
        }

        /// <summary>
        /// initialize with root entry and populate cache
        /// </summary>
        private void Initialize()
        {
            ExecuteUsingDbContextOnLock(db =>
            {
                // Reads the root straight from the fresh context without the caches, and inserts
                // and saves it only when it is missing, so an existing root row keeps its stored
                // values.
                if (!TryGetValue(Constants.ROOT_RELATIVE_PATH, db, false, out _))
                {
                    Put(Constants.ROOT_RELATIVE_PATH, rootFolderMetadata, converter, db);
                    db.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Rewrites rows whose local path the current converter cannot relativize. Each such row is
        /// re-put under the relative path the old converter derives from its key, unless a row
        /// already at that path has an equal or later last-accessed time. The offending row is
        /// removed either way. For example, 5 offending rows of which 2 had a newer counterpart
        /// give OffendingEntries 5 and ReplacedEntries 3.
        /// </summary>
        public void ExecuteUncPrefixMigration(MetricsReport metricsReport)
        {
            MetricsUtils.Instrument(metricsReport, "local", () =>
            {
                ExecuteUsingDbContextOnLock(db =>
                {
                    var offendingEntriesCount = 0;
                    var replacedEntriesCount = 0;

                    // Typed as IEnumerable so the following Where runs in memory, where the
                    // converter can be called, streaming rows instead of translating the lambda to
                    // SQL.
                    IEnumerable<ResourceMetadataDb> allEntries = db.ResourceMetadata.AsQueryable();
                    var offendingEntries = allEntries.Where(a =>
                    {
                        try
                        {
                            // throws when the entry was stored with the long unc path local prefix
                            converter.ToRelativePath(a.LocalPath);
                            return false;
                        }
                        catch
                        {
                            return true;
                        }
                    });

                    // do not do this with ToList, it's not scalable, use cursors
                    foreach (var entry in offendingEntries)
                    {
                        // Counted before the migration attempt, so rows whose migration throws are
                        // still in the offending total.
                        offendingEntriesCount++;

                        // catch each one to be as resilient as possible
                        Functions.RunSafely(() =>
                        {
                            // The old converter relativizes the stored key, since the current
                            // converter is the one that rejected this row's local path.
                            var relativePath = oldConverter.ToRelativePath(entry.Key);

                            // This public TryGetValue takes the lock again while it is already
                            // held. The lock is a monitor, which is reentrant on the same thread.
                            // The lookup opens its own context, so it sees saved rows and the
                            // caches, not this context's pending changes.
                            if (TryGetValue(relativePath, out var existing) && existing.LastAccessedTime >= entry.LastAccessedTime)
                            {
                                // don't overwrite a newer one with the old one
                            }
                            else
                            {
                                // The four-argument Put only stages the row in this context and
                                // evicts the absent-path entry; it does not update the present
                                // cache.
                                replacedEntriesCount++;
                                // put also replaces local path with unc-stripped version (injected at Constructor)
                                Put(relativePath, ToResourceMetadata(entry), converter, db);
                            }

                            // Removal uses the local path, which is the row key. It runs whether
                            // or not a replacement was written, so the old-form row is dropped
                            // even when a newer entry wins.
                            RemoveByKey(entry.LocalPath, db);
                        }, Optional.of("Failed to migrate" + entry.Key));
                    }

                    // One save covers every staged put and remove. For a row whose lambda threw,
                    // only the steps staged before the exception are saved.
                    db.SaveChanges();

                    LOG.Info($"DB migration: {nameof(offendingEntriesCount)}='{offendingEntriesCount}', {nameof(replacedEntriesCount)}='{replacedEntriesCount}'");
                    // The log line is always written, but counts go to the metrics report only
                    // when some row needed migration.
                    if (offendingEntriesCount > 0)
                    {
                        metricsReport.AddCount("OffendingEntries", offendingEntriesCount);
                        metricsReport.AddCount("ReplacedEntries", replacedEntriesCount);
                    }
                });
            }, false);
        }

        /// <summary>
        /// Loads up to the present cache's capacity of rows into it, in whatever order the query
        /// returns them, since no ordering is applied. Rows whose path cannot be relativized are
        /// skipped, logged and counted as PathNotRelativized.
        /// </summary>
        public void PreFillInMemoryCache(MetricsReport metricsReport)
        {
            MetricsUtils.Instrument(metricsReport, "local", () =>
            {
                ExecuteUsingDbContextOnLock(db =>
                {
                    var topXFiles = db.ResourceMetadata
                            .AsQueryable()
                            .Take(presentEntriesCache.Capacity);

                    foreach (var entry in topXFiles)
                    {
                        var relativePath = Functions.RunSafely(() => converter.ToRelativePath(entry.LocalPath));

                        if (relativePath.HasValue)
                        {
                            presentEntriesCache.AddOrUpdate(relativePath.Value, ToResourceMetadata(entry));
                        }
                        else
                        {
                            LOG.Debug("Failed to relativize path='" + entry.LocalPath + "'");
                            metricsReport.AddCount("PathNotRelativized", 1);
                        }
                    }
                });
            }, false);
        }

        /// <exception cref="ArgumentNullException"></exception>
        public bool Update(string relativePath, ResourceState? state = null, DateTime? lastUpdatedDateUtc = null, bool refreshLastAccessedTime = false)
        {
            // Whitespace-only paths are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentNullException("Arguments cannot be null, relativePath='" + relativePath + "'");
            }

            // With nothing to change, the call returns false without opening a context, the same
            // result as a missing row.
            if (state == null && lastUpdatedDateUtc == null && refreshLastAccessedTime == false)
            {
                return false;
            }

            return ExecuteUsingDbContextOnLock(db =>
            {
                var fullPath = converter.ToFullPathNormalize(relativePath);

                // Looks the row up by the normalized full path, the same key form that Put stores
                // rows under.
                var metadataDb = db.ResourceMetadata.Find(fullPath);

                if (metadataDb != null)
                {
                    // Only the supplied fields change. The state is stored in its ToString form,
                    // and the access time comes from the time provider, not the caller.
                    if (state.HasValue) metadataDb.State = state.Value.ToString();
                    if (lastUpdatedDateUtc.HasValue) metadataDb.LastUpdatedDate = lastUpdatedDateUtc.Value;
                    if (refreshLastAccessedTime) metadataDb.LastAccessedTime = timeProvider.UtcNow;

                    db.ResourceMetadata.Update(metadataDb);

                    db.SaveChanges();

                    // The cache is refreshed only after the save succeeds, and from the saved row,
                    // so it carries every stored field. If the cache write fails, the cache is
                    // cleared rather than left half-updated.
                    WriteToCacheOrCleanOnFailures(presentEntriesCache, cache => cache.AddOrUpdate(relativePath, ToResourceMetadata(metadataDb)));

                    return true;
                }

                return false;
            });
        }

        public void Put(string relativePath, ResourceMetadata metadata)
        {
            Put(relativePath, metadata, converter);
        }

        /// <summary>
        /// Saves before writing the caller's metadata object into the present cache, so a failed
        /// save throws before the cache is touched.
        /// </summary>
        internal void Put(string relativePath, ResourceMetadata metadata, IPathConverter localConverter)
        {
            ExecuteUsingDbContextOnLock(db =>
            {
                Put(relativePath, metadata, localConverter, db);

                db.SaveChanges();

                WriteToCacheOrCleanOnFailures(presentEntriesCache, cache => cache.AddOrUpdate(relativePath, metadata));
            });
        }

        /// <summary>
        /// A single-resource move with a fixed new id; the mapper ignores the old id.
        /// </summary>
        public void UpdatePath(string oldRelativePath, string newRelativePath, string newId)
        {
            MoveResource(oldRelativePath, newRelativePath, oldId => newId);
        }

        /// <summary>
        /// The folder row moves first, then every row under the old folder path. Each row gets its
        /// id from the mapper applied to its own old id.
        /// </summary>
        public void UpdateFolderPath(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            MoveResource(oldRelativePath, newRelativePath, oldToNewIdMapper);
            MoveResourceDescendants(oldRelativePath, newRelativePath, oldToNewIdMapper);
        }

        /// <summary>
        /// Reads the current metadata, copies it with the mapped id, removes the old row and puts
        /// the copy at the new path. Each of these steps takes the lock separately, so another
        /// writer can run between them. Throws ArgumentException when the old path has no metadata,
        /// including a path cached as absent.
        /// </summary>
        private void MoveResource(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            // not thread safe, but concurrent calls should not happen
            if (!TryGetValue(oldRelativePath, out var metadata))
            {
                throw new ArgumentException("There is no resource metadata at the old path: " + oldRelativePath);
            }

            var oldId = metadata.Id;
            var newId = oldToNewIdMapper(oldId);

            var newMetadata = metadata.CopyBuilder().SetId(newId).Build();

            // Removing before putting means that when both paths normalize to the same key, the
            // copy is what remains.
            Remove(oldRelativePath);
            Put(newRelativePath, newMetadata);
        }

        private void MoveResourceDescendants(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            // The descendant prefix is the folder's normalized full path followed by the root
            // relative path constant. Only rows whose local path starts with that whole prefix are
            // moved here.
            var normalizedOldFullPath = converter.ToFullPathNormalize(oldRelativePath) + Constants.ROOT_RELATIVE_PATH;

            // The descendants are read into a list under the lock and then moved one by one. Each
            // move takes the lock on its own, and the list is not re-queried as rows change.
            var descendants = ExecuteUsingDbContextOnLock(db => db.Set<ResourceMetadataDb>()
                    .Where(entry => entry.LocalPath.StartsWith(normalizedOldFullPath))
                    .ToList()
            );

            foreach (var descendant in descendants)
            {
                var descendantOldLocalPath = descendant.LocalPath;

                var descendantOldRelativePath = converter.ToRelativePath(descendantOldLocalPath);

                // The part of the local path after the prefix is kept and joined under the new
                // folder's full path. For a 20-character prefix and a 31-character descendant
                // path, the last 11 characters are reused.
                var descendantAfterOldRelativePath = descendantOldLocalPath.Substring(normalizedOldFullPath.Length);
                var descendantNewLocalPath = Path.Combine(converter.ToFullPath(newRelativePath), descendantAfterOldRelativePath);

                var descendantNewRelativePath = converter.ToRelativePath(descendantNewLocalPath);

                // Each descendant goes through the same read, remove and put steps as the folder.
                // The move throws if the row is gone since the list was read.
                MoveResource(descendantOldRelativePath, descendantNewRelativePath, oldToNewIdMapper);
            }
        }

        /// <inheritdoc/>
        public bool TryGetValue(string relativePath, out ResourceMetadata metadata)
        {
            // A null path returns false without consulting the caches or the database.
            if (relativePath == null)
            {
                metadata = null;
                return false;
            }

            // can be with or without root folder
            if (TryFindInCacheOrCleanOnFailures(presentEntriesCache, relativePath, out metadata))
            {
                // A present-cache hit returns without the lock or any database access.
                return true;
            }

            // if there's a record (maybe inexistent) in db saying so, return it
            if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.EnabledNonPresentMetadataCache) &&
                TryFindInCacheOrCleanOnFailures(nonPresentEntriesCache, relativePath, out metadata))
            {
                // A hit here means an earlier lookup found no row, so this returns false along
                // with the cached value, which the miss path below stores as null.
                return false;
            }

            ResourceMetadata _metadata = null;

            // When both caches miss, the database is read under the lock and the result is cached.
            // Found rows go to the present cache. Misses go to the absent-path cache when the
            // feature is enabled.
            var result = ExecuteUsingDbContextOnLock(db =>
            {
                var containsKey = TryGetValue(relativePath, db, false, out _metadata);

                if (containsKey)
                {
                    presentEntriesCache.AddOrUpdate(relativePath, _metadata);
                    return containsKey;
                }

                // The flag is checked again here, so absence is recorded only while the feature is
                // on.
                if (featureManager.IsFeatureEnabled(FeatureFetcher.FeatureName.EnabledNonPresentMetadataCache))
                {
                    nonPresentEntriesCache.AddOrUpdate(relativePath, null);
                }
                return containsKey;
            });

            metadata = _metadata;

            return result;
        }

        public ResourceMetadata Get(string relativePath)
        {
            if (TryGetValue(relativePath, out var metadata))
            {
                return metadata;
            }
            return null;
        }

        public bool ContainsKey(string relativePath)
        {
            return TryGetValue(relativePath, out _);
        }

        /// <summary>
        /// Compares against the enum's ToString form, the form Update writes into the state column.
        /// </summary>
        public IDictionary<string, ResourceMetadata> GetEntriesWithState(ResourceState state)
        {
            return GetEntriesWithPredicate(e => e.State == state.ToString());
        }

        /// <summary>
        /// Matches rows whose stored parent path equals the parent's normalized full path. An empty
        /// parent path is rejected before any query runs.
        /// </summary>
        public IDictionary<string, ResourceMetadata> GetEntriesWithParentPath(string parentRelativePath)
        {
            Objects.RequireNonEmpty(parentRelativePath);
            return GetEntriesWithPredicate(entry => string.Equals(entry.ParentPath, converter.ToFullPathNormalize(parentRelativePath)));
        }

        /// <summary>
        /// The expression predicate is translated into the database query. The Func filter binds to
        /// the in-memory Where and drops rows whose local path cannot be relativized. The remaining
        /// rows are keyed by relative path, and ToDictionary throws if two rows relativize to the
        /// same path.
        /// </summary>
        private IDictionary<string, ResourceMetadata> GetEntriesWithPredicate(System.Linq.Expressions.Expression<Func<ResourceMetadataDb, bool>> wherePredicate)
        {
            // ignore entries whose paths cannot be converted to relative
            var clientDecider = new Func<ResourceMetadataDb, bool>(entry => Functions.RunSafely(() => converter.ToRelativePath(entry.LocalPath)).HasValue);

            // Runs without the lock, so these reads do not wait for writers.
            return ExecuteUsingDbContext(db => db.Set<ResourceMetadataDb>()
            .Where(wherePredicate)
            .Where(clientDecider)
            .ToDictionary(entry => converter.ToRelativePath(entry.LocalPath), entry => ToResourceMetadata(entry))
            );
        }

        /// <summary>
        /// A null path returns false without touching anything. Otherwise the return value is true
        /// only if a row existed and its delete was saved.
        /// </summary>
        public bool Remove(string relativePath)
        {
            if (relativePath == null)
            {
                return false;
            }

            var normalizedPath = converter.ToFullPathNormalize(relativePath);
            var removed = false;

            // The present cache is evicted before the delete is saved, so a failed save leaves the
            // entry missing rather than stale. The absent-path cache is not updated, so the next
            // lookup reads the database and records the miss there.
            ExecuteUsingDbContextOnLock(db =>
            {
                WriteToCacheOrCleanOnFailures(presentEntriesCache, cache => cache.Evict(relativePath));

                removed = RemoveByKey(normalizedPath, db);

                db.SaveChanges();
            });

            return removed;
        }

        /// <summary>
        /// Empties both caches and deletes every row under the lock. The root is then re-inserted
        /// through Initialize, which takes the lock again, so a reader in between can see no root
        /// row.
        /// </summary>
        public void Clear()
        {
            ExecuteUsingDbContextOnLock(db =>
            {
                presentEntriesCache.Clear();
                nonPresentEntriesCache.Clear();

                db.ResourceMetadata.RemoveRange(db.Set<ResourceMetadataDb>());
                db.SaveChanges();
            });

            Initialize();
        }

        /// <summary>
        /// Disposes the caches and the database provider. Transactions opened from this manager
        /// hold their own contexts, which this method does not dispose.
        /// </summary>
        public void Dispose()
        {
            presentEntriesCache.Dispose();
            nonPresentEntriesCache.Dispose();
            dbProvider.Dispose();
        }

        /// <summary>
        /// Opens a fresh context for each call and disposes it when the function returns, so
        /// results must be materialized inside the function. Exceptions the provider factory
        /// recognizes are thrown in their transformed form. Others are rethrown unchanged with
        /// their stack.
        /// </summary>
        private R ExecuteUsingDbContext<R>(Func<DatabaseContext, R> function)
        {
            try
            {
                using (Profiler.Measure(metricName: "Metadata::QueryFromDB"))
                using (var db = dbProvider.GetConnection())
                {
                    return function(db);
                }
            }
            catch (Exception e)
            {
                var exception = DatabaseProviderFactory.TransformDbExceptionIfNeeded(dbProvider.DatabasePath, e);
                exception.IfPresent(ex => { throw ex; });
                throw;
            }
        }

        private void ExecuteUsingDbContextOnLock(Action<DatabaseContext> writeAction)
        {
            ExecuteUsingDbContextOnLock(Functions.ToFunc(writeAction));
        }

        private R ExecuteUsingDbContextOnLock<R>(Func<DatabaseContext, R> writeFunction)
        {
            return ExecuteOnLock(() => ExecuteUsingDbContext(writeFunction));
        }

        /// <summary>
        /// BeforeLock and AfterLock bracket the wait for the lock, letting the profiler separate
        /// waiting from work.
        /// </summary>
        private R ExecuteOnLock<R>(Func<R> function)
        {
            Profiler.BeforeLock();
            lock (writeLock)
            {
                Profiler.AfterLock();
                return function();
            }
        }

        /// <summary>
        /// A read failure clears this whole cache and reports a miss, so the caller falls through
        /// to its next source.
        /// </summary>
        private bool TryFindInCacheOrCleanOnFailures(C5LRUCache<string, ResourceMetadata> cache, string key, out ResourceMetadata metadata)
        {
            try
            {
                return cache.TryFind(key, out metadata);
            }
            catch (Exception e)
            {
                LOG.Error("Failed to save into the LRU cache, cleaning it", e);
                cache.Clear();
                metadata = null;
                return false;
            }
        }

        /// <summary>
        /// Any exception from the cache write is logged and not rethrown, and the cache is cleared.
        /// Cached entries are lost, but the cache cannot disagree with the database.
        /// </summary>
        private void WriteToCacheOrCleanOnFailures(C5LRUCache<string, ResourceMetadata> cache, Action<C5LRUCache<string, ResourceMetadata>> writeAction)
        {
            try
            {
                writeAction(cache);
            }
            catch (Exception e)
            {
                LOG.Error("Failed to save into the LRU cache, cleaning it", e);
                cache.Clear();
            }
        }

        /// <summary>
        /// Builds the domain model from a stored row. Enum.Parse throws on state or type text it
        /// cannot parse. The created and last-updated dates are marked UTC, while the last-accessed
        /// time is passed through as read.
        /// </summary>
        private ResourceMetadata ToResourceMetadata(ResourceMetadataDb metadataDb)
        {
            return new ResourceMetadata.Builder(timeProvider)
                .SetId(metadataDb.Id)
                // mark the dates as UTC, because reading doesn't preserve the "kind"
                .SetCreatedDate(DateTime.SpecifyKind(metadataDb.CreatedDate, DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(metadataDb.LastUpdatedDate, DateTimeKind.Utc))
                .SetState((ResourceState)Enum.Parse(typeof(ResourceState), metadataDb.State))
                .SetType((ResourceType)Enum.Parse(typeof(ResourceType), metadataDb.Type))
                .SetSize(metadataDb.Size)
                .SetCachedSignature(metadataDb.CachedSignature)
                .SetSignatureAfterFolderFetch(metadataDb.SignatureAfterFolderFetch)
                .SetLastAccessedTime(metadataDb.LastAccessedTime)
                .Build();
        }

        /// <summary>
        /// Reads one row from the given context without touching the caches. EF Core's Find returns
        /// an entity the context already tracks before querying, even one marked for deletion. That
        /// is why transactions pass true here: their own pending removals then count as absent.
        /// </summary>
        internal virtual bool TryGetValue(string relativePath, DatabaseContext db, bool checkTrackingEntryState, out ResourceMetadata metadata)
        {
            using (Profiler.Measure("relativePath", relativePath, "checkTrackingEntryState", checkTrackingEntryState, metricName: "MetadataCache::TryGet"))
            {
                var fullPath = converter.ToFullPathNormalize(relativePath);

                var metadataDb = db.ResourceMetadata.Find(fullPath);

                // uncommitted transaction entries are marked as deleted, but the only one that matters is marked as added
                if (checkTrackingEntryState && metadataDb != null && db.Entry(metadataDb).State == EntityState.Deleted)
                {
                    metadataDb = null;
                }

                if (metadataDb != null)
                {
                    metadata = ToResourceMetadata(metadataDb);
                    return true;
                }

                metadata = null;
                return false;
            }
        }

        // not thread safe
        private void Put(string relativePath, ResourceMetadata metadata, IPathConverter localConverter, DatabaseContext db)
        {
            // Null path or null metadata throws before any cache or database change.
            if (relativePath == null || metadata == null)
            {
                throw new ArgumentNullException($"Arguments cannot be null, relativePath='{relativePath}', metadata=[{metadata}]");
            }

            using (Profiler.Measure("relativePath", relativePath, metricName: "MetadataCache::Put"))
            {
                // The absent-path entry is evicted at once, even inside a transaction that never
                // commits, so the next lookup goes to the database.
                nonPresentEntriesCache.Evict(relativePath);

                var fullPath = localConverter.ToFullPathNormalize(relativePath);
                // An existing row is updated in place and a missing one is added. Nothing is saved
                // here; the caller saves, or the transaction commits.
                var metadataDb = db.ResourceMetadata.Find(fullPath);

                if (metadataDb == null)
                {
                    metadataDb = new ResourceMetadataDb(fullPath, metadata);
                    db.ResourceMetadata.Add(metadataDb);
                }
                else
                {
                    metadataDb.UpdateMetadata(metadata);
                    db.ResourceMetadata.Update(metadataDb);
                }
            }
        }

        // not thread safe
        private bool RemoveByKey(string key, DatabaseContext db)
        {
            // Marks the row deleted in the given context and reports whether it existed. The
            // delete takes effect only when the caller saves.
            using (Profiler.Measure("key", key, metricName: "Metadata::RemoveByKey"))
            {
                var entity = db.ResourceMetadata.Find(key);

                if (entity != null)
                {
                    db.ResourceMetadata.Remove(entity);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Each transaction opens its own context. The caller must Commit to persist changes and
        /// Dispose to release the context.
        /// </summary>
        public IMetadataManagerTransaction BeginTransaction()
        {
            return new MetadataManagerTransaction(this);
        }


        /// <seealso cref="IMetadataManagerTransaction"/>
        private class MetadataManagerTransaction : IMetadataManagerTransaction
        {
            private readonly MetadataManagerTransactional parent;
            private readonly IPathConverter converter;

            /// <summary>
            /// Shared with the parent, so a commit changes what every reader of the manager sees.
            /// </summary>
            private readonly C5LRUCache<string, ResourceMetadata> presentEntriesCache;
            /// <summary>
            /// One context serves the whole transaction. Every Put and Remove stages changes on it,
            /// and Commit saves them together.
            /// </summary>
            private readonly DatabaseContext databaseContext;

            // transaction caches that are written to mem/db only on commit
            private readonly C5LRUCache<string, ResourceMetadata> transactionCache;
            /// <summary>
            /// Relative paths removed in this transaction. Reads use them to hide shared-cache
            /// entries, and commit evicts them from the shared cache.
            /// </summary>
            private readonly ISet<string> transactionRemovedKeys;

            public MetadataManagerTransaction(MetadataManagerTransactional parent)
            {
                this.parent = parent;
                this.converter = parent.converter;
                this.presentEntriesCache = parent.presentEntriesCache;
                this.databaseContext = parent.dbProvider.GetConnection();

                // transaction caches that are written to mem/db only on commit
                this.transactionCache = new C5LRUCache<string, ResourceMetadata>(presentEntriesCache.Capacity);
                this.transactionRemovedKeys = new HashSet<string>();
            }

            /// <summary>
            /// Checks, in order: this transaction's staged puts, then the shared cache unless the
            /// path was removed here, then the transaction's context, where pending deletions count
            /// as absent. The absent-path cache is never consulted.
            /// </summary>
            public bool TryGetValue(string relativePath, out ResourceMetadata metadata)
            {
                if (relativePath == null)
                {
                    metadata = null;
                    return false;
                }

                if (parent.TryFindInCacheOrCleanOnFailures(transactionCache, relativePath, out metadata))
                {
                    return true;
                }

                if (!transactionRemovedKeys.Contains(relativePath) &&
                    parent.TryFindInCacheOrCleanOnFailures(presentEntriesCache, relativePath, out metadata))
                {
                    return true;
                }

                // Runs without the lock on the transaction's context, so it sees both staged
                // changes and saved rows.
                return parent.TryGetValue(relativePath, databaseContext, true, out metadata);
            }

            public void Put(string relativePath, ResourceMetadata metadata)
            {
                // Stages on the transaction context without the lock. The parent's absent-path
                // entry for this path is evicted immediately.
                parent.Put(relativePath, metadata, converter, databaseContext);

                // A path removed and then put again stays in the removed set, so commit evicts it
                // from the shared cache before adding this staged value back.
                transactionCache.AddOrUpdate(relativePath, metadata);
            }

            public bool Remove(string relativePath)
            {
                if (relativePath == null)
                {
                    return false;
                }

                var normalizedPath = converter.ToFullPathNormalize(relativePath);

                // Recorded even when no row exists, so commit still evicts the path from the
                // shared cache.
                transactionRemovedKeys.Add(relativePath);
                transactionCache.Evict(relativePath);

                // Returns whether the context found a row to delete, which may be one staged by an
                // earlier Put in this same transaction.
                return parent.RemoveByKey(normalizedPath, databaseContext);
            }

            public void Commit()
            {
                // The whole commit holds the parent's lock, so it cannot interleave with the
                // manager's own writes.
                parent.ExecuteOnLock(Functions.ToFunc(() =>
                {
                    // cache must be cleared first, in case this transaction fails,
                    // if not handled in finally, the cache will contain data that could be inconsistent with what's in db
                    parent.WriteToCacheOrCleanOnFailures(presentEntriesCache, cache => cache.EvictRange(transactionRemovedKeys));

                    try
                    {
                        using (Profiler.Measure(metricName: "databaseContext.SaveChanges"))
                        {
                            databaseContext.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        // The count is staged puts still in the transaction cache plus removed
                        // paths; 3 puts and 2 removes report 5 affected entries. Removed keys are
                        // already evicted and no staged values get added, and the original
                        // exception becomes the inner exception.
                        var exceptionMessage = $"Transaction failed with {transactionCache.Count + transactionRemovedKeys.Count} affected entries";
                        LOG.Error(exceptionMessage);
                        throw new MetadataManagerTransactionFailedException(exceptionMessage, e);
                    }

                    // and added to the mem cache only if the db transaction succeeds
                    parent.WriteToCacheOrCleanOnFailures(presentEntriesCache, cache => cache.AddRange(transactionCache));
                }));
            }

            /// <summary>
            /// Disposing without Commit leaves the staged changes unsaved, and the shared present
            /// cache never received them.
            /// </summary>
            public void Dispose()
            {
                databaseContext.Dispose();
                transactionCache.Dispose();
            }
        }
    }
}
