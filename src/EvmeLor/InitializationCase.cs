namespace EvmeLor
{
    /// <summary>
    /// Implement default case that does not deal with any file operations.  This is by default initialization case, which gets terminated
    /// when the first benchmark case begins.
    /// </summary>
    public class InitializationCase : BaseBenchmarkCase { }
}
