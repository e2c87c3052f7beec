namespace RenvaLia.StorageProvider
{
    /// <summary>
    /// Storage Provider stands for the server which holds the user data.
    /// This type represents the storage provider which is currently in use
    /// by the drive.
    /// </summary>
    public enum StorageProviderType
    {
        /// <summary>
        /// WorkDocs is 0, so an unset field of this type reads as that member.
        /// </summary>
        WorkDocs = 0,
        S3 = 1
    }
}
