/*
 * Each backup IPC operation passes its own name and a provider action to the executor. The actions
 * are assigned through Providers, which returns this object. Their getters are protected, so only
 * this class and its subclasses can read them back.
 */
using System;

namespace IxbeRex.IPC.Service.MyBackup
{
    public abstract class BackupIPCService : BackupIPCServiceProviders, IBackupIPCService
    {
        public IBackupIPCServiceProviders Providers => this;

        protected readonly IServiceProviderExecutor providerExecutor;

        protected BackupIPCService(IServiceProviderExecutor providerExecutor)
        {
            this.providerExecutor = providerExecutor;
        }

        public void ExitApp()
        {
            providerExecutor.ExecuteProvider(nameof(ExitApp), ExitAppProvider);
        }

        public void OpenBackupUI()
        {
            providerExecutor.ExecuteProvider(nameof(OpenBackupUI), OpenBackupUIProvider);
        }
    }

    public abstract class BackupIPCServiceProviders : IBackupIPCServiceProviders
    {
        public Action ExitAppProvider { protected get; set; }

        public Action OpenBackupUIProvider { protected get; set; }
    }
}
