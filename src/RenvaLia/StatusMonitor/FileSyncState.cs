namespace RenvaLia.StatusMonitor
{
    /// <summary>
    /// The state of a file's synchronization, reported by the cache manager.
    /// </summary>
    public enum FileSyncState
    {
        Syncing,
        Uploading,
        Uploaded,
        UploadError,
        Downloaded,
        DownloadError
    }
}
