using System.Diagnostics;
using System.Linq;
using IxbeRex.ProcessUtil;

namespace WinClientCommon.ProcessUtil
{
    /// <summary>
    /// Tells whether another process of the same program runs beside this one.
    /// </summary>
    public class WinProcessValidator : IProcessValidator
    {
        private readonly Process process;

        public WinProcessValidator(Process process)
        {
            this.process = process;
        }

        public bool OnlyThisProcessInstanceIsRunning()
        {
            return Process.GetProcessesByName(process.ProcessName).All(other => other.Id == process.Id);
        }
    }
}
