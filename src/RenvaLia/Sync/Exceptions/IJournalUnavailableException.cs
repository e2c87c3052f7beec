namespace RenvaLia.Sync.Exceptions
{
    /// <summary>
    /// The service that holds the journal.
    /// </summary>
    public enum JournalProvider
    {
        MSMQ,
        DYNAMODB
    }

    /// <summary>
    /// The journal could not be read because the service that holds it is unavailable.
    /// </summary>
    public interface IJournalUnavailableException : IJournalReaderException
    {
        JournalProvider JournalProvider { get; }
    }
}
