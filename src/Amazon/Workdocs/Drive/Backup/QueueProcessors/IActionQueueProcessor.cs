namespace Amazon.Workdocs.Drive.Backup.QueueProcessors
{
    /// <summary>
    /// Carries out the queued actions on the backup folder of the drive.
    /// </summary>
    interface IActionQueueProcessor
    {
        void ProcessActionQueue();
    }
}
