namespace IxbeRex.Exceptions
{
    /// <summary>
    /// Enumeration for valid S3 operation types.
    /// </summary>
    public enum S3Operation
    {
        /// <summary>
        /// There are no explicit values, so declaration order makes Download 0 and Upload 1.
        /// </summary>
        Download,
        Upload,
    }
}
