namespace IxbeRex.AppMutex
{
    /// <summary>
    /// Utility to take app mutex to prevent multiple instances of Shell Extension.
    /// </summary>
    public interface IAppMutexProvider
    {
        /// <summary>
        /// Take app mutex to prevent multiple instances of Shell Extension.
        /// </summary>
        /// <returns>True if succeed taking the mutex, false otherwise.</returns>
        bool TakeAppMutex();

        /// <summary>
        /// Release the app mutex taken before.
        /// </summary>
        /// <param name="message">Log message for the invoker.</param>
        void ReleaseAppMutex(string message);
    }
}
