using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Cache.Model;
using RenvaLia.Search;
using RenvaLia.StatusMonitor;
using RenvaLia.Util;

using IxbeRex.Cache;
using IxbeRex.Cache.Model;
using IxbeRex.Metrics;
using IxbeRex.Util;

using log4net;

using Directories = RenvaLia.Util.Directories;

namespace RenvaLia.Cache
{
    public interface ICacheManager : IObservable<FileSyncStatus>, ISearchProvider
    {
        /// <summary>
        /// Get file info ... We will try retrieving it once
        /// </summary>
        PathInfo GetPathInfo(string relativePath);

        /// <summary>
        /// Get the file size for the given file id.
        /// </summary>
        /// <param name="fileId">OS assigned FileId</param>
        /// <returns>The file size in bytes or -1 if we can't find the file id in our metadata database.</returns>
        long GetFileSize(long fileId);

        void FetchDocument(MetricsReport report, string relativePath);
        void FetchDocument(MetricsReport report, string relativePath, Stream outputStream);

        /// <summary>
        /// This api refreshes the folder if it hasn't already recently been refreshed.
        /// Note: It synchronously refreshes all sub-folders for this folder and all their
        /// placeholder folders. It sequentially (in the thread that called this api)
        /// starts fetching the sub-folders for the current folder - i.e. it recursively
        /// refreshes all the sub-folders staring with the given folder.
        /// So do not call this api if a parent folder has been recently refreshed.
        /// </summary>
        /// <param name="relativePath">The root directory to fetch</param>
        /// <param name="refreshedFilesCount">The number of files that were refreshed</param>
        /// <returns>If the folder has been refreshed successfully or not.</returns>
        bool RefreshFolder(string relativePath, out int refreshedFilesCount);

        /// <summary>
        /// Similar to <code>RefreshFolder</code>
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns>If the document is up to date</returns>
        bool RefreshDocument(string relativePath);

        /// <summary>
        /// Create a folder based on a relative path. This call creates an empty folder on the web service.
        /// </summary>
        /// <param name="relativePath">Relative path of a file or folder</param>
        void CreateFolder(string relativePath);

        void CreateLocalOnlyFolder(string relativePath);

        void CreateLocalOnlyFile(string relativePath, long fileId);

        void UploadDocument(string relativePath, long fileId, bool createTmpFileCopy, Optional<string> sourceResourceId);

        void MoveOrRenameDocument(string oldRelativePath, long fileId, string newRelativePath, bool createTmpFileCopy);

        void MoveOrRenameFolder(string oldRelativePath, string newRelativePath);

        void FetchFolder(string relativePath);

        string ToRelativePath(string fullPath);

        void Clear();
    }
}
