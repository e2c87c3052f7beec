/*
 * Data access contract for tracked directory rows: listing, adding, checking existence by
 * predicate, fetching the single match for a predicate, and removing through IGenericDao.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;
using System;
using System.Linq.Expressions;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    interface IDirectoryDao : IGenericDao<Amazon.Workdocs.Drive.Backup.DataModel.Directory>
    {
        DataModel.Directory[] GetDirectories();

        void AddDirectory(DataModel.Directory directory);

        bool ContainsAny(Expression<Func<Amazon.Workdocs.Drive.Backup.DataModel.Directory, bool>> predicate);

        DataModel.Directory GetSingleByPredicate(Expression<Func<Amazon.Workdocs.Drive.Backup.DataModel.Directory, bool>> predicate);
    }
}
