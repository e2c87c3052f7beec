using System;

namespace RenvaLia.FileSystem
{
    /// <summary>
    /// What an open of a file or folder asks to do with it.
    /// </summary>
    [Flags]
    public enum WDDesiredAccess
    {
        NONE = 0,
        DELETE = 1,
        WRITE = 2
    }
}
