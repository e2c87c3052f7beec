/*
 * Base for the DAO classes: it takes the shared BackupContext and requires each subclass to supply
 * Remove for its own entity set.
 */
using Amazon.Workdocs.Drive.Backup.DataModel;

namespace Amazon.Workdocs.Drive.Backup.DAO
{
    public abstract class GenericDao<TEntity> : IGenericDao<TEntity>
    {
        private readonly BackupContext _backupContext;

        protected GenericDao(BackupContext backupContext)
        {
            _backupContext = backupContext;
        }

        public abstract void Remove(TEntity stagingQueue);        
    }
}
