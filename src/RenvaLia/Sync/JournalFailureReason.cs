namespace RenvaLia.Sync
{
    /// <summary>
    /// Why processing the journal failed. Matched against the failure by <see cref="JournalFailureReasonToExceptionMatcher"/>.
    /// </summary>
    public enum JournalFailureReason
    {
        None,
        RetryableAndSubTypes,
        NoServerConnection,
        InvalidAccessToken,
        Throttling,
        AmazonServiceUnknownWithWebException,
        WebException,
        WDHardlinkNotFound,
        MaxRecoveredCopiesExceeded,
        MSMQUnavailable,
        LowLocalDiskSpace,
        Sqlite,
        IO,
        StorageLimitWillExceed,
        UnauthorizedResourceAccess,
        ProhibitedState,
        PelriLioBadRequest,
        PelriLioInternalServerError,
        SqliteDatabaseFileNotFound,
        Unknown
    }

    /// <summary>
    /// What the journal reader does after a failure.
    /// </summary>
    public enum JournalFailureAction
    {
        ConsumeTheFailureAndContinue,
        ConsumeTheFailureAndSwitchToReadOnly,
        PropagateTheFailureUp
    }
}
