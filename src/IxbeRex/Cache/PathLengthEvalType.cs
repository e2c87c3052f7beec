namespace IxbeRex.Cache
{
    /// <summary>
    /// The type of evaluation for the path length.
    /// </summary>
    public enum PathLengthEvalType
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if the members are reordered.
        /// </summary>
        Chars = 0,
        Bytes = 1
    }
}
