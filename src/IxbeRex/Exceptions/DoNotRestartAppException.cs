namespace IxbeRex.Exceptions
{
    /// <summary>
    /// Marks a failure after which the application is not restarted.
    /// </summary>
    public interface DoNotRestartAppException
    {
    }
}
