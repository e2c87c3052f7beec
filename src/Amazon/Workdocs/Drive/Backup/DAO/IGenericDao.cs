namespace Amazon.Workdocs.Drive.Backup.DAO
{
    /// <summary>
    /// Common interface that used for deleting while processing the Action Queue
    /// </summary>
    interface IGenericDao<in TEntity>
    {
        /// <summary>
        /// TEntity is contravariant, so an IGenericDao of a base type serves derived entities.
        /// </summary>
        void Remove(TEntity stagingQueue);
    }
}
