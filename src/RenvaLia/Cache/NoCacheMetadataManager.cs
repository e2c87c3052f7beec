using RenvaLia.Cache.Model;
using RenvaLia.Data;
using RenvaLia.Data.Models;
using IxbeRex;
using IxbeRex.Metrics;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaLia.Cache
{
    public class NoCacheMetadataManager : IMetadataManager, IDisposable
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetadataManager));
        private readonly DatabaseProvider dbProvider;
        private readonly ResourceMetadata rootFolderMetadata;

        private readonly PathConverter converter;
        private readonly PathConverter oldConverter;

        public NoCacheMetadataManager(DatabaseProvider dbProvider, ResourceMetadata rootFolderMetadata,
            PathConverter converter, PathConverter oldConverter)
        {
            this.dbProvider = dbProvider;
            this.rootFolderMetadata = rootFolderMetadata;
            this.converter = converter;
            this.oldConverter = oldConverter;

            Initialize();
        }

        private void Initialize()
        {
            using (var db = dbProvider.GetConnection())
            {
                if (!ContainsKey(Constants.ROOT_RELATIVE_PATH, db))
                {
                    Put(Constants.ROOT_RELATIVE_PATH, rootFolderMetadata, db);
                    db.SaveChanges();
                }
            }
        }

        public void ExecuteUncPrefixMigration(MetricsReport metricsReport)
        {
            Func<ResourceMetadataDb, bool> decider = entry =>
            {
                try
                {
                    // the converter validates that the old paths are normalized
                    // and can be related back to the relative path AND that all new
                    // path entries are are properly UNC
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
                using (var db = dbProvider.GetConnection())
                {
                    int total = 0;
                    int updated = 0;
                    var entriesNeedingMigration = db.ResourceMetadata.Where(decider);
                    foreach (var metadataDb in entriesNeedingMigration)
                    {
                        total++;
                        string relativePath = oldConverter.ToRelativePath(metadataDb.LocalPath);
                        ResourceMetadata value;
                        if (!TryGetValue(relativePath, out value) 
                            || value.LastAccessedTime < metadataDb.LastAccessedTime)
                        {
                            updated++;
                            Put(relativePath, ToResourceMetadata(metadataDb), db);
                        }
                        RemoveByKey(metadataDb.LocalPath, db);
                    }
                    db.SaveChanges();

                    LOG.Info($"DB migration: offendingEntriesCount='{total}', replacedEntriesCount='{updated}'");
                    metricsReport.AddCount("OffendingEntries", total);
                    metricsReport.AddCount("ReplacedEntries", updated);
                }
            });
        }

        private ResourceMetadata ToResourceMetadata(ResourceMetadataDb metadataDb)
        {
            return new ResourceMetadata.Builder()
                .SetId(metadataDb.Id)
                .SetCreatedDate(DateTime.SpecifyKind(metadataDb.CreatedDate, DateTimeKind.Utc))
                .SetLastUpdatedDate(DateTime.SpecifyKind(metadataDb.LastUpdatedDate, DateTimeKind.Utc))
                .SetState((ResourceState)Enum.Parse(typeof(ResourceState), metadataDb.State))
                .SetType((ResourceType)Enum.Parse(typeof(ResourceType), metadataDb.Type))
                .SetSize(metadataDb.Size)
                .SetCachedSignature(metadataDb.CachedSignature)
                .SetLastAccessedTime(metadataDb.LastAccessedTime)
                .Build();
        }

        public bool ContainsKey(string relativePath)
        {
            using (var db = dbProvider.GetConnection())
            {
                return ContainsKey(relativePath, db);
            }
        }

        /// <summary>
        /// Checks if the cache contains key.
        /// </summary>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="db">A database connection</param>
        /// <returns>true if the cache contains the key.</returns>
        private bool ContainsKey(string relativePath, DatabaseContext db)
        {
            if (relativePath == null)
            {
                return false;
            }
            string normalizedPath = converter.ToFullPathNormalize(relativePath);
            return db.ResourceMetadata.Find(normalizedPath) != null;
        }

        /// <summary>
        /// Gets the metadata from cache given the relative path.
        /// </summary>
        /// <param name="relativePath">The local path.</param>
        /// <returns>The metadata</returns>
        public ResourceMetadata Get(string relativePath)
        {
            ResourceMetadata metadata;
            TryGetValue(relativePath, out metadata);
            return metadata;
        }

        public virtual IDictionary<string, ResourceMetadata> GetEntriesWithState(ResourceState state)
        {
            // Copy to another dictionary to prevent outside modifications to the cache
            string stateName = state.ToString();
            using (var db = dbProvider.GetConnection())
            {
                return db.Set<ResourceMetadataDb>().Where(entry => entry.State == stateName)
                    .ToDictionary(entry => entry.LocalPath, entry => ToResourceMetadata(entry));
            }
        }

        private IDictionary<string, ResourceMetadata> QueryDBWithPredicate(
            Func<ResourceMetadataDb, bool> predicate = null)
        {
            using (var db = dbProvider.GetConnection())
            {
                var hashSetQuery = db.Set<ResourceMetadataDb>() as IQueryable<ResourceMetadataDb>;
                if (predicate != null)
                {
                    hashSetQuery = hashSetQuery.Where(entry => predicate(entry));
                }
                return hashSetQuery.ToDictionary(entry => entry.LocalPath,
                    entry => ToResourceMetadata(entry));
            }
        }

        /// <summary>
        /// Gets the metadata from cache given the relative path.
        /// </summary>
        /// <param name="relativePath"></param>
        /// <param name="metadata">The metadata</param>
        /// <returns>A boolean to specify whether the key is present</returns>
        public virtual bool TryGetValue(string relativePath, out ResourceMetadata metadata)
        {
            using (var db = dbProvider.GetConnection())
            {
                return TryGetValue(relativePath, db, out metadata);
            }
        }

        private bool TryGetValue(string relativePath, DatabaseContext db, out ResourceMetadata metadata)
        {
            if (relativePath != null)
            {
                string normalizedPath = converter.ToFullPathNormalize(relativePath);
                var metadataDb = db.ResourceMetadata.Find(normalizedPath);
                if (metadataDb != null)
                {
                    metadata = ToResourceMetadata(metadataDb);
                    return true;
                }
            }

            metadata = null;
            return false;
        }

        /// <summary>
        /// Put metadata into cache.
        /// </summary>
        /// <param name="relativePath">The relative path of the resource</param>
        /// <param name="metadata">The associtated metadata</param>
        public void Put(string relativePath, ResourceMetadata metadata)
        {
            Put(relativePath, metadata, converter);
        }

        /// <summary>
        /// Put metadata into cache. This version of put is for testing invalid path injection
        /// </summary>
        /// <param name="relativePath">The relative path of the resource</param>
        /// <param name="metadata">The associtated metadata</param>
        /// <param name="converter">An alternate path converter that can be used to test the injection of invalid paths into the db</param>
        internal void Put(string relativePath, ResourceMetadata metadata, PathConverter converter)
        {
            using (var db = dbProvider.GetConnection())
            {
                Put(relativePath, metadata, db, converter);
                db.SaveChanges();
            }
        }

        private void Put(string relativePath, ResourceMetadata metadata, DatabaseContext db)
        {
            Put(relativePath, metadata, db, converter);
        }

        /// <summary>
        /// Put metadata into cache. This version of put is for testing invalid path injection
        /// </summary>
        /// <param name="relativePath">The relative path of the resource</param>
        /// <param name="metadata">The associtated metadata</param>
        /// <param name="db">A database connection</param>
        internal void Put(string relativePath, ResourceMetadata metadata, DatabaseContext db, PathConverter converter)
        {
            if (relativePath == null || metadata == null)
            {
                throw new ArgumentNullException($"Arguments cannot be null, relativePath={relativePath}, metadata={metadata}");
            }

            string normalizedPath = converter.ToFullPathNormalize(relativePath);
            // Update the existing entry or create a new one
            var existing = db.ResourceMetadata.Find(normalizedPath);
            if (existing == null)
            {
                var resourceMetadataDb = new ResourceMetadataDb(normalizedPath, metadata);
                db.ResourceMetadata.Add(resourceMetadataDb);
            }
            else
            {
                existing.UpdateMetadata(metadata);
                db.ResourceMetadata.Update(existing);
            }
        }

        /// <summary>
        /// Removes the metadata from the cache given the relative path
        /// </summary>
        /// <param name="relativePath">The relative path</param>
        /// <returns>If the metadata was successfully removed</returns>
        public bool Remove(string relativePath)
        {
            using (var db = dbProvider.GetConnection())
            {
                var resultsOfRemove = Remove(relativePath, db);
                db.SaveChanges();
                return resultsOfRemove;
            }
        }

        /// <summary>
        /// Remove from the database with the specified context
        /// </summary>
        /// <param name="relativePath"></param>
        /// <param name="db"></param>
        private bool Remove(string relativePath, DatabaseContext db)
        {
            if (relativePath == null)
            {
                return false;
            }
            string normalizedPath = converter.ToFullPathNormalize(relativePath);
            return RemoveByKey(normalizedPath, db);
        }


        /// <summary>
        /// Remove from the database with the specified context
        /// Remove a resource by key with respect to the given db object
        /// </summary>
        /// <param name="key"></param>
        /// <param name="db">db object context for a particular instance of db</param>
        /// <returns></returns>
        private static bool RemoveByKey(string key, DatabaseContext db)
        {
            var value = db.ResourceMetadata.Find(key);
            if (value != null)
            {
                db.Remove(value);
                // if value could be find in db
                return true;
            }
            return false;

        }

        public void UpdatePath(string oldRelativePath, string newRelativePath, string newId)
        {
            using (var db = dbProvider.GetConnection())
            {
                MoveResource(oldRelativePath, newRelativePath, oldId => newId, db);
                db.SaveChanges();
            }
        }

        // Similar to File.Move, directory.Move allows direct renaming... To propagate rename we would need to move all children.
        public void UpdateFolderPath(string oldRelativePath, string newRelativePath, Func<string, string> oldToNewIdMapper)
        {
            using (var db = dbProvider.GetConnection())
            {
                MoveResource(oldRelativePath, newRelativePath, oldToNewIdMapper, db);
                MoveResourceDescendants(oldRelativePath, newRelativePath, oldToNewIdMapper, db);
                db.SaveChanges();
            }
        }

        private void MoveResource(string oldRelativePath, string newRelativePath,
            Func<string, string> oldToNewIdMapper, DatabaseContext db)
        {
            // Get existing metadata
            ResourceMetadata oldMetadata;
            if (!TryGetValue(oldRelativePath, db, out oldMetadata))
            {
                throw new ArgumentException(@"There is no resource metadata at the old path: " + oldRelativePath);
            }

            string oldId = oldMetadata.Id;
            string newId = oldToNewIdMapper(oldId);

            // Remove the cache entry for the old resource: need to do this first in case
            // the old and new paths are the same with different case
            Remove(oldRelativePath, db);

            // Insert the old metadata with the new path
            ResourceMetadata newMetadata = oldMetadata.CopyBuilder().SetId(newId).Build();
            Put(newRelativePath, newMetadata, db);
        }

        private void MoveResourceDescendants(string oldRelativePath, string newRelativePath,
            Func<string, string> oldToNewIdMapper, DatabaseContext db)
        {
            string normalizedOldFullPath = converter.ToFullPathNormalize(oldRelativePath) + Constants.ROOT_RELATIVE_PATH;
            IList<ResourceMetadataDb> entriesToMove =
                db.Set<ResourceMetadataDb>().Where(entry => entry.LocalPath.StartsWith(normalizedOldFullPath)).ToList();
            foreach (var entry in entriesToMove)
            {
                // Get old full path of the resource being moved
                string oldFullPath = entry.LocalPath;

                string evenMoreOldRelativePath = converter.ToRelativePath(oldFullPath);

                // Get old paths of the resource being moved
                string remainingPath = oldFullPath.Substring(normalizedOldFullPath.Length);

                // Generate paths for the resource after it has been moved
                string newFullPath = Path.Combine(converter.ToFullPath(newRelativePath), remainingPath);
                string evenMoreNewRelativePath = converter.ToRelativePath(newFullPath);

                MoveResource(evenMoreOldRelativePath, evenMoreNewRelativePath, oldToNewIdMapper, db);
            }
        }

        public IDictionary<string, ResourceMetadata> GetAllEntries()
        {
            // Copy to another dictionary to prevent outside modifications to the cache
            return QueryDBWithPredicate();
        }

        public void Clear()
        {
            using (var db = dbProvider.GetConnection())
            {
                db.ResourceMetadata.RemoveRange(db.Set<ResourceMetadataDb>());
                db.SaveChanges();
            }

            Initialize();
        }

        public void BufferedPut(string relativePath, ResourceMetadata metadata)
        {
            Put(relativePath, metadata);
        }

        public void SaveChanges()
        {
            //NOP as there is no cache we need to persist and we save changes on each put above
        }

        public void Dispose()
        {
            // NOP
        }

    }
}
