/*
 * Keeps per-path resource metadata in a write-through cache backed by a database, keyed by the
 * normalized full path that the path converter derives from each relative path a caller passes in.
 * Lookups, puts, updates and removals convert the path and then go through the cache. Filtered
 * queries instead open a fresh database connection, scan the ResourceMetadataDb rows in memory and
 * turn them back into ResourceMetadata. A move removes the old entry and puts a copy with a mapped
 * Id at the new path, and a folder move repeats this for each cached descendant. One shared
 * transaction object buffers its puts until Commit saves the cache, and the root folder entry is
 * re-added at construction and after Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Data.Exceptions;
using RenvaLia.Data.Models;
using EvmeLor;
using IxbeRex.Metrics;
using IxbeRex.Util;
using log4net;
using Functions = IxbeRex.Util.Functions;
using IxbeRex;

namespace RenvaLia.Cache
{
    /// <summary>
    /// Dispose releases both the long-lived context and the IDatabaseProvider handed to the
    /// constructor, so the manager owns that provider once it is built.
    /// </summary>
    public class MetadataManager : IMetadataManager, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetadataManager));

        private readonly ITimeProvider timeProvider;
        private readonly IDatabaseProvider dbProvider;
        private readonly ResourceMetadata rootFolderMetadata;
        private readonly IPathConverter converter;
        /// <summary>
        /// Holds ResourceMetadata under full-path string keys and stores it as ResourceMetadataDb
        /// rows through ResourceMetadataConverter.Instance.
        /// </summary>
        private readonly WriteThroughCache<ResourceMetadata, string, ResourceMetadataDb> cache;
        /// <summary>
        /// Long-lived connection whose ResourceMetadata set backs the cache; predicate queries do
        /// not use it and open their own connection through ExecuteUsingDbContext.
        /// </summary>
        private readonly DatabaseContext dbContext;
        /// <summary>
        /// Used only by the migration, to derive a relative key for rows whose stored path the
        /// current converter cannot convert.
        /// </summary>
        private readonly IPathConverter oldConverter;

        /**
         * We cannot create multiple transaction at the same time because that would create interference between transaction local
         * state and global state. This transaction assumes the lock acquired at the BEGIN TRANSACTION is still held when the
         * transaction object methods are used and then we can safely access the "global" underlying data without interference,
         * making it effectively "local" to the transaction. The only transient state is a call to commit where we need to
         * persist the data and again we are safe because the database has been locked.
         */
        private readonly IMetadataManagerTransaction globalTransaction;

        /// <summary>
        /// Creates an object using the metadata db.
        /// </summary>
        /// <param name="rootFolderMetadata">The metadata to rep present the root folder.</param>
        /// <param name="cacheMaxSize">The maximum entries in memory cache before it flushes to the database</param>
        public MetadataManager(ITimeProvider timeProvider, IDatabaseProvider dbProvider, 
            ResourceMetadata rootFolderMetadata, IPathConverter converter, IPathConverter oldConverter, int cacheMaxSize)
        {
           
            this.timeProvider = timeProvider;
            this.dbProvider = dbProvider;
            this.rootFolderMetadata = rootFolderMetadata;
            this.converter = converter;
            this.oldConverter = oldConverter;
            // Taken before the cache is built because its ResourceMetadata set is passed to the
            // cache.
            dbContext = dbProvider.GetConnection();
            // Writthrough cache that evicts items to the DB when out of memory
            cache = new WriteThroughCache<ResourceMetadata, string, ResourceMetadataDb>(cacheMaxSize,
                ResourceMetadataConverter.Instance, dbProvider.DatabasePath, dbContext.ResourceMetadata, () =>
                {
                    // The save callback given to the cache wraps the context's SaveChanges in a
                    // profiler measurement.
                    using (Profiler.Measure("dbContext.Savechanges()."))
                    {
                        dbContext.SaveChanges();
                    }
                });
            // Built once, so every BeginTransaction call hands out this same instance.
            globalTransaction = new MetadataManagerTransaction(this);

            // Make sure that we have the root folder metadata in our cache
            Initialize();
        }

        private void Initialize()
        {
            // Only adds the root when it is missing, so root metadata already stored in the
            // database is kept as it is.
            if (!ContainsKey(Constants.ROOT_RELATIVE_PATH))
            {
                Put(Constants.ROOT_RELATIVE_PATH, rootFolderMetadata);
            }
        }

        public void ExecuteUncPrefixMigration(MetricsReport metricsReport)
        {
            // Flags a row when the current converter throws on its LocalPath; any exception counts
            // as a failure and is swallowed.
            Func<ResourceMetadataDb, bool> decider = (ResourceMetadataDb entry) =>
            {
                // Return true if operation FAILS
                try
                {
                    converter.ToRelativePath(entry.LocalPath);

                    return false;
                }
                catch
                {
                    return true;
                }
            };

            MetricsUtils.Instrument(metricsReport, "local", () =>
            {
                int replacedEntriesCount = 0;

                // Results are keyed by the raw LocalPath, because the relative conversion is
                // exactly what fails for these rows.
                var offendingEntries = QueryDBWithPredicate(decider, KeyFormat.FULL_PATH);

                // Remove offending keys from DB and MEMORY and add to a new list.
                foreach (var entry in offendingEntries)
                {
                    // Each offending row is migrated inside Functions.RunSafely, with a message
                    // that names its full-path key.
                    Functions.RunSafely(() =>
                    {
                        string test1 = oldConverter.ToRelativePath(entry.Key);

                        ResourceMetadata currentEntry;
                        // The row is copied over when nothing exists under the re-derived relative
                        // path, or when the existing entry was accessed earlier. For example, an
                        // existing entry at 10:00 and an offending row at 11:00 means the row
                        // replaces it. An existing entry at 12:00 is kept.
                        if (!TryGetValue(test1, out currentEntry) || currentEntry.LastAccessedTime < entry.Value.LastAccessedTime)
                        {
                            // Counts only replacements; every offending row is removed below
                            // whether or not it replaced anything.
                            replacedEntriesCount += 1;

                            Put(test1, entry.Value);
                        }

                        // Removes by the stored full-path key directly, since converting it is
                        // what failed.
                        cache.Remove(entry.Key);
                    }, Optional.of("Failed to migrate" + entry.Key));
                }

                LOG.Info($"DB migration: offendingEntriesCount='{offendingEntries.Count}', replacedEntriesCount='{replacedEntriesCount}'");

                // The log line is written every time, but metric counts are added only when at
                // least one offending row was found.
                if (offendingEntries.Count > 0)
                {
                    metricsReport.AddCount("OffendingEntries", offendingEntries.Count);
                    metricsReport.AddCount("ReplacedEntries", replacedEntriesCount);
                }
            });
        }

        public void PreFillInMemoryCache(MetricsReport metricsReport)
        {
            MetricsUtils.Instrument(metricsReport, "local",
                () =>
                {
                    cache.PreFillInMemoryCache();
                });
        }

        /// <summary>
        /// Converts the database object to a metadata cached entity.
        /// </summary>
        private ResourceMetadata ToResourceMetadata(ResourceMetadataDb metadataDb)
        {
            // Dates read from the database are re-tagged as UTC. State and type are stored as enum
            // names and parsed back, so an unknown name makes Enum.Parse throw.
            return new ResourceMetadata.Builder(timeProvider)
                .SetId(metadataDb.Id)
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

        public bool ContainsKey(string relativePath)
        {
            if (relativePath == null)
            {
                return false;
            }
            // A null path returns false above instead of reaching the converter; otherwise the
            // cache is probed with the normalized full path.
            string fullPath = converter.ToFullPathNormalize(relativePath);
            return cache.Find(fullPath) != null;
        }

        public ResourceMetadata Get(string relativePath)
        {
            ResourceMetadata value;
            TryGetValue(relativePath, out value);
            return value;
        }

        public virtual IDictionary<string, ResourceMetadata> GetEntriesWithState(ResourceState state)
        {
            // Compared as the enum's name because the database row stores state as a string.
            string stateString = state.ToString();
            return QueryDBWithPredicate((ResourceMetadataDb entry) =>
            {
                return entry.State == stateString;
            }, KeyFormat.RELATIVE_PATH);
        }

        public IDictionary<string, ResourceMetadata> GetEntriesWithParentPath(string parentRelativePath)
        {
            Objects.RequireNonEmpty(parentRelativePath);

            return QueryDBWithPredicate((ResourceMetadataDb entry) =>
            {
                // Ordinal equality on ParentPath matches only direct children, not deeper
                // descendants. The parent's full path is recomputed for each row.
                return string.Equals(entry.ParentPath, converter.ToFullPathNormalize(parentRelativePath));
            }, KeyFormat.RELATIVE_PATH);

        }

        /// <summary>
        /// Reads the database through a new connection rather than the in-memory cache. Keys come
        /// out either as the stored full path or as the converted relative path, depending on
        /// keyFormat.
        /// </summary>
        private  IDictionary<string, ResourceMetadata> QueryDBWithPredicate(
            Func<ResourceMetadataDb, bool> predicate, 
            KeyFormat keyFormat = KeyFormat.RELATIVE_PATH)
        {
            return ExecuteUsingDbContext((db) =>
            {
                // The predicate is a Func rather than an Expression, so Where binds to
                // Enumerable.Where and every row is loaded and filtered in memory.
                var filteredData = db.Set<ResourceMetadataDb>().AsQueryable().Where(predicate);

                var resultDictionary = new Dictionary<string, ResourceMetadata>();
                foreach (var entry in filteredData)
                {
                    string key = entry.LocalPath;
                    if (keyFormat == KeyFormat.RELATIVE_PATH)
                    {
                        // With relative keys, a row whose path cannot be converted is skipped
                        // rather than failing the whole query.
                        Optional<string> keyAttempt = Functions.RunSafely(
                            () =>
                            {
                                return converter.ToRelativePath(entry.LocalPath);
                            }, true);
                        if (!keyAttempt.HasValue)
                        {
                            continue;
                        }

                        key = keyAttempt.Value;

                    }


                    // If two stored paths map to the same key, the row read later overwrites the
                    // earlier one.
                    resultDictionary[key] = ToResourceMetadata(entry);
                }

                return resultDictionary;
            });
        }

        /// <summary>
        /// Opens a fresh connection for each call and disposes it when the function returns,
        /// including when the function throws.
        /// </summary>
        private R ExecuteUsingDbContext<R>(Func<DatabaseContext, R> function)
        {
            try
            {
                using (Profiler.Measure())
                using (var newContext = dbProvider.GetConnection())
                {
                    return function.Invoke(newContext);
                }
            }
            catch (Exception ex)
            {
                // When the helper maps the exception to a SqliteDatabaseFileNotFoundException,
                // that one is thrown from inside IfPresent. Otherwise the bare throw rethrows the
                // original exception with its stack intact.
                Optional<SqliteDatabaseFileNotFoundException> sqliteException = DatabaseProviderFactory.TransformDbExceptionIfNeeded(dbProvider.DatabasePath, ex);
                sqliteException.IfPresent(exception =>
                {
                    throw exception;
                });

                throw;
            }
        }
        //
        // Public methods. Do not call them from other public, non-transaction protected methods.
        //
        public bool TryGetValue(string relativePath, out ResourceMetadata metadata)
        {
            // A null path yields false with metadata set to null; a hit is copied out of the
            // cached row through ToResourceMetadata.
            if (relativePath != null)
            {
                string fullPath = converter.ToFullPathNormalize(relativePath);
                ResourceMetadataDb dbMetadata = cache.Find(fullPath);
                if (dbMetadata != null)
                {
                    metadata = ToResourceMetadata(dbMetadata);
                    return true;
                }
            }
            metadata = null;
            return false;
        }

        public bool Update(string relativePath, ResourceState? state = null, DateTime? lastUpdatedDateUtc = null,
            bool refreshLastAccessedTime = false)
        {
            if (String.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentNullException("Arguments cannot be null, relativePath='" + relativePath + "'");
            }

            // A call that requests no change returns false without looking the entry up.
            if (state == null && lastUpdatedDateUtc == null && !refreshLastAccessedTime)
            {
                return false;
            }

            ResourceMetadata oldMetadata;
            // Update never inserts: a missing entry returns false.
            if (!TryGetValue(relativePath, out oldMetadata))
            {
                return false;
            }

            // Starts from a copy of the current entry, so only the requested fields change. For
            // example, Update(p, refreshLastAccessedTime: true) keeps state and LastUpdatedDate
            // and sets LastAccessedTime to timeProvider.UtcNow.
            var builder = oldMetadata.CopyBuilder();
            if (state != null)
            {
                builder.SetState(state.Value);
            }
            if (lastUpdatedDateUtc != null)
            {
                builder.SetLastUpdatedDate(lastUpdatedDateUtc.Value);
            }
            if (refreshLastAccessedTime)
            {
                builder.SetLastAccessedTime(timeProvider.UtcNow);
            }
            string fullPath = converter.ToFullPathNormalize(relativePath);
            // Passes true for the autoSave argument, as public Put and Remove do.
            cache.Upsert(fullPath, builder.Build(), true);

            return true;
        }

        public void Put(string relativePath, ResourceMetadata metadata)
        {
            Put(relativePath, metadata, converter, true);
        }

        /// <summary>
        /// Passes false for autoSave; the transaction's Put uses this, and Commit saves the
        /// buffered changes through cache.Save.
        /// </summary>
        private void BufferedPut(string relativePath, ResourceMetadata metadata)
        {
            Put(relativePath, metadata, converter, false);
        }

        // Internal for testing
        internal void Put(string relativePath, ResourceMetadata metadata, IPathConverter localConverter,
            bool autoSave)
        {
            if (relativePath == null || metadata == null)
            {
                throw new ArgumentNullException("Arguments cannot be null, relativePath=" + relativePath + ", metadata=" + metadata);
            }
            // Normalizes with the converter supplied by the caller, not the field, so the caller
            // decides how the key is formed.
            string fullPath = localConverter.ToFullPathNormalize(relativePath);
            cache.Upsert(fullPath, metadata, autoSave);
        }

        public bool Remove(string relativePath)
        {
            if (relativePath == null)
            {
                return false;
            }

            return Remove(relativePath, true);
        }

        private bool Remove(string relativePath, bool autoSave)
        {
            string fullPath = converter.ToFullPathNormalize(relativePath);
            // Checks that the entry exists first, so the result tells whether anything was
            // removed.
            if (cache.Find(fullPath) != null)
            {
                cache.Remove(fullPath, autoSave);
                return true;
            }
            return false;
        }


        public void UpdatePath(string oldRelativePath, string newRelativePath, string newId)
        {
            // The mapper ignores the old Id and always returns newId.
            MoveResource(oldRelativePath, newRelativePath, (string oldId) => { return newId; });
        }

        /// <summary>
        /// The folder is moved before its descendants. Descendants are found afterwards by the old
        /// folder's path prefix, which the folder entry itself no longer occupies.
        /// </summary>
        public void UpdateFolderPath(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            // Step 1. Update top level Folder.
            MoveResource(oldRelativePath, newRelativePath, oldToNewIdMapper);
            // Step 2. Update children of above folder.
            MoveResourceDescendants(oldRelativePath, newRelativePath, oldToNewIdMapper);

        }

        /// <summary>
        /// Throws when nothing exists at the old path. Put upserts, so an entry already at the new
        /// path is overwritten.
        /// </summary>
        private void MoveResource(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            ResourceMetadata oldMetadata;
            if (!TryGetValue(oldRelativePath, out oldMetadata))
            {
                throw new ArgumentException("There is no resource metadata at the old path: " + oldRelativePath);
            }

            string oldId = oldMetadata.Id;
            string newId = oldToNewIdMapper.Invoke(oldId);

            // Removal and re-insert each use the public save path, so each one autosaves on its
            // own.
            Remove(oldRelativePath);
            ResourceMetadata newMetadata = oldMetadata.CopyBuilder().SetId(newId).Build();
            Put(newRelativePath, newMetadata);
        }

        /// <summary>
        /// Moves all resources under <see cref="oldRelativePath"/> recursively to be under <see cref="newRelativePath"/>.
        /// </summary>
        private void MoveResourceDescendants(
            string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            // m1. This is the location from which we extract the descendents.
            string normalizedOldFullPath = converter.ToFullPathNormalize(oldRelativePath) + Constants.ROOT_RELATIVE_PATH;

            // m2. Extact descendenst and loop through them.
            foreach (var descendantMetadata in cache.QueryWithPredicate(entry => entry.LocalPath.StartsWith(normalizedOldFullPath, StringComparison.Ordinal)).ToList())
            {
                // m3. Account for variety in path sepators.
                var fullPath = descendantMetadata.LocalPath;
                // The descendant's current relative key, needed by MoveResource to find and remove
                // it.
                var descendantOldRelativePath = converter.ToRelativePath(fullPath);

                // m4. Discard the parent's old path/
                string pathRelativeToParent = fullPath.Substring(normalizedOldFullPath.Length);

                // m5. This string should not have a leading the "\"
                string descendantNewFullPath = Path.Combine(converter.ToFullPath(newRelativePath), pathRelativeToParent);

                // m6. Get a normalized version of the above---change all "/" to "\"
                string descendantNewRelativePath = converter.ToRelativePath(descendantNewFullPath);
                // ToList above materializes the matches first, so the removals and puts done here
                // do not change the sequence being enumerated.
                MoveResource(descendantOldRelativePath, descendantNewRelativePath, oldToNewIdMapper);
            }
        }

        /// <summary>
        /// Chooses whether QueryDBWithPredicate keys results by the stored full path or by the
        /// converted relative path.
        /// </summary>
        private enum KeyFormat
        {
            FULL_PATH, RELATIVE_PATH
        }

        public void Clear()
        {
            // Clearing empties everything, including the root entry, which Initialize then puts
            // back.
            cache.Clear();

            // if the user deletes files from the file system, we may not have any
            // metadata to indicate the root of the drive.
            Initialize();
        }

        /// <summary>
        /// Disposes the context and the provider without saving, so unsaved buffered puts are not
        /// written here.
        /// </summary>
        public void Dispose()
        {
            // Do not flush in Dispose, always do it with Save()
            dbContext.Dispose();
            dbProvider.Dispose();
        }

        private void SaveChanges()
        {
            cache.Save();
        }

        /// <summary>
        /// Uses the same full-path key normalization as the other operations and returns the
        /// cache's Evict result.
        /// </summary>
        internal bool EvictFromCache(string relativePath)
        {
            string fullPath = converter.ToFullPathNormalize(relativePath);
            return cache.Evict(fullPath);
        }

        public IMetadataManagerTransaction BeginTransaction()
        {
            // Returns the shared instance rather than a new one; per the field's note, callers are
            // expected to hold the database lock while using it.
            return globalTransaction;
        }

        private class MetadataManagerTransaction : IMetadataManagerTransaction
        {
            private readonly MetadataManager parent;

            public MetadataManagerTransaction(MetadataManager parent)
            {
                this.parent = parent;
            }

            public bool TryGetValue(string relativePath, out ResourceMetadata metadata)
            {
                return parent.TryGetValue(relativePath, out metadata);
            }

            public void Put(string relativePath, ResourceMetadata metadata)
            {
                // Do not hit the database on each Put operation.
                parent.BufferedPut(relativePath, metadata);
            }

            public bool Remove(string relativePath)
            {
                // Unlike Put in this class, Remove autosaves right away.
                return parent.Remove(relativePath, true);
            }

            /// <summary>
            /// Persists whatever BufferedPut left unsaved in the cache.
            /// </summary>
            public void Commit()
            {
                parent.SaveChanges();
            }

            /// <summary>
            /// Does nothing, so the shared instance stays usable for the next BeginTransaction.
            /// </summary>
            public void Dispose()
            {
            }
        }

    }
}
