namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    /// <summary>
    /// Moves the staged changes that may be backed up into the action queue.
    /// </summary>
    interface IStagingQueueProcessor
    {
        void ProcessStagingQueue();
    }
}
