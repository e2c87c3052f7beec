/*
 * Storage back-end kinds, with explicit values 0 and 1.
 */
namespace RenvaLia.StorageProvider
{
    public enum StorageProviderType
    {
        WorkDocs = 0,
        S3 = 1
    }
}
