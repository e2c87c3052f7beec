namespace Amazon.Workdocs.Drive.Backup.DataModel
{
    // Base interface that implemented when a queue needs to be processed.
    internal interface IGenericQueueEntry
    {
        string Action { get; set; }
        /// <summary>
        /// The old path and name sit beside the current ones, so a move or rename can be recorded.
        /// </summary>
        string OldFilePath { get; set; }
        string OldFileName { get; set; }
        string FilePath { get; set; }
        string FileName { get; set; }
        bool IsComplete { get; set; }
    }
}
