using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    using Directory = Amazon.Workdocs.Drive.Backup.DataModel.Directory;

    internal class DirectoryDao : GenericDao<Directory>, IDirectoryDao
    {
        private readonly BackupContext _backupContext;
        public DirectoryDao(BackupContext backupContext) : base(backupContext)
        {
            _backupContext = backupContext;
        }

        /// <summary>
        /// Get directories
        /// </summary>
        /// <returns></returns>
        public Directory[] GetDirectories()
        {
            return _backupContext.Directories.ToArray();
        }

        /// <summary>
        /// Add directory
        /// </summary>
        /// <param name="directory"></param>
        public void AddDirectory(Directory directory)
        {
            _backupContext.Directories.Add(directory);
        }

        /// <summary>
        /// Find either directory exists or not
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public bool ContainsAny(Expression<Func<Directory, bool>> predicate)
        {
            return _backupContext.Directories.Where(predicate).Any();
        }

        /// <summary>
        /// Get by predicate
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public Directory GetSingleByPredicate(Expression<Func<Directory, bool>> predicate)
        {
            return _backupContext.Directories.Where(predicate).Single();
        }

        /// <summary>
        /// Remove directory
        /// </summary>
        /// <param name="directory"></param>
        public override void Remove(Directory directory)
        {
            _backupContext.Directories.Remove(directory);
        }
    }
}
