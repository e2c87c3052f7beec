/*
 * Reports whether the current process is the only running instance.
 */
namespace IxbeRex.ProcessUtil
{
    public interface IProcessValidator
    {
        bool OnlyThisProcessInstanceIsRunning();
    }
}
