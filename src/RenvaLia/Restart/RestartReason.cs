namespace RenvaLia.Restart
{
    /// <summary>
    /// Why the drive client restarts itself.
    /// </summary>
    public enum RestartReason
    {
        Crashed,
        ApplicationCrashed,
        JournalCrashed,
        GatewayJournalReconciliationError,
        Logout,
        ToDeregister,
        ToMountWithoutRetryAndErrorPromptEnabled,
        ToCleanCache
    }

    /// <summary>
    /// Restarts the application for the reason given.
    /// </summary>
    public delegate void ApplicationRestarter(RestartReason restartReason);
}
