using System;
using IxbeRex.Util;
using RenvaLia.Cache.Model;

namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// A folder as the storage provider describes it.
    /// </summary>
    public class LocalFolderMetadata
    {
        public readonly string Id;
        public readonly string Name;
        public readonly Optional<string> Signature;
        public readonly DateTime CreatedDate;
        public readonly DateTime LastUpdatedDate;
        public readonly long Size;

        public LocalFolderMetadata(string id, string name, Optional<string> signature, DateTime createdDate,
            DateTime lastUpdatedDate, long size)
        {
            Id = id;
            Name = name;
            Signature = signature;
            CreatedDate = createdDate;
            LastUpdatedDate = lastUpdatedDate;
            Size = size;
        }
    }

    /// <summary>
    /// A document as the storage provider describes it: its latest version and its lock.
    /// </summary>
    public class FileMetadata
    {
        public readonly string Id;
        public readonly string Name;
        public readonly DateTime CreatedDate;
        public readonly DateTime LastUpdatedDate;
        public readonly string ParentFolderId;
        public readonly long Size;
        public readonly string Signature;
        public readonly Optional<ResourceLock> LockData;

        public FileMetadata(string id, string name, DateTime createdDate, DateTime lastUpdatedDate,
            string parentFolderId, long size, string signature, Optional<ResourceLock> lockData)
        {
            Id = id;
            Name = name;
            CreatedDate = createdDate;
            LastUpdatedDate = lastUpdatedDate;
            ParentFolderId = parentFolderId;
            Size = size;
            Signature = signature;
            LockData = lockData;
        }
    }

    /// <summary>
    /// The signed-in user and the folder that holds the user's own documents.
    /// </summary>
    public class UserProfile
    {
        public readonly string Id;
        public readonly string RootFolderId;
        public readonly string RootFolderName;

        public UserProfile(string id, string rootFolderId, string rootFolderName)
        {
            Id = id;
            RootFolderId = rootFolderId;
            RootFolderName = rootFolderName;
        }
    }
}
