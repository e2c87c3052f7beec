/*
 * Starts a process only when it is not already running, and stops it on request.
 */
namespace IxbeRex.ProcessUtil
{
    public interface IProcessManager
    {
        void StartProcessIfNotAlreadyRunning();

        void StopProcess();
    }
}
