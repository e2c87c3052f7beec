namespace IxbeRex.IPC
{
    /// <summary>
    /// Resource type strings enabled for IPC operations.
    /// </summary>
    public static class ResourceTypeStr
    {
        /// <summary>
        /// Constants compile into their callers, so changing a value requires rebuilding those
        /// callers too.
        /// </summary>
        public const string FILE = "FILE";
     
        public const string FOLDER = "FOLDER";
     
        public const string DRIVE = "DRIVE"; 
    }
}
