using System;
using System.IO;
using IxbeRex.Util;

namespace RenvaLia.TempFiles
{
    /// <summary>
    /// Tells which new files and folders stay on this machine: the temporary files of the applications that
    /// the temp-files config names.
    /// </summary>
    public interface ITempFilesManager : IDisposable
    {
        bool TreatAsLocalOnlyFileOrFolder(string fileOrFolderPath, FileAttributes fileAttributes, Optional<string> processPath);
    }

    /// <summary>
    /// Decides from its path that a file stays on this machine.
    /// </summary>
    public delegate bool LocalOnlyDecider(string path);
}
