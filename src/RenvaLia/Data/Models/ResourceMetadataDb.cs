/*
 * Flattens a ResourceMetadata into a storable row keyed by its local path. The path-taking
 * constructor sets LocalPath, derives ParentPath once, then copies every other field through
 * UpdateMetadata. Later updates call UpdateMetadata alone, so the key and parent stay fixed. Type
 * and State are stored in their string form.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using RenvaLia.Cache.Model;

namespace RenvaLia.Data.Models
{
    public class ResourceMetadataDb : IKeyed<string>
    {
        [Key]
        public string LocalPath { get; set; }

        public string ParentPath { get; set; }

        public string Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime LastUpdatedDate { get; set; }

        public string Type { get; set; }

        public string State { get; set; }

        public long Size { get; set; }

        public string CachedSignature { get; set; }

        public DateTime LastAccessedTime { get; set; }

        public string SignatureAfterFolderFetch { get; set; }

        public ResourceMetadataDb() {}

        public ResourceMetadataDb(string relativePath, ResourceMetadata metadata)
        {
            LocalPath = relativePath;
            // GetDirectoryName drops the last path segment, so a path ending in folder b then
            // c.txt gives the path up to b, while a bare file name gives an empty string.
            ParentPath = Path.GetDirectoryName(relativePath);

            UpdateMetadata(metadata);
        }

        public void UpdateMetadata(ResourceMetadata metadata)
        {
            Id = metadata.Id;
            CreatedDate = metadata.CreatedDate;
            LastUpdatedDate = metadata.LastUpdatedDate;
            Type = metadata.Type.ToString();
            State = metadata.State.ToString();
            Size = metadata.Size;
            CachedSignature = metadata.CachedSignature;
            LastAccessedTime = metadata.LastAccessedTime;
            SignatureAfterFolderFetch = metadata.SignatureAfterFolderFetch;
        }

        /// <summary>
        /// Returns LocalPath for IKeyed, so the lookup key and the primary key are the same value.
        /// </summary>
        public string Key => LocalPath;
    }
}
