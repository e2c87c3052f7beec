/*
 * Declares a single operation that uploads a message string.
 */
namespace AlbeRix.Logs
{
    public interface ILogUploader
    {
        void Upload(string message);
    }
}
