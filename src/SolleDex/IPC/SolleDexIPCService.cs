using System.ServiceModel;
using IxbeRex.IPC;
using IxbeRex.IPC.Service.MyBackup;

namespace SolleDex.IPC
{
    /// <summary>
    /// The backup app's IPC service, one instance for every call of the drive client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SolleDexIPCService : BackupIPCService
    {
        public SolleDexIPCService() : base(ServiceProviderExecutor.INSTANCE)
        {
        }
    }
}
