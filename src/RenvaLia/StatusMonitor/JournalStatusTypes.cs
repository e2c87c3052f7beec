namespace RenvaLia.StatusMonitor
{
    /// <summary>
    /// The part of the drive that reports a status.
    /// </summary>
    public enum DriveComponent
    {
        JournalReader,
        JournalHandler
    }

    /// <summary>
    /// What the journal handler reports.
    /// </summary>
    public enum JournalEventType
    {
        JournalError,
        JournalSuccess
    }

    /// <summary>
    /// The kind of a journal failure, which decides the message shown to the user.
    /// </summary>
    public enum JournalFailureReasonCategory
    {
        RetryableFailure,
        UnrecoverableError,
        MaxRecoveredCopiesExceeded,
        MSMQServiceDown,
        LocalDiskSpaceLow,
        WorkDocsStorageFull,
        JournalFailuresCleared
    }
}
