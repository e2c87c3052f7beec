using System;
using System.ServiceModel;
using IxbeRex.IPC.Service.Base;

namespace IxbeRex.IPC.Service.MyBackup
{
    /// <summary>
    /// The IPC contract of the backup app, called by the drive client.
    /// </summary>
    [ServiceContract(Namespace = "SolleDex.IPC.InterProcessCommunication", Name = "Amazon WorkDocs Drive Backup Communication Service")]
    public interface IBackupIPCService : IBaseIPCService
    {
        IBackupIPCServiceProviders Providers { get; }

        /// <summary>
        ///     Exit the backup app.
        /// </summary>
        [OperationContract]
        void ExitApp();

        /// <summary>
        ///     Show the backup app's window.
        /// </summary>
        [OperationContract]
        void OpenBackupUI();
    }

    public interface IBackupIPCServiceProviders
    {
        Action ExitAppProvider { set; }
        Action OpenBackupUIProvider { set; }
    }

    /// <summary>
    /// The backup app's contract as the Windows drive client calls it.
    /// </summary>
    [ServiceContract(Namespace = "SolleDex.IPC.InterProcessCommunication", Name = "Amazon WorkDocs Drive Backup Communication Service")]
    public interface IBackupWinClientIPCService : IBackupIPCService
    {
    }
}
