namespace AlbeRix.FileSystem
{
    /// <summary>
    /// What the drive keeps with an open file between the driver's callbacks: the file's id and the
    /// reference that the open took.
    /// </summary>
    public class WDUserContext
    {
        public long? FileId { get; set; }
        public string ReferenceId { get; set; }
    }
}
