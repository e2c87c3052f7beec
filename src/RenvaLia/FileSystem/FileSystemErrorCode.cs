namespace RenvaLia.FileSystem
{
    /// <summary>
    /// File system error codes.
    /// </summary>
    public enum FileSystemErrorCode
    {
        ACCESS_DENIED = 1,
        FILE_NOT_FOUND = 2,
        IO_ERROR_ON_NATIVE_PROCESS_ACCESS= 3,
        DELETE_PENDING = 4,
        OPERATION_NOT_PERMITTED = 5
    }
}
