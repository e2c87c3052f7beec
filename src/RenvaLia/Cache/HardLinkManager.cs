using System.IO;

using RenvaLia.Cache.Exceptions;
using RenvaLia.Util;

using IxbeRex.Native;
using IxbeRex.Util;

 using log4net;

using Directories = RenvaLia.Util.Directories;

namespace RenvaLia.Cache
{
    public class HardLinkManager : IHardLinkManager
    {
        private readonly string hardlinkDirectory;
        private readonly IPathConverter pathConverter;
        private readonly INativeOperations nativeOperations;

        public HardLinkManager(string hardlinkDirectory, IPathConverter pathConverter, INativeOperations nativeOperations)
        {
            this.hardlinkDirectory = hardlinkDirectory;
            this.pathConverter = pathConverter;
            this.nativeOperations = nativeOperations;
        }

        public string GetHardLinkPath(long fileId)
        {
            return Path.Combine(hardlinkDirectory, fileId.ToString());
        }

        /// <summary>
        /// This method first get the fileId then create the file and returns the generated file id
        /// If the file already exists, it will reuse the same file
        /// </summary>
        /// <param name="relativePath">The relative path</param>
        /// <returns>The generated file id</returns>
        public long CreateHardLink(string relativePath)
        {
            string fullPath = this.pathConverter.ToFullPath(relativePath);
            return CreateHardLinkInternal(fullPath, this.nativeOperations.GetFileId(fullPath));
        }

        /// <summary>
        /// This method creates the file and returns passed in fileId
        /// If the file already exists, it will reuse the same file
        /// </summary>
        /// <param name="relativePath">The relative path</param>
        /// <returns>The passed in fileId</returns>
        public long CreateHardLink(string relativePath, long fileId)
        {
            string fullPath = this.pathConverter.ToFullPath(relativePath);
            return CreateHardLinkInternal(fullPath, fileId);
        }

        public void Clear()
        {
            Directories.Create(hardlinkDirectory, true);
        }

        private long CreateHardLinkInternal(string fullPath, long fileId)
        {
            string hardLinkPath = Path.Combine(hardlinkDirectory, fileId.ToString());
            if (!File.Exists(hardLinkPath))
            {
                this.nativeOperations.CreateHardLink(hardLinkPath, fullPath);
            }
            return fileId;
        }
    }
}
