/*
 * Failure kinds carried by WDFileSystemException's ErrorCode property.
 */
namespace RenvaLia.FileSystem
{
    public enum FileSystemErrorCode
    {
        ACCESS_DENIED,
        FILE_NOT_FOUND
    }
}
