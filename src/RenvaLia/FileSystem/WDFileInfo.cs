/*
 * Holds what is known about one open file or directory: its path, attributes, an optional caller
 * process name and a function that yields the handle's native user-context pointer. The
 * constructor rejects a null path or a null user-context function, and IsDirectory is worked out
 * from the attributes each time it is read.
 */
using IxbeRex.Util;
using System;
using System.IO;

namespace RenvaLia.FileSystem
{
	/// <summary>
	/// An immutable object containing information about an open File or Directory
	/// Analogous to FSP_FSUser_FILE_INFO
	/// </summary>
	public class WDFileInfo
    {
        public string Path { get; internal set; }
        public FileAttributes Attributes { get; internal set; }

        /// <summary>
        /// This is a function rather than a stored pointer, so the value is read when it is called.
        /// FileSystemReferenceHelper treats a zero result as no context.
        /// </summary>
        public Func<IntPtr> UserContext { get; internal set; }
        public Optional<string> CallerProcessName { get; internal set; }

        public WDFileInfo(
            string fileName,
            FileAttributes attributes,
            Func<IntPtr> userContext,
            Optional<string> callerProcessName)
        {
            Path = Objects.RequireNonNull(fileName);
            Attributes = attributes;
            UserContext = Objects.RequireNonNull(userContext);
            CallerProcessName = callerProcessName;
        }

        public bool IsDirectory
        {
            get
            {
                return Files.IsDirectory(Attributes);
            }
        }
    }
}
